namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv1
{
    /// <summary>
    /// A version 1 set config response packet.
    /// </summary>
    public class SetConfigResponsePacket : UDFv1Packet
    {
        public SetConfigResponsePacket()
            : base(PacketTypes.SetConfigResponsePacket)
        {
            // Only the status (6) and the body checksum (7) follow the header.
            this.PayloadStart = 8;
        }

        public UDFv1ConfigStatusType ConfigStatus { get; set; }
    }
}
