namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv1
{
    /// <summary>
    /// The four-byte header of a UDF v1 XPAP event record: code, length and relative time.
    /// </summary>
    public class XpapEventHeader
    {
        /// <summary>
        /// Gets or sets the event code byte.
        /// </summary>
        public EventCodes EventCode { get; set; }

        /// <summary>
        /// Gets or sets the record length in bytes, the four header bytes included.
        /// </summary>
        public int EventLength { get; set; }

        /// <summary>
        /// Gets or sets the seconds since the previous event.
        /// </summary>
        public uint RelativeTime { get; set; }
    }
}
