using System;

namespace CalveLin.TherapyDataContainers
{
    /// <summary>
    /// A diagnostic entry read from a device log: its code, time and any extra bytes.
    /// </summary>
    public class DeviceDiagnostic
    {
        public DeviceDiagnostic(DeviceDiagnosticCategory category, ushort code, DateTime timestamp, byte[] data)
        {
            this.Category = category;
            this.Code = code;
            this.Timestamp = timestamp;
            this.Data = data;
        }

        public DeviceDiagnosticCategory Category { get; private set; }

        public ushort Code { get; private set; }

        public DateTime Timestamp { get; private set; }

        public byte[] Data { get; private set; }
    }
}
