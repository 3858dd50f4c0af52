using System;

namespace CalveLin.TherapyDataContainers.PTD.Statistics
{
    /// <summary>
    /// A minimum, maximum, average or percentile session statistic.
    /// </summary>
    [Serializable]
    public class MinMaxAvgPctStatistic
    {
        public MinMaxAvgPctStatistic(float statValue)
        {
            this.StatValue = statValue;
        }

        public float StatValue { get; private set; }
    }
}
