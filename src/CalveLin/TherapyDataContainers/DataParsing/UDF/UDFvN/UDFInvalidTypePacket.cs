namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN
{
    /// <summary>
    /// A version 2 or 3 packet that could not be decoded: unknown type or unexpected major version.
    /// </summary>
    public class UDFInvalidTypePacket : UDFPacket
    {
        public UDFInvalidTypePacket()
            : base(PacketTypes.Invalid)
        {
        }
    }
}
