using System;

namespace CalveLin.TherapyDataContainers.PTD.Statistics.SessionSummary
{
    /// <summary>
    /// Session summary of the DreamStation AutoSV devices.
    /// </summary>
    [Serializable]
    public class DreamstationAutoSVSeriesSummary : TherapyDeviceSummary
    {
        public DreamstationAutoSVSeriesSummary(TherapyModes therapyMode)
            : base(therapyMode)
        {
        }
    }
}
