using System;
using System.Collections.Generic;
using Encore.Logger;
using CalveLin.TherapyDataContainers.DataParsing.Common;
using CalveLin.TherapyDataContainers.DataParsing.UDF;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyDataContainers.PerformanceCheck;
using CalveLin.TherapyParsing.PerformanceCheck;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv3.Parsers.AutoSV
{
    /// <summary>
    /// Parser for DreamStationAutoSV Configs information
    /// </summary>
    internal class DreamStationAutoSVConfigsParser
    {
        /// <summary>
        /// *The set configuration request packet needs to be new so that we can return
        /// the payload and correctly save it
        /// </summary>
        /// <param name="packet"></param>
        internal static void ParseSetConfigRequestPacket(UDFv3SetConfigRequestPacket packet)
        {
            // The payload is bounded by the packet's own start offset and length, so reads never
            // run into bytes outside this packet.
            DataEnumerator payloadEnumerator = new DataEnumerator(packet.RawUDFData,
                UDFv3SetConfigRequestPacket.PayloadStart,
                packet.PayloadLength);

            packet.ConfigurationParameter = payloadEnumerator.TryGetNext();

            // Starts at -1 so an undefined parameter byte falls through to the default branch and
            // is logged instead of being cast to some arbitrary member.
            AutoSVFC3ConfigurationParameters configID =
            (AutoSVFC3ConfigurationParameters)(-1);
            // IsDefined is checked first because a plain cast would accept any byte value without
            // complaint.
            if (Enum.IsDefined(typeof(AutoSVFC3ConfigurationParameters),
                packet.ConfigurationParameter))
            {
                configID = (AutoSVFC3ConfigurationParameters)
                Enum.ToObject(typeof(AutoSVFC3ConfigurationParameters),
                    packet.ConfigurationParameter);
            }

            // Stays false for every branch that does no parsing, so only the prescription and
            // alarm parsers can raise the upgrade message.
            bool unparsedUDFData = false;

            RawEvent ev;
            switch (configID)
            {
                case AutoSVFC3ConfigurationParameters.Prescriptions:
                    // The prescription parser is given null for its first and third arguments
                    // here, because a set config request carries only the payload.
                    ev = (new DreamStationAutoSVPrescriptionParser().
                        ParsePrescriptionPacket(null, payloadEnumerator, null,
                            out unparsedUDFData));
                    // A null event means nothing usable was parsed, so no entry is added to the
                    // packet.
                    if (ev != null)
                    {
                        packet.RawEvents.Add(ev);
                    }

                    break;
                case AutoSVFC3ConfigurationParameters.Alarms:
                    // Malformed alarm data throws from the parser rather than returning null, so
                    // the exception reaches the caller of this method.
                    ev = DreamStationAutoSVAlarmsParser.ParseAlarmsPacket(payloadEnumerator,
                        out unparsedUDFData);
                    if (ev != null)
                    {
                        packet.RawEvents.Add(ev);
                    }

                    break;
                case AutoSVFC3ConfigurationParameters.DiagnosticDataClearReq:
                    // no data so no need to do anything
                    break;
                case AutoSVFC3ConfigurationParameters.PatientData:
                    // no data so no need to do anything
                    break;
                case AutoSVFC3ConfigurationParameters.ReadBackRequest:
                    // no data so no need to do anything
                    break;
                case AutoSVFC3ConfigurationParameters.TherapyMode:
                    // I don't believe -there is any therapy mode parameters
                    break;
                // Performance check data is read only from a get config response, so a set request
                // has nothing to record.
                case AutoSVFC3ConfigurationParameters.PerformanceCheck:
                    break;
                case AutoSVFC3ConfigurationParameters.Mask:
                    // epr data type only
                    break;
                case AutoSVFC3ConfigurationParameters.Humidity:
                    // heated tubing only
                    break;
                case AutoSVFC3ConfigurationParameters.Clock:
                    // no settings to log.
                    break;
                // Unknown parameter ids are logged and skipped rather than thrown, so a newer
                // device does not fail the whole download.
                default:
                    Log.LogInfo(string.Format("Unknown set configuration request packet," +
                                              "configuration parameter id {0}",
                        packet.ConfigurationParameter));
                    break;
            }

            // Set when either parser met setting ids or sizes it could not fully read, while still
            // keeping what it could.
            if (unparsedUDFData)
            {
                // inform user we've got a newer firmware set config that doesn't parse all 
                // of the messages.
                Log.LogInfo("Newer ASV FCV3 Set configuration data is being presented to " +
                            "the system, not all data parsed.  Please Upgrade.");
            }
        }

        /// <summary>
        /// *The get config response packet needs to be new so that we can return
        /// the payload and correctly save it
        /// </summary>
        /// <param name="packet"></param>
        /// <param name="udfDownload"></param>
        internal static void ParseGetConfigResponsePacket(UDFv3GetConfigResponsePacket packet,
            UDFDownload udfDownload)
        {
            // Only an Ack response carries a payload; any other status is stored as a NAK record
            // with no payload read.
            if (packet.ConfigStatus == ConfigStatusType.Ack)
            {
                DataEnumerator payloadEnumerator = new DataEnumerator(packet.RawUDFData,
                    UDFv3GetConfigResponsePacket.PayloadStart,
                    packet.PayloadLength);

                int configParamID = payloadEnumerator.TryGetNext();
                // verify that the config number we were sent is a valid config number
                AutoSVFC3ConfigurationParameters configID =
                    (AutoSVFC3ConfigurationParameters)(-1);
                // Unlike the set request path, an undefined parameter id here is reported as an
                // UnexpectedValue error rather than logged.
                ParsingSupport.ConvertIntToEnum(configParamID,
                    "Invalid config parameter number",
                    UDFParserErrorType.UnexpectedValue,
                    out configID);

                switch (configID)
                {
                    case AutoSVFC3ConfigurationParameters.PerformanceCheck:
                        List<PerformanceCheckCodeRaw> codes =
                            PerformanceCheckCodeParser.ParseDevicePerformanceCheckPacket(
                                payloadEnumerator);

                        UDFvNPerformanceCheckPayload perfPayload =
                            new UDFvNPerformanceCheckPayload
                            {
                                PerformanceCodes = codes
                            };
                        udfDownload.ConfigPayloads.Add(perfPayload);
                        break;
                    // These ids are valid but have no response parser, so receiving one stops
                    // parsing with NotImplementedException rather than dropping data silently.
                    case AutoSVFC3ConfigurationParameters.Prescriptions:
                    case AutoSVFC3ConfigurationParameters.Alarms:
                    case AutoSVFC3ConfigurationParameters.DiagnosticDataClearReq:
                    case AutoSVFC3ConfigurationParameters.PatientData:
                    case AutoSVFC3ConfigurationParameters.ReadBackRequest:
                    case AutoSVFC3ConfigurationParameters.TherapyMode:
                    case AutoSVFC3ConfigurationParameters.Mask:
                    case AutoSVFC3ConfigurationParameters.Humidity:
                    case AutoSVFC3ConfigurationParameters.Clock:
                        throw new NotImplementedException(
                            "Not implemented for config parameter id: " + configID);
                    // Reached only if the conversion above let through a value outside the listed
                    // members.
                    default:
                        throw new UdfException(
                            "Unexpected Config Param ID",
                            UDFParserErrorType.UnexpectedValue, configID);
                }
            }
            else
            {
                // NAK or GET_CONFIG_REQ_TIMEOUT needs to be sent, add the payload with the nak to the config payload list for display and saving
                UDFGetConfigResponseNAK get_config_payload = new UDFGetConfigResponseNAK();
                // The status is copied across so the saved record shows why no configuration came
                // back.
                get_config_payload.ConfigStatus = packet.ConfigStatus;
                udfDownload.ConfigPayloads.Add(get_config_payload);
            }
        }

        /// <summary>
        /// *The get config request packet needs to be new so that we can return
        /// the payload and correctly save it
        /// </summary>
        /// <param name="packet"></param>
        internal static void ParseGetConfigRequestPacket(UDFv3GetConfigRequestPacket packet)
        {
            DataEnumerator payloadEnumerator = new DataEnumerator(packet.RawUDFData,
                UDFv3GetConfigRequestPacket.PayloadStart,
                packet.PayloadLength);

            AutoSVFC3ConfigurationParameters autoSVFC3ConfigurationParameters;
            // The request holds only the parameter id; an undefined id raises an UnexpectedValue
            // error.
            ParsingSupport.ConvertIntToEnum(payloadEnumerator.TryGetNext(),
                "Invalid config parameter number", UDFParserErrorType.UnexpectedValue,
                out autoSVFC3ConfigurationParameters);

            RawEvent ev = new RawEvent("Parsed Data");
            ev.Data.Add("Config Param", autoSVFC3ConfigurationParameters.ToString());

            packet.RawEvents.Add(ev);
        }
    }
}
