namespace CalveLin.TherapyDataContainers.DataParsing.Common
{
    /// <summary>Extracts bit fields from values.</summary>
    public static class BitManipulator
    {
        /// <summary>The bitCount bits of value from bit startBit on (bit 0 the least significant).</summary>
        public static ulong GetBitField(ulong value, byte startBit, byte bitCount)
        {
            var mask = bitCount >= 64 ? ulong.MaxValue : (1UL << bitCount) - 1;
            return (value >> startBit) & mask;
        }
    }
}
