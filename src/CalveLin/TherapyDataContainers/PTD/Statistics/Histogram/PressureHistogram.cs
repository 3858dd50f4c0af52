/*
 * Keeps a session's bins in a list and enumerates them in insertion order;
 * TherapySession.AddStatistics stores it as the session's histogram, replacing any earlier one.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace CalveLin.TherapyDataContainers.PTD.Statistics.Histogram
{
    /// <summary>
    /// A session's counters by pressure, one bin per pressure and pressure type, in the order added.
    /// </summary>
    [Serializable]
    public class PressureHistogram : SessionStatisticData, IEnumerable<HistogramCountersAtPressure>
    {
        private readonly List<HistogramCountersAtPressure> bins = new List<HistogramCountersAtPressure>();

        public PressureHistogram(DateTime sessionStartTime)
        {
            this.SessionStartTime = sessionStartTime;
        }

        public DateTime SessionStartTime { get; private set; }

        /// <summary>
        /// No merging: a bin whose pressure and type are already held becomes a second bin, and
        /// enumeration yields both.
        /// </summary>
        public void Add(HistogramCountersAtPressure bin)
        {
            this.bins.Add(bin);
        }

        public IEnumerator<HistogramCountersAtPressure> GetEnumerator()
        {
            return this.bins.GetEnumerator();
        }

        /// <summary>
        /// The non-generic enumerator, forwarding to the generic one.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
