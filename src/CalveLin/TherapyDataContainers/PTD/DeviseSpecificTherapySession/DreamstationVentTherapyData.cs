using System;
using System.Collections.Generic;
using CalveLin.TherapyDataContainers.PTD.Events;

namespace CalveLin.TherapyDataContainers.PTD.DeviseSpecificTherapySession
{
    /// <summary>
    /// Session data that only the DreamStation ventilators record.
    /// </summary>
    [Serializable]
    public class DreamstationVentTherapyData : DeviceSpecificTherapySessionData
    {
        public bool SDCardNotDetectedAtSessionBegin { get; set; }

        public bool SDCardNotDetectedAtSessionEnd { get; set; }

        public bool FlowSensorErrorAtSessionEnd { get; set; }

        public float CPAPSetting { get; set; }

        public float EPAPSetting { get; set; }

        public float IPAPSetting { get; set; }

        public float MaxPressureSetting { get; set; }

        public float MinEPAPSetting { get; set; }

        public float MaxEPAPSetting { get; set; }

        public float MinIPAPSetting { get; set; }

        public float MaxIPAPSetting { get; set; }

        public float PressureSupportSetting { get; set; }

        public float MinPressureSupportSetting { get; set; }

        public float MaxPressureSupportSetting { get; set; }

        /// <summary>
        /// The prescription settings read for the session; null until the first is read.
        /// </summary>
        public List<SettingsChangeEvent> PrescriptionSettingEvents { get; set; }

        /// <summary>
        /// Numbers the pressure points of the session in the order they are logged.
        /// </summary>
        public int PressurePointSequenceCounter { get; set; }
    }
}
