using System;

namespace CalveLin.TherapyDataContainers.PTD.Statistics.SessionSummary
{
    /// <summary>
    /// Session summary of the Omnilab ventilator devices.
    /// </summary>
    [Serializable]
    public class OmnilabSummary : TherapyDeviceSummary
    {
        public OmnilabSummary(TherapyModes therapyMode)
            : base(therapyMode)
        {
        }
    }
}
