/*
 * Holds one duration that SessionSummary stores per TimeAtTypes; GetStatistic returns it as a
 * nullable TimeSpan.
 */
using System;

namespace CalveLin.TherapyDataContainers.PTD.Statistics
{
    /// <summary>
    /// A time-spent session statistic.
    /// </summary>
    [Serializable]
    public class TimeAtStatistic
    {
        public TimeAtStatistic(TimeSpan statValue)
        {
            this.StatValue = statValue;
        }

        public TimeSpan StatValue { get; private set; }
    }
}
