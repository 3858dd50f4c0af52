namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3
{
    /// <summary>
    /// A version 3 set config request packet.
    /// </summary>
    public class UDFv3SetConfigRequestPacket : UDFPacket
    {
        /// <summary>
        /// The payload follows the header BCC (6).
        /// </summary>
        public new const int PayloadStart = 7;

        public UDFv3SetConfigRequestPacket()
            : base(PacketTypes.ConfigChangeRequest)
        {
            base.PayloadStart = PayloadStart;
        }

        /// <summary>
        /// The configuration parameter ID, the first payload byte, set by the family parser.
        /// </summary>
        public int ConfigurationParameter { get; set; }

        public override int CRCLength
        {
            get
            {
                return 4;
            }
        }
    }
}
