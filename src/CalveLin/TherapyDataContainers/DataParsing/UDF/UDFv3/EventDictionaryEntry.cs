namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3
{
    /// <summary>
    /// An event ID of a version 3 event packet and the size of its data.
    /// </summary>
    public class EventDictionaryEntry
    {
        public uint EventID { get; set; }

        /// <summary>
        /// The number of data bytes that follow the event ID byte.
        /// </summary>
        public uint EventSize { get; set; }
    }
}
