using System;

namespace CalveLin.TherapyDataContainers.PTD.Statistics.SessionSummary
{
    /// <summary>
    /// Session summary of the DreamStation ventilator devices.
    /// </summary>
    [Serializable]
    public class DreamstationVentSeriesSummary : TherapyDeviceSummary
    {
        public DreamstationVentSeriesSummary(TherapyModes therapyMode)
            : base(therapyMode)
        {
        }

        /// <summary>
        /// Whether the prescription has automated airway management enabled.
        /// </summary>
        public bool AutomatedAirwayManagementOn { get; set; }
    }
}
