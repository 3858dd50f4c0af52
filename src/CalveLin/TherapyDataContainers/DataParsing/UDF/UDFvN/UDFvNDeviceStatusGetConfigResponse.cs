using System.Collections.Generic;
using CalveLin.TherapyDataContainers.Base;

namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN
{
    /// <summary>
    /// The device status a get config response reports.
    /// </summary>
    public class UDFvNDeviceStatusGetConfigResponse : UDFConfigPayload
    {
        public Dictionary<DevicePropertyNames, string> DeviceStatus { get; set; }
    }
}
