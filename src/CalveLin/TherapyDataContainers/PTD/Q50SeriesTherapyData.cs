using System;
using System.Collections.Generic;
using CalveLin.TherapyDataContainers.PTD.DeviseSpecificTherapySession;
using CalveLin.TherapyDataContainers.PTD.Events;

namespace CalveLin.TherapyDataContainers.PTD
{
    /// <summary>
    /// Session data that only the Q50-series devices record.
    /// </summary>
    [Serializable]
    public class Q50SeriesTherapyData : DeviceSpecificTherapySessionData
    {
        public bool FlowSensorErrorAtSessionStart { get; set; }

        public bool DeviceDifferentiatesObstructedAndClearAirwayApneas { get; set; }

        public bool DeviceDetectsRERAs { get; set; }

        public PressurePointLoggingMechanismType PressurePointLoggingMechanism { get; set; }

        public byte NumberOfRampActivations { get; set; }

        /// <summary>
        /// The pressure settings read at session begin, replayed at each patient connect.
        /// </summary>
        public List<SettingsChangeEvent> PressureSettings { get; set; }

        /// <summary>
        /// Numbers the pressure points of the session in the order they are logged.
        /// </summary>
        public int PressurePointSequenceCounter { get; set; }
    }
}
