namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN
{
    /// <summary>
    /// A version 2 or 3 packet that belongs to a session: an event or a periodic packet.
    /// </summary>
    public abstract class UDFSessionPacket : UDFPacket
    {
        protected UDFSessionPacket(PacketTypes packetType)
            : base(packetType)
        {
        }

        public SessionPacketLogs LogID { get; set; }

        public uint SessionID { get; set; }

        /// <summary>
        /// The packet time, as the raw four-byte value of the packet.
        /// </summary>
        public uint TimeStamp { get; set; }

        protected override int CompareWithinType(UDFPacket other)
        {
            var otherSession = other as UDFSessionPacket;
            if (otherSession == null)
            {
                return 0;
            }

            var result = this.LogID.CompareTo(otherSession.LogID);
            if (result == 0)
            {
                result = this.TimeStamp.CompareTo(otherSession.TimeStamp);
            }

            if (result == 0)
            {
                result = this.SessionID.CompareTo(otherSession.SessionID);
            }

            return result;
        }
    }
}
