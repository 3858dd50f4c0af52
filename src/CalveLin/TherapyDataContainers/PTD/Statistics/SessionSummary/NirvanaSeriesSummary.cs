using System;

namespace CalveLin.TherapyDataContainers.PTD.Statistics.SessionSummary
{
    /// <summary>
    /// Session summary of the Nirvana-series devices.
    /// </summary>
    [Serializable]
    public class NirvanaSeriesSummary : TherapyDeviceSummary
    {
        public NirvanaSeriesSummary(TherapyModes therapyMode)
            : base(therapyMode)
        {
        }
    }
}
