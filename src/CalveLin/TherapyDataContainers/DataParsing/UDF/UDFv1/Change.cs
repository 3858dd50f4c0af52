namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv1
{
    /// <summary>
    /// An autodata element that reports a new pressure or leak level.
    /// </summary>
    /// <remarks>
    /// Bits 6..5 hold the change code, bits 4..1 the level. A pressure level counts whole
    /// cmH2O from 4; a leak level is a 7 L/min band from 0, given by its middle value.
    /// </remarks>
    public class Change : Element
    {
        private readonly int level;

        /// <summary>
        /// Initializes a new instance of the Change class from its autodata byte.
        /// </summary>
        /// <param name="element">The autodata byte.</param>
        public Change(byte element)
        {
            this.ChangeCode = (ChangeCodes)((element >> 5) & 0x03);
            this.level = (element >> 1) & 0x0F;
        }

        /// <summary>
        /// Gets the kind of change.
        /// </summary>
        public ChangeCodes ChangeCode { get; private set; }

        /// <summary>
        /// Gets the new pressure in whole cmH2O.
        /// </summary>
        public int Pressure
        {
            get { return 4 + this.level; }
        }

        /// <summary>
        /// Gets the new leak, the middle of its band: 0x0004 for the lowest band up to 0x006D for the highest.
        /// </summary>
        public int Leak
        {
            get { return 4 + (7 * this.level); }
        }
    }
}
