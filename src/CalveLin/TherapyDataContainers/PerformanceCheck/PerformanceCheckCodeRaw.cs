using System.Collections.Generic;

namespace CalveLin.TherapyDataContainers.PerformanceCheck
{
    /// <summary>
    /// One performance-check code as the device sent it.
    /// </summary>
    public class PerformanceCheckCodeRaw
    {
        public PerformanceCheckCodeRaw()
        {
            this.Data = new List<byte>();
        }

        public byte CodeNumber { get; set; }

        public List<byte> Data { get; set; }
    }
}
