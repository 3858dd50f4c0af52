namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv1
{
    /// <summary>
    /// A version 1 get config request packet.
    /// </summary>
    public class GetConfigRequestPacket : UDFv1Packet
    {
        public GetConfigRequestPacket()
            : base(PacketTypes.GetConfigRequestPacket)
        {
            // The payload follows the header and the body checksum (6).
            this.PayloadStart = 7;
        }
    }
}
