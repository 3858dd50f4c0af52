namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv1
{
    /// <summary>
    /// A version 1 get config response packet.
    /// </summary>
    public class GetConfigResponsePacket : UDFv1Packet
    {
        public GetConfigResponsePacket()
            : base(PacketTypes.GetConfigResponsePacket)
        {
            // The payload follows the header, the status (6) and the body checksum (7).
            this.PayloadStart = 8;
        }

        public ConfigStatusType ConfigStatus { get; set; }
    }
}
