using System;
using System.Collections.Generic;

namespace CalveLin.TherapyDataContainers.PTD.Statistics.Histogram
{
    /// <summary>
    /// The counters of one histogram bin: one pressure of one pressure type.
    /// </summary>
    [Serializable]
    public class HistogramCountersAtPressure
    {
        private readonly List<HistogramCounterStatistic> counters = new List<HistogramCounterStatistic>();

        public HistogramCountersAtPressure(int pressure, PressureType histogramPressureType)
        {
            this.Pressure = pressure;
            this.HistogramPressureType = histogramPressureType;
        }

        public int Pressure { get; private set; }

        public PressureType HistogramPressureType { get; private set; }

        public void Add(HistogramCounterStatistic counter)
        {
            this.counters.Add(counter);
        }

        /// <summary>
        /// Returns the bin's first counter of the type. A type the bin does not hold yet is added
        /// at zero and returned, so counts of an untracked type (snores at pressure) still land in
        /// the bin.
        /// </summary>
        public HistogramCounterStatistic FindCounterInHistogram(HistogramCounterTypes counterType)
        {
            HistogramCounterStatistic counter = this.counters.Find(c => c.CounterType == counterType);
            if (counter == null)
            {
                counter = new HistogramCounterStatistic(counterType, 0);
                this.counters.Add(counter);
            }

            return counter;
        }
    }
}
