using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;

namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// A version 2 event packet.
    /// </summary>
    public class UDFv2EventPacket : UDFSessionPacket
    {
        /// <summary>
        /// The payload follows log ID, session ID, time stamp and the header BCC (15).
        /// </summary>
        public new const int PayloadStart = 16;

        public UDFv2EventPacket()
            : base(PacketTypes.Event)
        {
            base.PayloadStart = PayloadStart;
        }
    }
}
