using System;

namespace CalveLin.TherapyDataContainers.PTD
{
    /// <summary>
    /// A span of a session during which the patient was connected.
    /// </summary>
    public class PatientConnection
    {
        public PatientConnection(DateTime connectionStart)
        {
            this.ConnectionStart = connectionStart;
        }

        public DateTime ConnectionStart { get; private set; }

        /// <summary>
        /// Zero while the connection is open.
        /// </summary>
        public TimeSpan ConnectionDuration { get; set; }
    }
}
