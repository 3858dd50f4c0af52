namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// A version 2 get config request packet.
    /// </summary>
    public class UDFv2GetConfigRequestPacket : UDFPacket
    {
        /// <summary>
        /// The payload follows the header BCC (6).
        /// </summary>
        public new const int PayloadStart = 7;

        public UDFv2GetConfigRequestPacket()
            : base(PacketTypes.DataRequestForConfigRequest)
        {
            base.PayloadStart = PayloadStart;
        }
    }
}
