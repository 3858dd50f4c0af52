using System.Collections.Generic;
using CalveLin.TherapyDataContainers.DataParsing.Common;
using CalveLin.TherapyDataContainers.PerformanceCheck;

namespace CalveLin.TherapyParsing.PerformanceCheck
{
    /// <summary>
    /// Reads the performance-check codes of a get config response.
    /// </summary>
    public static class PerformanceCheckCodeParser
    {
        /// <summary>
        /// Reads the codes that follow the config parameter ID up to the end of the payload. Each
        /// code is its number, the count of its data bytes and those bytes.
        /// </summary>
        /// <param name="payload">The payload, positioned on the config parameter ID.</param>
        /// <returns>The codes in payload order.</returns>
        public static List<PerformanceCheckCodeRaw> ParseDevicePerformanceCheckPacket(DataEnumerator payload)
        {
            var codes = new List<PerformanceCheckCodeRaw>();
            while (payload.MoveNext())
            {
                var code = new PerformanceCheckCodeRaw { CodeNumber = payload.CurrentByte };
                int length = payload.TryGetNext();
                for (int i = 0; i < length; i++)
                {
                    code.Data.Add(payload.TryGetNext());
                }

                codes.Add(code);
            }

            return codes;
        }
    }
}
