using System.Collections.Generic;
using CalveLin.TherapyDataContainers.PerformanceCheck;

namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN
{
    /// <summary>
    /// The performance check results a get config response reports.
    /// </summary>
    public class UDFvNPerformanceCheckPayload : UDFConfigPayload
    {
        public List<PerformanceCheckCodeRaw> PerformanceCodes { get; set; }
    }
}
