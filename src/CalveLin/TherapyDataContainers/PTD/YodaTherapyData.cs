using System;
using CalveLin.TherapyDataContainers.PTD.DeviseSpecificTherapySession;

namespace CalveLin.TherapyDataContainers.PTD
{
    /// <summary>
    /// Session data that only the Yoda ventilators record.
    /// </summary>
    [Serializable]
    public class YodaTherapyData : DeviceSpecificTherapySessionData
    {
        public bool DeviceSupportsAHI { get; set; }
    }
}
