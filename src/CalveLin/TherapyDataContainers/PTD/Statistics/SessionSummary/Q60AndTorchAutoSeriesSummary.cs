using System;

namespace CalveLin.TherapyDataContainers.PTD.Statistics.SessionSummary
{
    /// <summary>
    /// Session summary of the Q60-series and Torch Auto devices.
    /// </summary>
    [Serializable]
    public class Q60AndTorchAutoSeriesSummary : TherapyDeviceSummary
    {
        public Q60AndTorchAutoSeriesSummary(TherapyModes therapyMode)
            : base(therapyMode)
        {
        }
    }
}
