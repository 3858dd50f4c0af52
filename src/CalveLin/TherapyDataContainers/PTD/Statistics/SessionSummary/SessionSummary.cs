using System;
using System.Collections.Generic;

namespace CalveLin.TherapyDataContainers.PTD.Statistics.SessionSummary
{
    /// <summary>
    /// A session's summary statistics, at most one of each counter, MMAP and time-at type.
    /// </summary>
    [Serializable]
    public abstract class SessionSummary : SessionStatisticData
    {
        private readonly Dictionary<CounterTypes, CounterStatistic> counters = new Dictionary<CounterTypes, CounterStatistic>();
        private readonly Dictionary<MMAPTypes, MinMaxAvgPctStatistic> mmaps = new Dictionary<MMAPTypes, MinMaxAvgPctStatistic>();
        private readonly Dictionary<TimeAtTypes, TimeAtStatistic> timeAts = new Dictionary<TimeAtTypes, TimeAtStatistic>();

        /// <summary>
        /// Stores the value, replacing any value already stored for the type.
        /// </summary>
        public void SetStatistic(CounterTypes statType, uint value)
        {
            this.counters[statType] = new CounterStatistic(value);
        }

        public void SetStatistic(MMAPTypes statType, float value)
        {
            this.mmaps[statType] = new MinMaxAvgPctStatistic(value);
        }

        public void SetStatistic(TimeAtTypes statType, TimeSpan value)
        {
            this.timeAts[statType] = new TimeAtStatistic(value);
        }

        /// <summary>
        /// Returns the stored statistic, or null when none is stored for the type.
        /// </summary>
        public CounterStatistic FindStatistic(CounterTypes statType)
        {
            CounterStatistic statistic;
            this.counters.TryGetValue(statType, out statistic);
            return statistic;
        }

        public MinMaxAvgPctStatistic FindStatistic(MMAPTypes statType)
        {
            MinMaxAvgPctStatistic statistic;
            this.mmaps.TryGetValue(statType, out statistic);
            return statistic;
        }

        public TimeAtStatistic FindStatistic(TimeAtTypes statType)
        {
            TimeAtStatistic statistic;
            this.timeAts.TryGetValue(statType, out statistic);
            return statistic;
        }

        /// <summary>
        /// Returns the stored value, or -1 when none is stored, which callers read as "not yet set".
        /// </summary>
        public float GetStatistic(MMAPTypes statType)
        {
            MinMaxAvgPctStatistic statistic = this.FindStatistic(statType);
            return statistic == null ? -1f : statistic.StatValue;
        }

        /// <summary>
        /// Returns the stored duration, or null when none is stored.
        /// </summary>
        public TimeSpan? GetStatistic(TimeAtTypes statType)
        {
            TimeAtStatistic statistic = this.FindStatistic(statType);
            return statistic == null ? (TimeSpan?)null : statistic.StatValue;
        }
    }
}
