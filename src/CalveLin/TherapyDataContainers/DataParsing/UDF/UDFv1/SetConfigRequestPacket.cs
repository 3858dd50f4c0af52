namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv1
{
    /// <summary>
    /// A version 1 set config request packet.
    /// </summary>
    public class SetConfigRequestPacket : UDFv1Packet
    {
        public SetConfigRequestPacket()
            : base(PacketTypes.SetConfigRequestPacket)
        {
            // The payload follows the header and the body checksum (6).
            this.PayloadStart = 7;
        }
    }
}
