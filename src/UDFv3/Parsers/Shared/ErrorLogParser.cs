using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CalveLin.TherapyDataContainers;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv3.Parsers.Shared
{
    using System.IO;
    using System.Reflection;
    using System.Xml.Serialization;

    using CalveLin.TherapyDataContainers.DataParsing.Common;
    using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
    using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3;

    using Earhs = CalveLin.TherapyParsing.BitArgumentParser;

    /// <summary>
    /// Parser for all error log packets.
    /// </summary>
    internal static class ErrorLogParser
    {
        #region Format Configuration
        public static readonly Earhs.FormatConfiguration formatConfiguration = buildFormatConfiguration();

        /// <summary>
        /// Builds the format configuration.
        /// </summary>
        /// <returns>A new instance of the format configuration constructor.</returns>
        /// <exception cref="System.IO.FileNotFoundException">Thrown if the embedded resource is not found.</exception>
        private static Earhs.FormatConfiguration buildFormatConfiguration()
        {
            XmlSerializer serializer = new XmlSerializer(typeof(Earhs.FormatConfiguration));
            Assembly _assembly = Assembly.GetExecutingAssembly();
            // The resource name must match the XML file's namespace path and name exactly, or no
            // stream is found and deserialization fails.
            return (Earhs.FormatConfiguration)serializer.Deserialize(_assembly.GetManifestResourceStream("CalveLin.TherapyParsing.UDF.Decoders.UDFv3.Configuration.Formats.Shared.ErrorLogFormatConfigurations.xml"));
        }
        #endregion


        #region Parse Support

        /// <summary>
        /// Parses an error log packet.
        /// </summary>
        /// <param name="eventPacket">The error log packet.</param>
        /// <returns>The parsed list of diagnostics</returns>
        public static List<DeviceDiagnostic> ParseErrorLogPacket(UDFv3EventPacket eventPacket)
        {
            // Create a new set of device diagnostics.
            List<DeviceDiagnostic> diagnostics = new List<DeviceDiagnostic>();

            Earhs.FormatConfiguration.ParsePacketResult parseResults = ErrorLogParser.formatConfiguration.ParsePacket(eventPacket);
            List<Earhs.DataRecord> dataRecords = parseResults.DataRecords;
            foreach (Earhs.DataRecord dr in dataRecords)
            {
                uint formatId = dr.FormatID;

                // Only format 0 is handled; any other format ID aborts the whole packet, and
                // diagnostics gathered so far are lost.
                switch (formatId)
                {
                    case 0:
                        processFormat0(dr.Arguments, eventPacket, diagnostics);
                        break;
                    default:
                        throw new ArgumentException("Unexpected argument", "FormatID");
                }
            }

            return diagnostics;
        }

        /// <summary>
        /// Process data format 0.
        /// </summary>
        /// <param name="results">The dictionary of parsed arguments.</param>
        /// <param name="eventPacket">The UDF event packet.</param>
        /// <param name="diagnostics">The list in which to add the diagnostics as they are parsed.</param>
        private static void processFormat0(Dictionary<string, List<byte>> results, UDFv3EventPacket eventPacket, List<DeviceDiagnostic> diagnostics)
        {
            // The XML format must define "error code", "timestamp" and "additional data", or these
            // lookups throw KeyNotFoundException.
            byte[] errorCode = results["error code"].ToArray();
            // Read in machine byte order from the first 2 bytes; the label uses at least two hex
            // digits, so 0x0005 shows as "05".
            ushort errorId = BitConverter.ToUInt16(errorCode, 0);
            RawEvent ev = new RawEvent("Event 0x" + errorId.ToString("X2"));

            // Needs at least 4 bytes; any bytes past the first four are ignored.
            uint timestampBytes = BitConverter.ToUInt32(results["timestamp"].ToArray(), 0);

            DateTime timestamp = Encore.Utilities.Conversions.CtimeStructureToDateTime(timestampBytes);
            ev.Data.Add("Time Stamp", timestamp.ToString());

            byte[] optionalByteBuffer = results["additional data"].ToArray();
            StringBuilder optionalBytes = new StringBuilder();
            // Gives a comma-separated list such as "0x01,0x0A"; empty data gives an empty string.
            for (int i = 0; i < optionalByteBuffer.Length; ++i)
            {
                optionalBytes.Append("0x");
                optionalBytes.Append(string.Format("{0:X2}", optionalByteBuffer[i]));
                if (i < optionalByteBuffer.Length - 1)
                {
                    optionalBytes.Append(",");
                }
            }

            ev.Data.Add("Additional Data", optionalBytes.ToString());

            // Error log entries are filed under the Alarm category, while device log entries use
            // DebugLog.
            DeviceDiagnostic diagnostic = new DeviceDiagnostic(DeviceDiagnosticCategory.Alarm, errorId, timestamp, optionalByteBuffer);

            diagnostics.Add(diagnostic);
            eventPacket.RawEvents.Add(ev);
        }
        #endregion
    }
}
