using System;

namespace CalveLin.TherapyDataContainers.PTD.Statistics.SessionSummary
{
    /// <summary>
    /// A device's summary of one session in one therapy mode.
    /// </summary>
    [Serializable]
    public abstract class TherapyDeviceSummary : SessionSummary
    {
        protected TherapyDeviceSummary(TherapyModes therapyMode)
        {
            this.TherapyMode = therapyMode;
        }

        public TherapyModes TherapyMode { get; set; }

        public TherapyModeVariantFlags ModeVariant { get; set; }
    }
}
