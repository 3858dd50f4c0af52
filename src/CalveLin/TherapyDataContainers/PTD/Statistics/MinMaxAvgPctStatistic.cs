using System;

namespace CalveLin.TherapyDataContainers.PTD.Statistics
{
    /// <summary>
    /// A minimum, maximum, average or percentile session statistic.
    /// </summary>
    [Serializable]
    public class MinMaxAvgPctStatistic
    {
        public MinMaxAvgPctStatistic(MMAPTypes statType, float statValue)
        {
            this.StatType = statType;
            this.StatValue = statValue;
        }

        public MMAPTypes StatType { get; private set; }

        public float StatValue { get; set; }
    }
}
