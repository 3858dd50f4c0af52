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
    /// Parser for all device log packets.
    /// </summary>
    internal static class DeviceLogParser
    {
        #region Format Configuration
        /// <summary>
        /// Loaded once on first use of the class; if the resource is missing or malformed, the type
        /// initializer fails and every later call to this parser throws
        /// TypeInitializationException.
        /// </summary>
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
            return (Earhs.FormatConfiguration)serializer.Deserialize(_assembly.GetManifestResourceStream("CalveLin.TherapyParsing.UDF.Decoders.UDFv3.Configuration.Formats.Shared.DeviceLogFormatConfigurations.xml"));
        }
        #endregion

        #region Parse Support

        /// <summary>
        /// Parses a device log packet.
        /// </summary>
        /// <param name="eventPacket">The device log packet.</param>
        /// <returns>The parsed list of diagnostics</returns>
        public static List<DeviceDiagnostic> ParseDeviceLogPacket(UDFv3EventPacket eventPacket)
        {
            // Create a new set of device diagnostics.
            List<DeviceDiagnostic> diagnostics = new List<DeviceDiagnostic>();

            Earhs.FormatConfiguration.ParsePacketResult parseResults = DeviceLogParser.formatConfiguration.ParsePacket(eventPacket);
            List<Earhs.DataRecord> dataRecords = parseResults.DataRecords;
            foreach (Earhs.DataRecord dr in dataRecords)
            {
                uint formatId = dr.FormatID;

                // Only format 0 is handled; any other format ID in the packet aborts the whole
                // packet, and diagnostics gathered so far are not returned.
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
            // The XML format must define "event code", "timestamp" and "additional data", or these
            // lookups throw KeyNotFoundException.
            byte[] eventCode = results["event code"].ToArray();
            // BitConverter uses machine byte order, little-endian on the usual platforms, so bytes
            // 0x34,0x12 give 0x1234; at least 2 bytes are needed.
            ushort eventId = BitConverter.ToUInt16(eventCode, 0);
            // X2 sets a minimum of two digits only, so 0x0005 prints as "05" and 0x1234 as "1234".
            RawEvent ev = new RawEvent("Event 0x" + eventId.ToString("X2"));

            // Needs at least 4 bytes; any bytes past the first four are ignored.
            uint timestampBytes = BitConverter.ToUInt32(results["timestamp"].ToArray(), 0);
            DateTime timestamp = Encore.Utilities.Conversions.CtimeStructureToDateTime(timestampBytes);
            ev.Data.Add("Time Stamp", timestamp.ToString());

            byte[] optionalByteBuffer = results["additional data"].ToArray();
            StringBuilder optionalBytes = new StringBuilder();
            // Builds a comma-separated list such as "0x01,0x0A"; empty additional data gives an
            // empty string and no trailing comma.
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

            DeviceDiagnostic diagnostic = new DeviceDiagnostic(DeviceDiagnosticCategory.DebugLog, eventId, timestamp, optionalByteBuffer);

            diagnostics.Add(diagnostic);
            // The raw event is added only after the diagnostic, so a failure earlier leaves
            // neither record behind for this entry.
            eventPacket.RawEvents.Add(ev);
        }
        #endregion
    }
}
