/*
 * Holds one count that SessionSummary stores per CounterTypes; being read-only, SetStatistic
 * replaces it whole.
 */
using System;

namespace CalveLin.TherapyDataContainers.PTD.Statistics
{
    /// <summary>
    /// A counted session statistic.
    /// </summary>
    [Serializable]
    public class CounterStatistic
    {
        public CounterStatistic(uint statValue)
        {
            this.StatValue = statValue;
        }

        public uint StatValue { get; private set; }
    }
}
