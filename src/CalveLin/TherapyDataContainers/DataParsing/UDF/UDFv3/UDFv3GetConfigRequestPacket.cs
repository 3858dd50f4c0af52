namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3
{
    /// <summary>
    /// A version 3 get config request packet.
    /// </summary>
    public class UDFv3GetConfigRequestPacket : UDFPacket
    {
        /// <summary>
        /// The payload follows the header BCC (6).
        /// </summary>
        public new const int PayloadStart = 7;

        public UDFv3GetConfigRequestPacket()
            : base(PacketTypes.DataRequestForConfigRequest)
        {
            base.PayloadStart = PayloadStart;
        }

        public override int CRCLength
        {
            get
            {
                return 4;
            }
        }
    }
}
