/*
 * Keeps the errors found on one packet in a list that grows only through the internal Add, while
 * any caller can count them or enumerate them in the order they were added.
 */
using System.Collections;
using System.Collections.Generic;

namespace CalveLin.TherapyDataContainers.DataParsing.UDF
{
    /// <summary>
    /// The errors recorded on one packet, in the order they were found.
    /// </summary>
    public class UDFParserErrors : IEnumerable<UDFParserError>
    {
        private readonly List<UDFParserError> errors = new List<UDFParserError>();

        /// <summary>
        /// As an instance method, this is chosen over LINQ's Count extension and returns the list
        /// count without enumerating.
        /// </summary>
        public int Count()
        {
            return this.errors.Count;
        }

        internal void Add(UDFParserError error)
        {
            this.errors.Add(error);
        }

        public IEnumerator<UDFParserError> GetEnumerator()
        {
            return this.errors.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
