namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// A version 2 get config response packet.
    /// </summary>
    public class UDFv2GetConfigResponsePacket : UDFPacket
    {
        /// <summary>
        /// The payload follows the status (6) and the header BCC (7).
        /// </summary>
        public new const int PayloadStart = 8;

        public UDFv2GetConfigResponsePacket()
            : base(PacketTypes.DataRequestForConfigResponse)
        {
            base.PayloadStart = PayloadStart;
        }

        public ConfigStatusType ConfigStatus { get; set; }
    }
}
