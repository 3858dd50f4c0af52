namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv1
{
    /// <summary>
    /// One byte of UDF v1 autodata: an occurrence or a change.
    /// </summary>
    /// <remarks>
    /// Bit 0 is the interval toggle and is not part of the element. Bit 7 clear marks an
    /// occurrence, bit 7 set a change.
    /// </remarks>
    public abstract class Element
    {
        /// <summary>
        /// Decodes one autodata byte into its element.
        /// </summary>
        /// <param name="element">The autodata byte.</param>
        /// <returns>An <see cref="Occurrence"/> or a <see cref="Change"/>.</returns>
        public static Element Parse(byte element)
        {
            if ((element & 0x80) == 0)
            {
                return new Occurrence(element);
            }

            return new Change(element);
        }
    }
}
