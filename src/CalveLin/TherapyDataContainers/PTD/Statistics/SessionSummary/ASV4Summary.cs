using System;

namespace CalveLin.TherapyDataContainers.PTD.Statistics.SessionSummary
{
    /// <summary>
    /// Session summary of the AutoSV4 devices.
    /// </summary>
    [Serializable]
    public class ASV4Summary : TherapyDeviceSummary
    {
        public ASV4Summary(TherapyModes therapyMode)
            : base(therapyMode)
        {
        }
    }
}
