using System;
using CalveLin.TherapyDataContainers.DataParsing.Common;

namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv1
{
    /// <summary>
    /// A version 1 event packet: one log of a session.
    /// </summary>
    public class EventPacket : UDFv1Packet
    {
        public EventPacket()
            : base(PacketTypes.EventPacket)
        {
            // Header (0-5), log ID, session ID, four-byte time stamp and body checksum (12).
            this.PayloadStart = 13;
        }

        public SessionPacketLogs LogID { get; set; }

        public int SessionID { get; set; }

        public DateTime TimeStamp { get; set; }

        /// <summary>
        /// An enumerator over the payload, placed before its first byte.
        /// </summary>
        public DataEnumerator GetEnumerator()
        {
            return new DataEnumerator(this.RawUDFData, this.PayloadStart, this.PayloadLength);
        }

        protected override int CompareWithinType(UDFPacket other)
        {
            var otherEvent = other as EventPacket;
            if (otherEvent == null)
            {
                return 0;
            }

            var result = this.LogID.CompareTo(otherEvent.LogID);
            if (result == 0)
            {
                result = this.TimeStamp.CompareTo(otherEvent.TimeStamp);
            }

            if (result == 0)
            {
                result = this.SessionID.CompareTo(otherEvent.SessionID);
            }

            return result;
        }
    }
}
