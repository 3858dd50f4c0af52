namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN
{
    /// <summary>
    /// Byte counts the parsers skip over in a payload.
    /// </summary>
    public static class UDFConstants
    {
        public const int SKIP_ONE_BYTE = 1;
        public const int SKIP_EIGHT_BYTES = 8;
    }
}
