using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using CalveLin.TherapyDataContainers;
using CalveLin.TherapyDataContainers.DataParsing.Common;
using CalveLin.TherapyDataContainers.DataParsing.UDF;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyDataContainers.PerformanceCheck;
using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyParsing.PerformanceCheck;
using CalveLin.TherapyParsing.UDF.Decoders.UDFv3.Parsers.Shared;
using CalveLin.TherapyParsing.UDF.Decoders.UDFvN;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv3.Parsers.XpapFCV6
{
    /// <summary>
    ///   Parsers needed to interpret the Xpap msgs.
    ///   The Xpap family will have a number of parsers under it
    ///      1. A compliance parser
    ///      2. A device status parser
    ///      3. An error log parser
    ///      4. A prescrition parser
    ///      5. Parsers for various messages
    /// </summary>
    public static class XpapFamilyFC6Parser
    {
        /// <summary>
        ///   Parse an complaince event packet and return it as a therapy session object.
        /// </summary>
        /// <param name="packet"> The event packet </param>
        /// <returns> The therapy session </returns>
        public static TherapySession ParseComplianceEventPacket(UDFv3EventPacket packet)
        {
            return XpapFCV6ComplianceParser.ParseComplianceEventPacket(packet);
        }

        /// <summary>
        ///   Parse an super complaince event packet and return it as a therapy session object.
        /// </summary>
        /// <param name="packet"> The event packet </param>
        /// <returns> The therapy session </returns>
        public static TherapySession ParseSuperComplianceEventPacket(UDFv3EventPacket packet)
        {
            return XpapFCV6ComplianceParser.ParseSuperComplianceEventPacket(packet);
        }

        /// <summary>
        ///   Parse an super complaince details event packet and return it as a therapy session object.
        /// </summary>
        /// <param name="packet"> The event packet </param>
        /// <param name="session"> The session to append the data to </param>
        public static void ParseSuperComplianceDetailsEventPacket(UDFv3EventPacket packet, TherapySession session)
        {
            XpapFCV6SuperComplianceDetailsParser.ParseSuperComplianceDetailsEventPacket(packet, session);
        }

        /// <summary>
        ///   Parses an raw error log event, and converts it into a human readable list of diagnostics
        /// </summary>
        /// <param name="eventPacket"> The diagnostic packet whose event log to parse </param>
        /// <returns> An list of diagnostics </returns>
        public static List<DeviceDiagnostic> ParseErrorLogPacket(UDFv3EventPacket eventPacket)
        {
            return ErrorLogParser.ParseErrorLogPacket(eventPacket);
        }

        /// <summary>
        ///   Parses a raw device log event, and converts it into a human readable list of diagnostics
        /// </summary>
        /// <param name="eventPacket"> The diagnostic packet whose event log to parse </param>
        /// <returns> An list of diagnostics </returns>
        public static List<DeviceDiagnostic> ParseDeviceLogPacket(UDFv3EventPacket eventPacket)
        {
            return DeviceLogParser.ParseDeviceLogPacket(eventPacket);
        }

        /// <summary>
        ///   Parses a set config request packet
        /// </summary>
        /// <param name="udfPacket"> The udf packet </param>
        public static void ParseSetConfigRequestPacket(UDFPacket udfPacket)
        {
            // The as-cast yields null for any other packet type, and the next line would then
            // throw a NullReferenceException rather than a parse error.
            UDFv3SetConfigRequestPacket packet = udfPacket as UDFv3SetConfigRequestPacket;
            DataEnumerator payloadEnumerator = new DataEnumerator(packet.RawUDFData, UDFv3SetConfigRequestPacket.PayloadStart, packet.PayloadLength);
            packet.ConfigurationParameter = payloadEnumerator.TryGetNext();
            // Starts as -1 so that an unknown parameter number falls through the switch and the
            // packet is left with only its raw ConfigurationParameter recorded.
            XpapFC6ConfigurationParameters configParam = (XpapFC6ConfigurationParameters) (-1);
            // Unlike the get-config paths, an undefined parameter number is tolerated here instead
            // of being reported as a translation failure.
            if (Enum.IsDefined(typeof (XpapFC6ConfigurationParameters), packet.ConfigurationParameter))
            {
                configParam = (XpapFC6ConfigurationParameters) Enum.ToObject(typeof (XpapFC6ConfigurationParameters), packet.ConfigurationParameter);
            }

            //Decode based on the configurationParameterID
            switch (configParam)
            {
                case XpapFC6ConfigurationParameters.Prescription:
                    // The out flag from the prescription parser is required by its signature but
                    // not used here.
                    bool temp;
                    // The enumerator has already consumed the parameter byte, so the sub-parser
                    // starts at the first byte of the parameter's value.
                    XpapFCV6PrescriptionParser.ParseSetConfigRequestPacket(packet, payloadEnumerator, out temp);
                    break;

                case XpapFC6ConfigurationParameters.CannedMessageSettings:
                    XpapFCV6CannedMessagesParser.ParseCannedMessagePacket(packet, payloadEnumerator);
                    break;
            }
        }

        /// <summary>
        ///   Parses a get config request packet
        /// </summary>
        /// <param name="packet"> The request packet </param>
        public static void ParseGetConfigRequestPacket(UDFv3GetConfigRequestPacket packet)
        {
            DataEnumerator payloadEnumerator = new DataEnumerator(packet.RawUDFData, UDFv3GetConfigRequestPacket.PayloadStart, packet.PayloadLength);
            XpapFC6ConfigurationParameters configParam = (XpapFC6ConfigurationParameters) (-1);
            // The parameter number is validated before the raw event is built, so the event never
            // records the -1 placeholder for a valid packet.
            ParsingSupport.ConvertIntToEnum(payloadEnumerator.TryGetNext(), "Invalid config parameter number", UDFParserErrorType.UDF_TRANSLATION_FAILED, out configParam);

            //Create raw event with the parsed config param
            RawEvent eventData = new RawEvent("Parsed Data");
            // Stored as the enum name, for example "Prescription", not as the raw number.
            eventData.Data.Add("Config Param", configParam.ToString());

            //Add parsed data to the packet event list
            packet.RawEvents.Add(eventData);
        }

        /// <summary>
        ///   Parses a get config response packet based on the context
        /// </summary>
        /// <param name="packet"> The response packet </param>
        /// <param name="udfDownload"> The udf download container </param>
        public static void ParseGetConfigResponsePacket(UDFv3GetConfigResponsePacket packet, UDFDownload udfDownload)
        {
            // Only a successful response carries a payload; any other status is recorded as a NAK
            // holding just the status.
            if (packet.ConfigStatus == ConfigStatusType.Success)
            {
                DataEnumerator payloadEnumerator = new DataEnumerator(packet.RawUDFData, UDFv3GetConfigResponsePacket.PayloadStart, packet.PayloadLength);
                // The first payload byte is the parameter ID; the decoders below read from the
                // byte after it.
                int configParameterID = payloadEnumerator.TryGetNext();
                XpapFC6ConfigurationParameters configParam = (XpapFC6ConfigurationParameters) (-1);
                ParsingSupport.ConvertIntToEnum(configParameterID, "Invalid config parameter number", UDFParserErrorType.UDF_TRANSLATION_FAILED, out configParam);

                //Decode based on the configurationParameterID
                switch (configParam)
                {
                    case XpapFC6ConfigurationParameters.DeviceStatus:
                        UDFvNDeviceStatusGetConfigResponse deviceStatus;
                        RawEvent eventData;
                        bool validData;
                        // The status and its raw event are added even when validData comes back
                        // false, so callers cannot tell a partial decode from these lists alone.
                        XpapFCV6DeviceStatusParser.ParseDeviceStatus(payloadEnumerator, out eventData, out deviceStatus, out validData);
                        udfDownload.ConfigPayloads.Add(deviceStatus);
                        packet.RawEvents.Add(eventData);
                        break;

                    case XpapFC6ConfigurationParameters.PerformanceCheck:
                        // The list of codes is wrapped in a payload object so it can sit in
                        // ConfigPayloads beside device status and NAK entries.
                        List<PerformanceCheckCodeRaw> perfCode = PerformanceCheckCodeParser.ParseDevicePerformanceCheckPacket(payloadEnumerator);
                        UDFvNPerformanceCheckPayload perfCheckPayload = new UDFvNPerformanceCheckPayload {PerformanceCodes = perfCode};
                        udfDownload.ConfigPayloads.Add(perfCheckPayload);
                        break;

                    case XpapFC6ConfigurationParameters.BoundsMax:
                    case XpapFC6ConfigurationParameters.BoundsMin:
                    case XpapFC6ConfigurationParameters.CannedMessageSettings:
                    case XpapFC6ConfigurationParameters.CachedCommandCount:
                    case XpapFC6ConfigurationParameters.CachedCommand:
                    case XpapFC6ConfigurationParameters.ComponentSerialNumbers:
                    case XpapFC6ConfigurationParameters.ComponentVersions:
                    case XpapFC6ConfigurationParameters.Prescription:
                        // These parameters are known IDs, so they throw NotImplementedException
                        // instead of the UdfException given to unknown ones, which lets callers
                        // tell the two cases apart.
                        throw new NotImplementedException("Not implemented for config parameter id: " + configParam);

                    default:
                        // Reached only by an ID that converted to the enum but has no case above.
                        throw new UdfException("Unexpected Config Param ID", UDFParserErrorType.UDF_TRANSLATION_FAILED, configParam);
                }
            }
            else
            {
                // A failed response still adds an entry to ConfigPayloads, so each response packet
                // contributes exactly one payload unless it throws.
                UDFGetConfigResponseNAK nak = new UDFGetConfigResponseNAK();
                nak.ConfigStatus = packet.ConfigStatus;
                udfDownload.ConfigPayloads.Add(nak);
            }
        }
    }
}
