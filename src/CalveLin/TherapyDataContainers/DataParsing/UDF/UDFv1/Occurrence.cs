namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv1
{
    /// <summary>
    /// An autodata element that counts breathing events of one kind.
    /// </summary>
    /// <remarks>
    /// Bits 6..3 hold the definition, bits 2..1 the count.
    /// </remarks>
    public class Occurrence : Element
    {
        /// <summary>
        /// Initializes a new instance of the Occurrence class from its autodata byte.
        /// </summary>
        /// <param name="element">The autodata byte.</param>
        public Occurrence(byte element)
        {
            this.Definition = (OccuranceDefValues)((element >> 3) & 0x0F);
            this.Data = (uint)((element >> 1) & 0x03);
        }

        /// <summary>
        /// Gets the kind of event counted.
        /// </summary>
        public OccuranceDefValues Definition { get; private set; }

        /// <summary>
        /// Gets the count.
        /// </summary>
        public uint Data { get; private set; }
    }
}
