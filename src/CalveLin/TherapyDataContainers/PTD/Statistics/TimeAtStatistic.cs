using System;

namespace CalveLin.TherapyDataContainers.PTD.Statistics
{
    /// <summary>
    /// A time-spent session statistic.
    /// </summary>
    [Serializable]
    public class TimeAtStatistic
    {
        public TimeAtStatistic(TimeAtTypes statType, TimeSpan statValue)
        {
            this.StatType = statType;
            this.StatValue = statValue;
        }

        public TimeAtTypes StatType { get; private set; }

        public TimeSpan StatValue { get; set; }
    }
}
