using System;
using System.Collections.Generic;
using CalveLin.TherapyDataContainers.PTD.DeviseSpecificTherapySession;
using CalveLin.TherapyDataContainers.PTD.Events;

namespace CalveLin.TherapyDataContainers.PTD
{
    /// <summary>
    /// Session data that only the AutoSV4 devices record.
    /// </summary>
    [Serializable]
    public class AutoSV4TherapyData : DeviceSpecificTherapySessionData
    {
        public bool FlowSensorErrorAtSessionEnd { get; set; }

        public float MaxPressureSetting { get; set; }

        public float MinEPAPSetting { get; set; }

        public float MaxEPAPSetting { get; set; }

        public float MinPressureSupportSetting { get; set; }

        public float MaxPressureSupportSetting { get; set; }

        public List<SettingsChangeEvent> PressureSettings { get; set; }

        /// <summary>
        /// Numbers the pressure points of the session in the order they are logged.
        /// </summary>
        public int PressurePointSequenceCounter { get; set; }
    }
}
