using System;
using System.Collections.Generic;
using CalveLin.TherapyDataContainers.PTD.DeviseSpecificTherapySession;
using CalveLin.TherapyDataContainers.PTD.Events;

namespace CalveLin.TherapyDataContainers.PTD
{
    /// <summary>
    /// Session data that only the Q60-series, Torch Auto and Encore Connect devices record.
    /// </summary>
    [Serializable]
    public class Q60SeriesTorchAutoAndEncoreConnectTherapyData : DeviceSpecificTherapySessionData
    {
        public bool HasLimitedFunctionality { get; set; }

        public bool AutoCheckStatsCapable { get; set; }

        public bool AHILoggingSupported { get; set; }

        public bool LeakLoggingSupported { get; set; }

        public bool OptiStartEnabled { get; set; }

        public bool SDCardNotDetectedAtSessionBegin { get; set; }

        public bool SDCardNotDetectedAtSessionEnd { get; set; }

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
