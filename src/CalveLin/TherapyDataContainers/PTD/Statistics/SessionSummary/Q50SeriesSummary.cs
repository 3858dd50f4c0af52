using System;

namespace CalveLin.TherapyDataContainers.PTD.Statistics.SessionSummary
{
    /// <summary>
    /// Session summary of the Q50-series devices.
    /// </summary>
    [Serializable]
    public class Q50SeriesSummary : TherapyDeviceSummary
    {
        public Q50SeriesSummary(TherapyModes therapyMode)
            : base(therapyMode)
        {
        }
    }
}
