/*
 * Holds a session's humidification method and its humidifier, heated-tube and humidity levels as
 * the device-specific data that a therapy session carries.
 */
using System;
using CalveLin.TherapyDataContainers.PTD.DeviseSpecificTherapySession;

namespace CalveLin.TherapyDataContainers.PTD
{
    /// <summary>
    /// Session data that only the Omnilab ventilators record.
    /// </summary>
    [Serializable]
    public class OmnilabTherapyData : DeviceSpecificTherapySessionData
    {
        public HumidificationMethod HumidificationMethod { get; set; }

        /// <summary>
        /// The setters accept any int, and no range is checked here.
        /// </summary>
        public int HumidifierSetting { get; set; }

        public int HeatedTubeSetting { get; set; }

        public int HumidityLevelSetting { get; set; }
    }
}
