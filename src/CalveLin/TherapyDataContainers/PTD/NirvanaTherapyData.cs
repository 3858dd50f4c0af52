using System;
using System.Collections.Generic;
using CalveLin.TherapyDataContainers.PTD.DeviseSpecificTherapySession;
using CalveLin.TherapyDataContainers.PTD.Events;

namespace CalveLin.TherapyDataContainers.PTD
{
    /// <summary>
    /// Session data that only the Nirvana-series devices record.
    /// </summary>
    [Serializable]
    public class NirvanaTherapyData : DeviceSpecificTherapySessionData
    {
        public bool SDCardNotDetectedAtSessionBegin { get; set; }

        public bool SDCardNotDetectedAtSessionEnd { get; set; }

        /// <summary>
        /// The prescribed pressure settings; null until a prescription is read.
        /// </summary>
        public List<SettingsChangeEvent> PressureSettings { get; set; }

        /// <summary>
        /// Numbers the pressure points of the session in the order they are logged.
        /// </summary>
        public int PressurePointSequenceCounter { get; set; }
    }
}
