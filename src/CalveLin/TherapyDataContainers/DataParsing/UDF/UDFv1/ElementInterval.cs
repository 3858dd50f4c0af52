using System.Collections;
using System.Collections.Generic;

namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv1
{
    /// <summary>
    /// The autodata elements of one 30-second interval, numbered from 1 in log order.
    /// </summary>
    public class ElementInterval : IEnumerable<Element>
    {
        private const int IntervalSeconds = 30;

        private readonly List<Element> elements = new List<Element>();

        private readonly int intervalNumber;

        public ElementInterval(int intervalNumber)
        {
            this.intervalNumber = intervalNumber;
        }

        /// <summary>
        /// Decodes one autodata byte into an element of this interval.
        /// </summary>
        public void Add(byte element)
        {
            this.elements.Add(Element.Parse(element));
        }

        /// <summary>
        /// How many seconds before the record's time this interval lies: the last of
        /// <paramref name="numberOfIntervals"/> intervals is at the record's time, each earlier one
        /// 30 seconds before the next.
        /// </summary>
        public int SecondsFromEvent(int numberOfIntervals)
        {
            return (numberOfIntervals - this.intervalNumber) * IntervalSeconds;
        }

        public IEnumerator<Element> GetEnumerator()
        {
            return this.elements.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
