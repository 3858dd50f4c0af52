namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// A version 2 set config response packet.
    /// </summary>
    public class UDFv2SetConfigResponsePacket : UDFPacket
    {
        public UDFv2SetConfigResponsePacket()
            : base(PacketTypes.ConfigChangeResponse)
        {
            // Only the status (6) and the header BCC (7) follow the header.
            this.PayloadStart = 8;
        }

        public UDFv2ConfigStatusType ConfigStatus { get; set; }
    }
}
