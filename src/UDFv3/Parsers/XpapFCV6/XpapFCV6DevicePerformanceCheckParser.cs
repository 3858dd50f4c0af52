using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3;
using CalveLin.TherapyDataContainers.PerformanceCheck;
using CalveLin.TherapyParsing.BitArgumentParser;
using CalveLin.TherapyParsing.UDF.Decoders.UDFv3.Parsers.Shared;
using DataEnumerator = CalveLin.TherapyDataContainers.DataParsing.Common.DataEnumerator;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv3.Parsers.XpapFCV6
{
    /// <summary>
    /// Parser for XPAPFC series V06 devices perfomancecheck packets.
    /// </summary>
    public static class XpapFCV6DevicePerformanceCheckParser
    {
        /// <summary>
        /// The empty static constructor only changes when type initialisation runs; it sets
        /// nothing.
        /// </summary>
        static XpapFCV6DevicePerformanceCheckParser()
        {
        }

        /// <summary>
        /// Builds the format configuration.
        /// </summary>
        /// <param name="codeNumber">The code number.</param>
        /// <returns></returns>
        private static FormatConfiguration BuildFormatConfiguration(int codeNumber)
        {
            // The code number picks the embedded XML resource. For example, 3 gives
            // ...XpapFCV6.PerformanceCheck3FormatConfiguration.xml.
            string formatConfigurationFileName = string.Format(
                "CalveLin.TherapyParsing.UDF.Decoders.UDFv3.Configuration.Formats.XpapFCV6.PerformanceCheck{0}FormatConfiguration.xml",
                codeNumber
            );

            // The name has to match an embedded resource exactly, including the namespace path.
            return ParserUtility.LoadConfigResource(formatConfigurationFileName);
        }

        /// <summary>
        /// Parses the device performance check packet.
        /// </summary>
        /// <param name="configPacket">The config packet.</param>
        /// <param name="codenumber">The performance check's code number.</param>
        /// <returns>Always null.</returns>
        public static PerformanceCheckBase ParseDevicePerformanceCheckPacket(UDFv3GetConfigResponsePacket configPacket, int codenumber)
        {
            // Callers always get null here, whatever the packet or code number is.
            return null;
        }
    }
}
