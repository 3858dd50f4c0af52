using System;

namespace CalveLin.TherapyDataContainers.PTD.DeviseSpecificTherapySession
{
    /// <summary>
    /// Base of the data that only one device family records for a session.
    /// </summary>
    [Serializable]
    public abstract class DeviceSpecificTherapySessionData
    {
        /// <summary>
        /// Set once the session's super compliance details have been read, so they are not read
        /// twice.
        /// </summary>
        public bool ContainsSuperComplianceDetailsContent { get; set; }
    }
}
