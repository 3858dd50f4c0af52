using System;

namespace CalveLin.TherapyDataContainers.DataParsing.UDF
{
    /// <summary>
    /// The outcome of a set config request, as the device answered it.
    /// </summary>
    public class UDFSetConfigResponse : UDFConfigPayload
    {
        /// <summary>
        /// The status of the response packet, in the status type of its UDF version.
        /// </summary>
        public Enum ConfigStatus { get; set; }
    }
}
