using System.Collections.Generic;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;

namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3
{
    /// <summary>
    /// A version 3 event packet, whose header lists the size of each event ID in its payload.
    /// </summary>
    public class UDFv3EventPacket : UDFSessionPacket
    {
        public UDFv3EventPacket()
            : base(PacketTypes.Event)
        {
            this.EventDictionary = new Dictionary<uint, EventDictionaryEntry>();
        }

        /// <summary>
        /// The dictionary entries of the header, by event ID.
        /// </summary>
        public Dictionary<uint, EventDictionaryEntry> EventDictionary { get; private set; }

        public override int CRCLength
        {
            get
            {
                return 4;
            }
        }
    }
}
