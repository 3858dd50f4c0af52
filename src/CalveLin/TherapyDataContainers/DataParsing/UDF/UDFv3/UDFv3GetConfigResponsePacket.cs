namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3
{
    /// <summary>
    /// A version 3 get config response packet.
    /// </summary>
    public class UDFv3GetConfigResponsePacket : UDFPacket
    {
        /// <summary>
        /// The payload follows the status (6) and the header BCC (7).
        /// </summary>
        public new const int PayloadStart = 8;

        public UDFv3GetConfigResponsePacket()
            : base(PacketTypes.DataRequestForConfigResponse)
        {
            base.PayloadStart = PayloadStart;
        }

        public ConfigStatusType ConfigStatus { get; set; }

        public override int CRCLength
        {
            get
            {
                return 4;
            }
        }
    }
}
