namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// A version 2 set config request packet.
    /// </summary>
    public class UDFv2SetConfigRequestPacket : UDFPacket
    {
        /// <summary>
        /// The payload follows the header BCC (6).
        /// </summary>
        public new const int PayloadStart = 7;

        public UDFv2SetConfigRequestPacket()
            : base(PacketTypes.ConfigChangeRequest)
        {
            base.PayloadStart = PayloadStart;
        }

        /// <summary>
        /// The configuration parameter ID, the first payload byte, set by the family parser.
        /// </summary>
        public int ConfigurationParameter { get; set; }
    }
}
