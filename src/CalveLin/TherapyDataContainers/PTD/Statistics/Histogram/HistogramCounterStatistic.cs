/*
 * Pairs one HistogramCounterTypes with its count inside a single histogram bin.
 */
using System;

namespace CalveLin.TherapyDataContainers.PTD.Statistics.Histogram
{
    /// <summary>
    /// One counter of a histogram bin.
    /// </summary>
    [Serializable]
    public class HistogramCounterStatistic
    {
        public HistogramCounterStatistic(HistogramCounterTypes counterType, uint statValue)
        {
            this.CounterType = counterType;
            this.StatValue = statValue;
        }

        public HistogramCounterTypes CounterType { get; private set; }

        /// <summary>
        /// Settable, unlike the type, so a counter returned by FindCounterInHistogram is updated in
        /// place.
        /// </summary>
        public uint StatValue { get; set; }
    }
}
