/*
 * Decodes the payloads of ventilator get- and set-configuration packets. Each entry point wraps
 * the packet's raw bytes in a DataEnumerator starting at the payload offset, reads the first byte
 * as a configuration parameter ID and branches on it. Set requests hand alarm and prescription
 * payloads to their own parsers and attach the resulting RawEvent to the packet. Get responses
 * with an OK status decode performance-check results into the download's ConfigPayloads, and other
 * statuses are stored as NAK payloads. Get requests only record the name of the requested
 * parameter.
 */
using System;
using System.Diagnostics.Tracing;
using CalveLin.TherapyDataContainers.DataParsing.Common;
using CalveLin.TherapyDataContainers.DataParsing.UDF;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFVent;
using CalveLin.TherapyDataContainers.Exception;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv3.Parsers.Vent
{
    /// <summary>
    /// Parser for the vent configuration packets.
    /// </summary>
    internal class DreamStationVentConfigsParser
    {
        /// <summary>
        /// An unknown parameter ID is logged here rather than thrown; exceptions come from the
        /// prescription and alarm parsers' own checks.
        /// </summary>
        internal static void ParseSetConfigRequestPacket(UDFv3SetConfigRequestPacket packet)
        {
            DataEnumerator setConfigRequestPayload = new DataEnumerator(packet.RawUDFData, UDFv3SetConfigRequestPacket.PayloadStart, (int)packet.PayloadLength);

            // The parameter byte is stored on the packet before validation, so the raw ID stays
            // available even when it is not a known member.
            packet.ConfigurationParameter = setConfigRequestPayload.TryGetNext();

            // Placeholder kept when the byte is not a defined member, so the raw byte is never
            // cast into the enum unchecked.
            VentFC6ConfigurationParameters configurationParameter = (VentFC6ConfigurationParameters)(-1);

            if (Enum.IsDefined(typeof(VentFC6ConfigurationParameters), packet.ConfigurationParameter))
            {
                configurationParameter = (VentFC6ConfigurationParameters)Enum.ToObject(typeof(VentFC6ConfigurationParameters), packet.ConfigurationParameter);
            }

            // Stays false in every branch except prescriptions and alarms, whose parsers set it
            // through their out parameter.
            bool hasUnparsedUDF = false;
            

            switch (configurationParameter)
            {
                case VentFC6ConfigurationParameters.Prescriptions:
                    // Receives the enumerator already past the parameter byte, so the prescription
                    // parser starts at its first setting record.
                    var parsedPrescription = (new DreamStationVentPrescriptionParser()).ParsePrescriptionPacket(null, setConfigRequestPayload, null, out hasUnparsedUDF);
                    if (parsedPrescription != null)
                    {
                        packet.RawEvents.Add(parsedPrescription);
                    }
                    break;
                case VentFC6ConfigurationParameters.Alarms:
                     var parsedAlarms = DreamStationVentAlarmsParser.ParseAlarmsPacket(setConfigRequestPayload, out hasUnparsedUDF);
                     if (parsedAlarms != null)
                     {
                         packet.RawEvents.Add(parsedAlarms);
                     }
                     break;
                // These recognized parameters are accepted, but their payload is left unread and
                // no event is added.
                case VentFC6ConfigurationParameters.Options:
                    break;
                case VentFC6ConfigurationParameters.T1Option:
                    break;
                case VentFC6ConfigurationParameters.CSVLogging:
                    break;
                case VentFC6ConfigurationParameters.Timeshift:
                    break;
                case VentFC6ConfigurationParameters.DisplayBrightness:
                    break;
                case VentFC6ConfigurationParameters.DisplayContrast:
                    break;
                case VentFC6ConfigurationParameters.DisplayLanguage:
                    break;
                case VentFC6ConfigurationParameters.PerformanceCheckResult:
                    break;
                default:
                    // unknown packet
                    Encore.Logger.Log.LogInfo(string.Format("Unknown set configuration request packet,configuration parameter id {0}", packet.ConfigurationParameter));
                    break;
            }

            // Logged once per packet, after dispatch, when the sub-parser met unknown setting IDs
            // or oversized settings.
            if (hasUnparsedUDF)
            {
                Encore.Logger.Log.LogInfo("Newer ASV FCV3 Set configuration data is being presented to the system, not all data parsed.  Please Upgrade.");
            }
        }

        internal static void ParseGetConfigResponsePacket(UDFv3GetConfigResponsePacket packet, UDFDownload udfDownload)
        {                  
            // Only an OK status has a payload to decode; any other status is stored as a NAK
            // entry, so the download still records the response.
            if (packet.ConfigStatus == ConfigStatusType.Ok)
            {
                DataEnumerator getConfigResponsePayload = new DataEnumerator(packet.RawUDFData, UDFv3GetConfigResponsePacket.PayloadStart, (int)packet.PayloadLength);

                int configParamParamNumber = getConfigResponsePayload.TryGetNext();
                VentFC6ConfigurationParameters ConfigParamData = (VentFC6ConfigurationParameters)(-1);

                // The message and error type are handed to ConvertIntToEnum for reporting a
                // parameter number that is not in the enum.
                ParsingSupport.ConvertIntToEnum<VentFC6ConfigurationParameters>(
                    configParamParamNumber,
                    "Invalid config parameter number",
                    UDFParserErrorType.GetConfigUnknownConfigParameter,
                    out ConfigParamData);

                switch (ConfigParamData)
                {
                    case VentFC6ConfigurationParameters.PerformanceCheckResult:
                        {
                            // The performance-check parser reads from the enumerator positioned
                            // after the parameter byte; its result is wrapped in a payload object
                            // and added to the download.
                            var performanceCheckPayloads = CalveLin.TherapyParsing.PerformanceCheck.PerformanceCheckCodeParser.ParseDevicePerformanceCheckPacket(getConfigResponsePayload);
                            UDFvNPerformanceCheckPayload configPayload = new UDFvNPerformanceCheckPayload();
                            configPayload.PerformanceCodes = performanceCheckPayloads;
                            udfDownload.ConfigPayloads.Add(configPayload);
                            break;
                        }
                    // Case order does not matter in C#: the parameters listed below are matched by
                    // their own labels and raise NotImplementedException, while this default only
                    // gets values outside every label.
                    default:
                        throw new UdfException("Unexpected Config Param ID", UDFParserErrorType.GetConfigUnknownConfigParameter, ConfigParamData);

                    case VentFC6ConfigurationParameters.Prescriptions:
                    case VentFC6ConfigurationParameters.Options:
                    case VentFC6ConfigurationParameters.T1Option:
                    case VentFC6ConfigurationParameters.CSVLogging:
                    case VentFC6ConfigurationParameters.Timeshift:
                    case VentFC6ConfigurationParameters.DisplayBrightness:
                    case VentFC6ConfigurationParameters.DisplayContrast:
                    case VentFC6ConfigurationParameters.DisplayLanguage:
                    case VentFC6ConfigurationParameters.Alarms:
                        throw new NotImplementedException("Not implemented for config parameter id: " + ConfigParamData);
                }
            }
            else
            {
                UDFGetConfigResponseNAK nakPayload = new UDFGetConfigResponseNAK();
                nakPayload.ConfigStatus = packet.ConfigStatus;
                udfDownload.ConfigPayloads.Add(nakPayload);
                return;
            }
            
        }

        /// <summary>
        /// Reads only the parameter byte and records its enum name under "Config Param" in a
        /// "Parsed Data" event; no further payload bytes are read.
        /// </summary>
        internal static void ParseGetConfigRequestPacket(UDFv3GetConfigRequestPacket packet)
        {
            DataEnumerator getConfigRequestPayload = new DataEnumerator(packet.RawUDFData, UDFv3GetConfigRequestPacket.PayloadStart, (int)packet.PayloadLength);
            VentFC6ConfigurationParameters ventConfigParam;
            ParsingSupport.ConvertIntToEnum<VentFC6ConfigurationParameters>(getConfigRequestPayload.TryGetNext(), "Invalid config parameter number", UDFParserErrorType.GetConfigUnknownConfigParameter, out ventConfigParam);
            var rawGetConfigRequestEvent = new RawEvent("Parsed Data");
            rawGetConfigRequestEvent.Data.Add("Config Param",ventConfigParam.ToString());
            packet.RawEvents.Add(rawGetConfigRequestEvent);
        }
    }
}
