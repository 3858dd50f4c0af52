using System;

namespace CalveLin.TherapyDataContainers.PTD.Statistics.SessionSummary
{
    /// <summary>
    /// Session summary of the Merlin ventilator devices.
    /// </summary>
    [Serializable]
    public class MerlinSummary : TherapyDeviceSummary
    {
        public MerlinSummary(TherapyModes therapyMode)
            : base(therapyMode)
        {
        }
    }
}
