using System;

namespace CalveLin.TherapyDataContainers.PTD.Statistics.SessionSummary
{
    /// <summary>
    /// Session summary of the Yoda ventilator devices.
    /// </summary>
    [Serializable]
    public class YodaSummary : TherapyDeviceSummary
    {
        public YodaSummary(TherapyModes therapyMode)
            : base(therapyMode)
        {
        }
    }
}
