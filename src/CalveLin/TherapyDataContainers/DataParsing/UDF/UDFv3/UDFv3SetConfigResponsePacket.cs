namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3
{
    /// <summary>
    /// A version 3 set config response packet.
    /// </summary>
    public class UDFv3SetConfigResponsePacket : UDFPacket
    {
        public UDFv3SetConfigResponsePacket()
            : base(PacketTypes.ConfigChangeResponse)
        {
            // Only the status (6) and the header BCC (7) follow the header.
            this.PayloadStart = 8;
        }

        public UDFv3ConfigStatusType ConfigStatus { get; set; }
    }
}
