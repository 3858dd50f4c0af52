using System;

namespace CalveLin.TherapyDataContainers.PTD.Statistics
{
    /// <summary>
    /// A counted session statistic.
    /// </summary>
    [Serializable]
    public class CounterStatistic
    {
        public CounterStatistic(CounterTypes statType, uint statValue)
        {
            this.StatType = statType;
            this.StatValue = statValue;
        }

        public CounterTypes StatType { get; private set; }

        public uint StatValue { get; set; }
    }
}
