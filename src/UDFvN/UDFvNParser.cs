/*
 * Builds a UDFDownload of therapy sessions, device diagnostics and config payloads from decoded
 * UDF packets. The caller decodes bytes with DecodeLogPackets, gets an empty download from
 * Initialize, passes each packet to AddToDownload, and then calls FinalizeDownload once.
 * AddToDownload first sets or checks the download's DataSource against the packet's family and
 * FCV. It then routes the packet by packet type, log ID, family and FCV to a version-specific
 * parser and files it as valid or invalid. Compliance packets create the sessions that details and
 * periodic packets later look up by ID. The lazily built vent parsers keep per-session summary
 * builders that FinalizeDownload reads back.
 */
namespace CalveLin.TherapyParsing.UDF.Decoders.UDFvN
{
    using System;
    using System.Collections.Generic;
    using Encore.Exception;
    using Encore.Logger;
    using Encore.Utilities;
    using CalveLin.TherapyDataContainers;
    using CalveLin.TherapyDataContainers.Base;
    using CalveLin.TherapyDataContainers.DataParsing.UDF;
    using CalveLin.TherapyDataContainers.DataParsing.UDF.Interfaces;
    using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2;
    using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3;
    using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
    using CalveLin.TherapyDataContainers.Exception;
    using CalveLin.TherapyDataContainers.PTD;
    using CalveLin.TherapyDataContainers.PTD.Statistics;
    using CalveLin.TherapyParsing.UDF.Decoders.UDFv2;
    using CalveLin.TherapyParsing.UDF.Decoders.UDFv2.AutoSV;
    using CalveLin.TherapyParsing.UDF.Decoders.UDFv3;
    using CalveLin.TherapyParsing.UDF.Decoders.UDFv3.Parsers;
    using CalveLin.TherapyParsing.UDF.Decoders.UDFv3.Parsers.AutoSV;
    using CalveLin.TherapyParsing.UDF.Decoders.UDFv3.Parsers.SensorFamily;
    using CalveLin.TherapyParsing.UDF.Decoders.UDFv3.Parsers.Shared;
    using CalveLin.TherapyParsing.UDF.Decoders.UDFv3.Parsers.Vent;
    using CalveLin.TherapyParsing.UDF.Decoders.UDFv3.Parsers.XpapFCV6;

    /// <summary>
    ///   UDF parser for the UDFvN formatted log data.
    /// </summary>
    public sealed class UDFvNParser : UDFVersionedFamilyFactory, IUDFDownloadFinishingFactory
    {
        /// <summary>
        ///   Specific Vent parser used by UDFV0 Files.
        /// </summary>
        private VentFamilyYodaParser ventYodaParserAuxiliary;

        /// <summary>
        ///   Specific Vent parser used by UDFV1 Files.
        /// </summary>
        private VentFamilyMerlinParser ventMerlinParserAuxiliary;

        /// <summary>
        ///   Specific Vent parser used by for V5 Vent Files.
        /// </summary>
        private VentFamilyOmnilabParser ventOmnilabParserAuxiliary;

        /// <summary>
        /// Specific Vent Auto SV Super Compliance Details Parser used for V0: parses the Super Compliance Details packet.
        /// </summary>
        private BaseUDFV3SuperComplianceDetailsParser autosvSCDParserAuxiliary;

        /// <summary>
        /// Specific Vent Super Compliance Details Parser used for V0: parses the Super Compliance Details packet.
        /// </summary>
        private BaseUDFV3SuperComplianceDetailsParser ventSCDParserAuxiliary;

        /// <summary>
        /// Specific Vent Auto SV Super Compliance Parser used for V0: parses the Super Compliance packet
        /// </summary>
        private BaseUDFV3SuperComplianceParser autosvSCParserAuxiliary;

        /// <summary>
        /// Specific Vent Super Compliance Parser used for V0: parses the Super Compliance packet
        /// </summary>
        private BaseUDFV3SuperComplianceParser ventSCParserAuxiliary;

        /// <summary>
        ///   Initializes a new instance of the <see cref="UDFvNParser"/> class.
        /// </summary>
        public UDFvNParser()
        {
        }

        /// <summary>
        ///   Gets the specific Vent Parser used for V2 Yoda formatted content.
        /// </summary>
        /// <value>Vent Parser.</value>
        private VentFamilyYodaParser VentYodaParser
        {
            // Creates the Yoda vent parser on first use and returns that same instance for as long
            // as the field holds it. The instance holds per-session SummaryBuilders, filled while
            // packets are added, and FinalizeDownload reads them through this property. Packets
            // and finalization must therefore go through the same UDFvNParser object, or the
            // lookup there finds no builder and throws.
            get
            {
                // we use lazy initialization here, because we don't anticipate that we'll parse many V0 Yoda sessions, 
                // and there's a big memory penalty. This way, we free up memory at the end of each V0 Yoda Parse.
                if (this.ventYodaParserAuxiliary == null)
                {
                    // Reached by ventilator FCV 0 and 3 packets: error logs, super compliance
                    // events, periodic super compliance details and set config requests.
                    // FinalizeDownload also reaches it for the two XS data sources.
                    this.ventYodaParserAuxiliary = new VentFamilyYodaParser();
                }

                return this.ventYodaParserAuxiliary;
            }
        }

        /// <summary>
        ///   Gets the specific Vent Parser used for V1/V2 Merlin formatted content.
        /// </summary>
        /// <value>Vent Parser.</value>
        private VentFamilyMerlinParser VentMerlinParser
        {
            // Uses the same lazy pattern as the Yoda property. This instance serves ventilator FCV
            // 1, 2 and 4 and holds the SummaryBuilders that FinalizeDownload reads for the two XT
            // data sources.
            get
            {
                // we use lazy initialization here, because we don't anticipate that we'll parse many V0 Merlin sessions, 
                // and there's a big memory penalty. This way, we free up memory at the end of each V0 Merlin Parse.
                if (this.ventMerlinParserAuxiliary == null)
                {
                    // Built only when a ventilator FCV 1, 2 or 4 packet, or an XT finalization,
                    // first needs it; until then the field stays null.
                    this.ventMerlinParserAuxiliary = new VentFamilyMerlinParser();
                }

                return this.ventMerlinParserAuxiliary;
            }
        }

        /// <summary>
        ///   Gets the specific Vent Parser used for V5/V6 Omnilab formatted content.
        /// </summary>
        /// <value>Vent Parser.</value>
        private VentFamilyOmnilabParser VentOmnilabParser
        {
            // Lazy accessor for the parser of ventilator FCV 5 packets, whose SummaryBuilders
            // FinalizeDownload reads when the data source is PR0100FamilyPacketFirmware.
            get
            {
                // we use lazy initialization here, because we don't anticipate that we'll parse many V5 Omnilab sessions, 
                // and there's a big memory penalty. This way, we free up memory at the end of each V5 Omnilab Parse.
                if (this.ventOmnilabParserAuxiliary == null)
                {
                    // This class constructs the Omnilab parser only here, so the field is null
                    // until the first ventilator FCV 5 packet or PR0100 finalization asks for it.
                    this.ventOmnilabParserAuxiliary = new VentFamilyOmnilabParser();
                }

                return this.ventOmnilabParserAuxiliary;
            }
        }

        /// <summary>
        ///   Gets the specific Vent Parser used for V3 Vent formatted content.
        /// </summary>
        /// <value>Vent Parser.</value>
        private BaseUDFV3SuperComplianceDetailsParser AutoSVSuperComplianceDetailsParser
        {
            // Lazy accessor, typed by its base class, for the AutoSV FCV 3 details parser.
            // AddSuperComplianceDetailsLog passes this object's
            // ParseSuperComplianceDetailsEventPacket as a delegate, so that call is bound to this
            // one instance.
            get
            {
                // we use lazy initialization here, because we don't anticipate that we'll parse many V0 sessions, 
                // and there's a big memory penalty. This way, we free up memory at the end of each V0 Vent Parse.
                if (this.autosvSCDParserAuxiliary == null)
                {
                    // The concrete class chosen here sets the AutoSV layout. The property exposes
                    // only BaseUDFV3SuperComplianceDetailsParser, so callers make the same call as
                    // for the vent details parser.
                    this.autosvSCDParserAuxiliary = new DreamStationAutoSVSuperComplianceDetailsParser();
                }

                return this.autosvSCDParserAuxiliary;
            }
        }

        /// <summary>
        ///   Gets the specific Vent Parser used for V3 Vent formatted content.
        /// </summary>
        /// <value>Vent Parser.</value>
        private BaseUDFV3SuperComplianceDetailsParser VentSuperComplianceDetailsParser
        {
            // Lazy accessor for the details parser used by ventilator FCV 6 event packets. It has
            // the same declared type as the AutoSV details parser but builds a different concrete
            // class.
            get
            {
                // we use lazy initialization here, because we don't anticipate that we'll parse many V0 sessions, 
                // and there's a big memory penalty. This way, we free up memory at the end of each V0 Vent Parse.
                if (this.ventSCDParserAuxiliary == null)
                {
                    // Created on the first ventilator FCV 6 details event; no other path in this
                    // class instantiates it.
                    this.ventSCDParserAuxiliary = new DreamStationVentSuperComplianceDetailsParser();
                }

                return this.ventSCDParserAuxiliary;
            }
        }

        /// <summary>
        ///   Gets the specific Vent Parser used for V3 Vent formatted content.
        /// </summary>
        /// <value>AutoSV Super Compliance Parser.</value>
        private BaseUDFV3SuperComplianceParser AutoSVSuperComplianceParser
        {
            // Lazy accessor for the AutoSV FCV 3 super compliance parser. It turns the event
            // packet into the TherapySession that later details and periodic packets for that
            // session ID attach to.
            get
            {
                // we use lazy initialization here, because we don't anticipate that we'll parse many V0 sessions, 
                // and there's a big memory penalty. This way, we free up memory at the end of each V0 Vent Parse.
                if (this.autosvSCParserAuxiliary == null)
                {
                    // The concrete AutoSV class is fixed here; AddSuperComplianceLog sees only
                    // BaseUDFV3SuperComplianceParser.
                    this.autosvSCParserAuxiliary = new DreamStationAutoSVSuperComplianceParser();
                }

                return this.autosvSCParserAuxiliary;
            }
        }

        /// <summary>
        ///   Gets the specific Parser used for V6 Vent Super Compliance.
        /// </summary>
        /// <value>Vent Super Compliance Parser.</value>
        private BaseUDFV3SuperComplianceParser VentSuperComplianceParser
        {
            // Lazy accessor for the ventilator FCV 6 super compliance parser;
            // AddSuperComplianceLog is its only caller in this class.
            get
            {
                // we use lazy initialization here, because we don't anticipate that we'll parse many V0 sessions, 
                // and there's a big memory penalty. This way, we free up memory at the end of each V0 Vent Parse.
                if (this.ventSCParserAuxiliary == null)
                {
                    this.ventSCParserAuxiliary = new DreamStationVentSuperComplianceParser();
                }

                return this.ventSCParserAuxiliary;
            }
        }

        /// <summary>
        /// Applies protocol specific decoding to a byte[] data log to produce a list of UDFPackets
        /// </summary>
        /// <param name="logData">Raw, still encoded, UDF Log</param>
        public override List<UDFPacket> DecodeLogPackets(byte[] logData)
        {
            // Decoding keeps no state: the static UDFvNPacketDecoder does all the work, so this
            // can run before Initialize and touches none of the lazily built parsers.
            return UDFvNPacketDecoder.DecodeLogPackets(logData);
        }

        /// <summary>
        /// Create the initial version-specific object(s) for holding the decoded data.
        /// </summary>
        /// <param name="logData"> log data. </param>
        /// <param name="udfDownload">Instance construct </param>
        public override void Initialize(byte[] logData, out UDFDownload udfDownload)
        {
            // logData is not read. Each call creates a new UDFvNDownload object that the caller
            // then feeds to AddToDownload and FinalizeDownload.
            udfDownload = new UDFvNDownload();
        }

        /// <summary>
        /// Decodes a set config response into a packet
        /// </summary>
        /// <param name="configResponse">The raw response data</param>
        public override UDFPacket DecodeSetConfigResponse(List<byte> configResponse)
        {
            // Set config responses are decoded by the same static decoder, straight from the
            // response bytes and outside the log stream.
            return UDFvNPacketDecoder.DecodeSetConfigResponsePacket(configResponse);
        }

        /// <summary>
        /// Filters out non essential data from a UDF Log
        /// </summary>
        /// <param name="udfDownload">The UDF Log to be filtered</param>
        /// <returns>The filtered UDF Log</returns>
        public override List<byte> FilterUDFDownToEssentialTherapyData(UDFDownload udfDownload)
        {
            // The result starts empty, so a null download, or one whose two packet lists are both
            // null, yields an empty list rather than null.
            List<byte> rawData = new List<byte>();
            if (udfDownload != null)
            {
                if (udfDownload.ValidPackets != null)
                {
                    // Valid packets are copied first and invalid ones after them, so the output
                    // does not follow the original packet order. For example, valid A and C with
                    // invalid B give the bytes of A, then C, then B.
                    foreach (UDFPacket packet in udfDownload.ValidPackets)
                    {
                        // A packet is kept only when it has raw bytes, is not flagged as waveform
                        // data, is not an error or device log, and is not from the Encore family.
                        // ContainsWaveformData is set inside AddPeriodicPacket, so the waveform
                        // exclusion only works for packets that have already been through
                        // AddToDownload.
                        if (packet.RawUDFData != null
                            && !packet.ContainsWaveformData
                            && !UDFvNParser.IsErrorLogOrDeviceLogPacket(packet)
                            && packet.Family != FamilyTypes.EncoreFamily)
                        {
                            rawData.AddRange(packet.RawUDFData);
                        }
                    }
                }

                if (udfDownload.InvalidPackets != null)
                {
                    // Invalid packets follow the same rules. Packets rejected as duplicate
                    // sessions or mixed families still contribute their bytes when they pass the
                    // four checks.
                    foreach (UDFPacket packet in udfDownload.InvalidPackets)
                    {
                        if (packet.RawUDFData != null
                             && !packet.ContainsWaveformData
                             && !UDFvNParser.IsErrorLogOrDeviceLogPacket(packet)
                             && packet.Family != FamilyTypes.EncoreFamily)
                        {
                            rawData.AddRange(packet.RawUDFData);
                        }
                    }
                }
            }

            return rawData;
        }

        /// <summary>
        ///   Adds a packet to a download using the UDFvN protocol.
        /// </summary>
        /// <param name="udfDownload"> UDFDownload to be added to. </param>
        /// <param name="packet"> UDFPacket to be added. </param>
        public void AddToDownload(UDFDownload udfDownload, UDFPacket packet)
        {
            // Both arguments are checked before any state changes, so a null argument throws out
            // of this method instead of being filed as an invalid packet.
            if (udfDownload == null)
            {
                throw new ArgumentNullException("udfDownload", "Null argument to AddToDownload()");
            }

            if (packet == null)
            {
                throw new ArgumentNullException("udfPacket", "Null argument to AddToDownload()");
            }

            // A packet that already carries errors goes straight to the invalid list. It does not
            // touch DataSource or any parser, so it takes no part in the mixed-family checks.
            if (packet.Errors.Count() > 0)
            {
                udfDownload.AddInvalidPacket(packet);
                return;
            }

            // Everything from here on runs inside the try. Any failure, whether a routing
            // UdfException, a bad cast or a parser exception, ends with the packet in the invalid
            // list rather than an exception reaching the caller.
            try
            {
                // Set UDFDownload's SourceCategory and DataSource
                UDFvNParser.SetDataSourceAndDataSourceCategory(udfDownload, packet);

                // DataSource has already been set at this point, so a packet whose parsing throws
                // later still leaves its family's value on the download. A family clash, by
                // contrast, throws inside SetDataSourceAndDataSourceCategory before any parsing
                // happens.
                var family = packet.Family;
                byte fcv = packet.FamilyContentVersion;

                // There is no default branch. A packet type outside these six is parsed by nothing
                // but still reaches AddValidPacket below.
                switch (packet.PacketType)
                {
                    // Event packets carry the compliance, super compliance, details, error and
                    // device logs, and AddEventPacket chooses among them by log ID.
                    case PacketTypes.UdfPacketTypeEvent:
                        // event
                        this.AddEventPacket(udfDownload, packet, family, fcv);
                        break;
                    // Periodic packets hold waveform, sensor and vent details data, and every
                    // branch there requires a session that already exists.
                    case PacketTypes.UdfPacketTypePeriodic:
                        // periodic
                        this.AddPeriodicPacket(udfDownload, packet, family, fcv);
                        break;
                    // Config requests are parsed in place on the packet and add nothing to the
                    // download itself.
                    case PacketTypes.UdfPacketTypeSetConfigRequest:
                        // set config request
                        this.AddSetConfigRequestPacket(packet, family, fcv);
                        break;
                    // Responses are handled by protocol major version only; family and FCV are not
                    // consulted.
                    case PacketTypes.UdfPacketTypeSetConfigResponse:
                        // set config response
                        UDFvNParser.AddSetConfigResponsePacket(udfDownload, packet);
                        break;
                    case PacketTypes.UdfPacketTypeGetConfigRequest:
                        // get config request
                        UDFvNParser.AddGetConfigRequestPacket(packet, family, fcv);
                        break;
                    // This is the one config path whose parsers receive the download and can write
                    // into it.
                    case PacketTypes.UdfPacketTypeGetConfigResponse:
                        // get config response
                        UDFvNParser.AddGetConfigResponsePacket(udfDownload, packet, family, fcv);
                        break;
                }

                // Reached only when routing and parsing returned normally, so a valid packet is
                // one whose data has already been merged into the download.
                udfDownload.AddValidPacket(packet);
            }
            catch (UdfException e)
            {
                // add as invalid packet, and capture the udf exception in the parsing errors
                packet.AddError(e.Reason, e.ErrorMessage, e.OffendingValue);
                // The UdfException keeps its own reason, message and offending value. This is how
                // expected outcomes such as DuplicateSessionID appear on the rejected packet.
                udfDownload.AddInvalidPacket(packet);
            }
            catch (NotImplementedException)
            {
                // add as invalid packet, without capturing any additional exception information
                packet.AddError(UDFParserErrorType.Unknown, "Not Implemented", null);
                // Recorded as Unknown with a fixed message and not written to the log.
                udfDownload.AddInvalidPacket(packet);
            }
            catch (Exception e)
            {
                // add as invalid packet, without capturing any additional exception information
                packet.AddError(UDFParserErrorType.Unknown);
                // Any other exception is recorded as Unknown with no detail. Only this branch
                // logs, so UdfException and NotImplementedException failures are visible only in
                // the packet's own error list.
                udfDownload.AddInvalidPacket(packet);

                Log.LogError("Exception while parsing", e, this.GetType());
            }
        }

        /// <summary> Adds an event packet to the download. </summary>
        /// <param name="udfDownload">UDFDownload to be added to.</param>
        /// <param name="packet">UDFPacket to be added.</param>
        /// <param name="family">device family.</param>
        /// <param name="fcv">family content version.</param>
        private void AddEventPacket(UDFDownload udfDownload, UDFPacket packet, FamilyTypes family, byte fcv)
        {
            // The cast assumes every event packet is a UDFSessionPacket. If one is not, the
            // InvalidCastException is caught by the general catch in AddToDownload.
            UDFSessionPacket udfSessionPacket = (UDFSessionPacket)packet;
            // Log ID picks the handler, and each handler then checks family and FCV. A supported
            // log ID from an unsupported family therefore still fails with UnknownVersionedFamily.
            switch (udfSessionPacket.LogID)
            {
                // Compliance logs use a static handler because every branch in it calls static
                // XPAP parsers.
                case SessionPacketLogs.UdfLogTypeCompliance:
                    // compliance log
                    UDFvNParser.AddComplianceLog(udfDownload, family, fcv, udfSessionPacket);
                    break;
                // Super compliance creates the session that later details and periodic packets
                // look up by SessionID.
                case SessionPacketLogs.UdfLogTypeSuperCompliance:
                    // super compliance log
                    this.AddSuperComplianceLog(udfDownload, family, fcv, udfSessionPacket);
                    break;
                // Event-form details come from XPAP, AutoSV and ventilator FCV 6. Ventilator FCV 0
                // to 5 send details as periodic packets instead, which AddPeriodicPacket handles.
                case SessionPacketLogs.UdfLogTypeSuperComplianceDetails:
                    // super compliance details log
                    this.AddSuperComplianceDetailsLog(udfDownload, family, fcv, udfSessionPacket);
                    break;
                case SessionPacketLogs.UdfLogTypeErrors:
                    // error log
                    this.AddErrorLog(udfDownload, family, fcv, udfSessionPacket);
                    break;
                case SessionPacketLogs.UdfLogTypeDevice:
                    // device log
                    UDFvNParser.AddDeviceLog(udfDownload, family, fcv, udfSessionPacket);
                    break;
                default:
                    // The offending value reported is the log ID, although the message mentions
                    // family and FCV.
                    throw new UdfException("Unexpected combination of log ID and family/FCV", UDFParserErrorType.UnknownVersionedFamily, udfSessionPacket.LogID);
            }
        }

        /// <summary>Adds a device log to the download. </summary>
        /// <param name="udfDownload">UDFDownload to be added to.</param>
        /// <param name="family">device family.</param>
        /// <param name="fcv">family content version.</param>
        /// <param name="sessionPacket">event packet.</param>
        private static void AddDeviceLog(UDFDownload udfDownload, FamilyTypes family, byte fcv, UDFSessionPacket sessionPacket)
        {
            List<DeviceDiagnostic> deviceDiagnostics;
            // Device logs are accepted only from XPAP FCV 6, AutoSV FCV 3 and ventilator FCV 6,
            // and each of these is cast to UDFv3EventPacket.
            if (family == FamilyTypes.XPAPFamily && fcv == 6)
            {
                // xpap device log
                deviceDiagnostics = XpapFamilyFC6Parser.ParseDeviceLogPacket((UDFv3EventPacket)sessionPacket);
            }
            else if ((family == FamilyTypes.AutoSVFamily && fcv == 3) || (family == FamilyTypes.VentilatorFamily && fcv == 6))
            {
                // vent device log
                deviceDiagnostics = DeviceLogParser.ParseDeviceLogPacket((UDFv3EventPacket)sessionPacket);
            }
            else
            {
                // Every other combination throws before the download changes.
                throw new UdfException("Unexpected combination of log ID and family/FCV", UDFParserErrorType.UnknownVersionedFamily, sessionPacket.LogID);
            }

            // Diagnostics are appended, so device logs, error logs and compliance-time diagnostics
            // from many packets collect in one list in arrival order.
            udfDownload.DeviceDiagnostics.AddRange(deviceDiagnostics);
        }

        /// <summary>Adds an error log to a download. </summary>
        /// <param name="udfDownload">UDFDownload to be added to.</param>
        /// <param name="family">device family.</param>
        /// <param name="fcv">family content version.</param>
        /// <param name="sessionPacket">event packet.</param>
        private void AddErrorLog(UDFDownload udfDownload, FamilyTypes family, byte fcv, UDFSessionPacket sessionPacket)
        {
            // Starts null and is overwritten by whichever branch matches. The final else throws,
            // so the append below never runs for an unmatched combination.
            List<DeviceDiagnostic> deviceDiagnostics = null;
            // Error logs span both packet generations. XPAP FCV 2, 4 and 5, ventilator FCV 0 and
            // 3, Encore FCV 0 and AutoSV FCV 0 to 2 are read as UDFv2EventPacket. AutoSV FCV 3,
            // ventilator FCV 6 and XPAP FCV 6 are read as UDFv3EventPacket. Any other combination,
            // XPAP FCV 3 included, throws.
            if (family == FamilyTypes.XPAPFamily && fcv == 2)
            {
                // xpap error log v2
                deviceDiagnostics = XpapFamilyFC2Parser.ParseXpapErrorLogPacket((UDFv2EventPacket)sessionPacket);
            }
            else if (family == FamilyTypes.XPAPFamily && (fcv == 4 || fcv == 5))
            {
                // xpap error log v4 and v5
                deviceDiagnostics = XpapFamilyFC4AndFC5Parser.ParseXpapErrorLogPacket((UDFv2EventPacket)sessionPacket);
            }
            else if (family == FamilyTypes.VentilatorFamily && (fcv == 0 || fcv == 3))
            {
                // Vent error log
                deviceDiagnostics = this.VentYodaParser.ParseVentilatorErrorLogPacket((UDFv2EventPacket)sessionPacket);
            }
            else if (family == FamilyTypes.EncoreFamily && fcv == 0)
            {
                // Encore error log
                deviceDiagnostics = EncoreFamilyFC0Parser.ParseEncoreErrorLogPacket((UDFv2EventPacket)sessionPacket);
            }
            else if (family == FamilyTypes.AutoSVFamily && (fcv == 0 || fcv == 1 || fcv == 2))
            {
                // AutoSV log
                deviceDiagnostics = AutoSVFamilyParser.ParseDeviceErrorLogPacket((UDFv2EventPacket)sessionPacket);
            }
            else if ((family == FamilyTypes.AutoSVFamily && fcv == 3) || (family == FamilyTypes.VentilatorFamily && fcv == 6))
            {
                // vent / autosv error log
                deviceDiagnostics = ErrorLogParser.ParseErrorLogPacket((UDFv3EventPacket)sessionPacket);
            }
            else if (family == FamilyTypes.XPAPFamily && fcv == 6)
            {
                // xpap error log
                deviceDiagnostics = XpapFamilyFC6Parser.ParseErrorLogPacket((UDFv3EventPacket)sessionPacket);
            }
            else
            {
                throw new UdfException("Unexpected combination of log ID and family/FCV", UDFParserErrorType.UnknownVersionedFamily, sessionPacket.LogID);
            }

            // Error-log diagnostics join the same DeviceDiagnostics list that AddDeviceLog and the
            // compliance handlers fill.
            udfDownload.DeviceDiagnostics.AddRange(deviceDiagnostics);
        }

        /// <summary>Adds a Super Compliance Details log to a download. </summary>
        /// <param name="udfDownload">UDFDownload to be added to.</param>
        /// <param name="family">device family.</param>
        /// <param name="fcv">family content version.</param>
        /// <param name="sessionPacket">event packet.</param>
        private void AddSuperComplianceDetailsLog(UDFDownload udfDownload, FamilyTypes family, byte fcv, UDFSessionPacket sessionPacket)
        {
            // Details arrive as a separate event after the super compliance event. Each branch
            // gives ParseSuperComplianceDetails a parser delegate, and the cast chosen,
            // UDFv2EventPacket or UDFv3EventPacket, selects the overload. Accepted combinations
            // are XPAP FCV 2, 4 and 6, AutoSV FCV 0 to 3, and ventilator FCV 6. An XPAP FCV 5
            // details event reaches the inner default and throws.
            switch (family)
            {
                case FamilyTypes.XPAPFamily:
                    switch (fcv)
                    {
                        // The static parser method group is converted at the call to an Action
                        // taking UDFv2EventPacket and TherapySession.
                        case 2:
                            // xpap super compliance details log v2
                            UDFvNParser.ParseSuperComplianceDetails(
                                udfDownload,
                                (UDFv2EventPacket)sessionPacket,
                                XpapFamilyFC2Parser.ParseSuperComplianceDetailsEventPacket);
                            break;
                        case 4:
                            // xpap super compliance details log v4
                            UDFvNParser.ParseSuperComplianceDetails(
                                udfDownload,
                                (UDFv2EventPacket)sessionPacket,
                                XpapFamilyFC4AndFC5Parser.ParseSuperComplianceDetailsEventPacket);
                            break;
                        // FCV 6 details are UDFv3EventPacket, so this cast selects the second
                        // overload and a UDFv3-typed delegate.
                        case 6:
                            // xpap super compliance details log v6
                            UDFvNParser.ParseSuperComplianceDetails(
                                udfDownload,
                                (UDFv3EventPacket)sessionPacket,
                                XpapFCV6SuperComplianceDetailsParser.ParseSuperComplianceDetailsEventPacket);
                            break;
                        default:
                            throw new UdfException("Unexpected combination of log ID and family/FCV", UDFParserErrorType.UnknownVersionedFamily, sessionPacket.LogID);
                    }

                    break;
                case FamilyTypes.AutoSVFamily:
                    switch (fcv)
                    {
                        // AutoSV FCV 0, 1 and 2 share one static details parser.
                        case 0:
                        case 1:
                        case 2:
                            // AutoSV super compliance details log
                            UDFvNParser.ParseSuperComplianceDetails(
                                udfDownload,
                                (UDFv2EventPacket)sessionPacket,
                                AutoSVFamilyParser.ParseSuperComplianceDetailsEventPacket);

                            break;
                        // The delegate is bound to the lazily built AutoSV details parser, so
                        // reading the property here creates it if it does not exist yet.
                        case 3:
                            // Vent / AutoSV super compliance details log
                            UDFvNParser.ParseSuperComplianceDetails(
                                udfDownload,
                                (UDFv3EventPacket)sessionPacket,
                                this.AutoSVSuperComplianceDetailsParser.ParseSuperComplianceDetailsEventPacket);

                            break;
                        default:
                            throw new UdfException("Unexpected combination of log ID and family/FCV", UDFParserErrorType.UnknownVersionedFamily, sessionPacket.LogID);
                    }

                    break;
                case FamilyTypes.VentilatorFamily:
                    switch (fcv)
                    {
                        // Ventilator FCV 6 is the only vent version that sends details as an
                        // event; lower vent FCVs send them as periodic packets.
                        case 6:
                            // Vent / AutoSV super compliance details log
                            UDFvNParser.ParseSuperComplianceDetails(
                                udfDownload,
                                (UDFv3EventPacket)sessionPacket,
                                this.VentSuperComplianceDetailsParser.ParseSuperComplianceDetailsEventPacket);

                            break;
                        default:
                            throw new UdfException("Unexpected combination of log ID and family/FCV", UDFParserErrorType.UnknownVersionedFamily, sessionPacket.LogID);
                    }

                    break;
                default:
                    // Any other family, such as Sensor or Encore, throws here.
                    throw new UdfException("Unexpected combination of log ID and family/FCV", UDFParserErrorType.UnknownVersionedFamily, sessionPacket.LogID);
            }
        }

        /// <summary>Parses the super compliance details event packet and adds it to the corresponding session.
        /// </summary>
        /// <param name="udfDownload">UDFDownload to be added to.</param>
        /// <param name="sessionPacket">event packet.</param>
        /// <param name="parsingMethod">the parsing method for SuperComplianceDetails.</param>
        private static void ParseSuperComplianceDetails(
            UDFDownload udfDownload,
            UDFv2EventPacket sessionPacket,
            Action<UDFv2EventPacket, TherapySession> parsingMethod)
        {
            // The session must already exist. It is found by the packet's SessionID, which the
            // matching super compliance packet registered through AddSession.
            TherapySession session = udfDownload.FindSession(((UDFSessionPacket)sessionPacket).SessionID);

            // The lookup fails, and the packet is rejected, if the super compliance packet was
            // rejected, comes later in the stream, or produced an empty event log and so was never
            // stored.
            if (session != null)
            {
                // The parser writes straight into the session the download already holds; nothing
                // is returned.
                parsingMethod(sessionPacket, session);
            }
            else
            {
                // UnexpectedNullValue is the reason recorded on the packet, with no offending
                // value.
                throw new UdfException("A Super Compliance Details packet with no matching Super Compliance packet", UDFParserErrorType.UnexpectedNullValue, null);
            }
        }

        /// <summary>Parses the super compliance details event packet and adds it to the corresponding session.
        /// </summary>
        /// <param name="udfDownload">UDFDownload to be added to.</param>
        /// <param name="sessionPacket">event packet.</param>
        /// <param name="parsingMethod">the parsing method for SuperComplianceDetails.</param>
        private static void ParseSuperComplianceDetails(
            UDFDownload udfDownload,
            UDFv3EventPacket sessionPacket,
            Action<UDFv3EventPacket, TherapySession> parsingMethod)
        {
            // Same lookup as the UDFv2 overload; the two overloads differ only in the packet type
            // of the delegate.
            TherapySession session = udfDownload.FindSession(((UDFSessionPacket)sessionPacket).SessionID);

            if (session != null)
            {
                // The found session is the object held by the download, so the parsed details end
                // up in the download without a separate add.
                parsingMethod(sessionPacket, session);
            }
            else
            {
                throw new UdfException("A Super Compliance Details packet with no matching Super Compliance packet", UDFParserErrorType.UnexpectedNullValue, null);
            }
        }

        /// <summary> Adds a Super Compliance log to a download. </summary>
        /// <param name="udfDownload">UDFDownload to be added to.</param>
        /// <param name="family">device family.</param>
        /// <param name="fcv">family content version.</param>
        /// <param name="sessionPacket">event packet.</param>
        private void AddSuperComplianceLog(UDFDownload udfDownload, FamilyTypes family, byte fcv, UDFSessionPacket sessionPacket)
        {
            // first check if we already saw this session, if so, we should ignore this one,
            // and throw an exception that *IS* expected by the allocator.
            TherapySession existingSession = udfDownload.FindSession(sessionPacket.SessionID);

            // A session ID seen before makes this packet a duplicate, and nothing of it is parsed.
            // AddToDownload catches the UdfException and files the packet as invalid, with
            // DuplicateSessionID and the ID as the offending value.
            if (existingSession != null)
            {
                // this is expected, and allows us to ignore 
                throw new UdfException("Another session with this ID has been seen previously", UDFParserErrorType.DuplicateSessionID, sessionPacket.SessionID);
            }

            // Every branch below either assigns session or throws, which is what allows session to
            // be read after the switch.
            TherapySession session;
            // Only XPAP FCV 2 and 4 and AutoSV FCV 0 to 2 report diagnostics through an out
            // parameter; every other branch leaves this null.
            List<DeviceDiagnostic> deviceDiagnostics = null;

            switch (family)
            {
                case FamilyTypes.XPAPFamily:
                    switch (fcv)
                    {
                        // The true argument marks this as super compliance; AddComplianceLog calls
                        // the same XPAP FCV 2 method with false.
                        case 2:
                            // xpap
                            session = XpapFamilyFC2Parser.ParseComplianceEventPacket((UDFv2EventPacket)sessionPacket, true, out deviceDiagnostics);
                            break;
                        // The FCV is passed to the parser shared by FCV 4 and 5. For super
                        // compliance only FCV 4 is routed here, whereas AddComplianceLog accepts
                        // FCV 5 as well.
                        case 4:
                            // xpap
                            session = XpapFamilyFC4AndFC5Parser.ParseComplianceEventPacket((UDFv2EventPacket)sessionPacket, true, out deviceDiagnostics, fcv);
                            break;
                        // XPAP FCV 6 has its own super compliance method, which returns no
                        // diagnostics.
                        case 6:
                            // xpap
                            session = XpapFamilyFC6Parser.ParseSuperComplianceEventPacket((UDFv3EventPacket)sessionPacket);
                            break;
                        default:
                            throw new UdfException("Unexpected combination of log ID and family/FCV", UDFParserErrorType.UnknownVersionedFamily, sessionPacket.LogID);
                    }

                    break;
                case FamilyTypes.VentilatorFamily:
                    switch (fcv)
                    {
                        // Ventilator FCV 0 and 3 use the Yoda parser, FCV 1, 2 and 4 the Merlin
                        // parser, FCV 5 the Omnilab parser, and FCV 6 the vent super compliance
                        // parser. Each is created on first use through its property.
                        case 0:
                        case 3:
                            // Yoda
                            session = this.VentYodaParser.ParseSuperComplianceEventPacket((UDFv2EventPacket)sessionPacket);
                            break;
                        case 1:
                        case 2:
                        case 4:
                            // Merlin
                            session = this.VentMerlinParser.ParseSuperComplianceEventPacket((UDFv2EventPacket)sessionPacket);
                            break;
                        case 5:
                            // Omnilab
                            session = this.VentOmnilabParser.ParseSuperComplianceEventPacket((UDFv2EventPacket)sessionPacket);
                            break;
                        case 6:
                            // Vent
                            session = this.VentSuperComplianceParser.ParseSuperComplianceEventPacket((UDFv3EventPacket)sessionPacket);
                            break;
                        default:
                            throw new UdfException("Unexpected combination of log ID and family/FCV", UDFParserErrorType.UnknownVersionedFamily, sessionPacket.LogID);
                    }

                    break;
                case FamilyTypes.AutoSVFamily:
                    switch (fcv)
                    {
                        // AutoSV FCV 0 to 2 use the static family parser, which also returns
                        // device diagnostics.
                        case 0:
                        case 1:
                        case 2:
                            // AutoSV
                            session = AutoSVFamilyParser.ParseSuperComplianceEventPacket((UDFv2EventPacket)sessionPacket, out deviceDiagnostics);
                            break;
                        // AutoSV FCV 3 uses the lazily built parser and returns no diagnostics.
                        case 3:
                            // AutoSV
                            session = this.AutoSVSuperComplianceParser.ParseSuperComplianceEventPacket((UDFv3EventPacket)sessionPacket);
                            break;
                        default:
                            throw new UdfException("Unexpected combination of log ID and family/FCV", UDFParserErrorType.UnknownVersionedFamily, sessionPacket.LogID);
                    }

                    break;
                default:
                    // Families outside XPAP, ventilator and AutoSV, including Sensor and Encore,
                    // cannot start a session here.
                    throw new UdfException("Unexpected combination of log ID and family/FCV", UDFParserErrorType.UnknownVersionedFamily, sessionPacket.LogID);
            }

            // A session with an empty event log is dropped without error, and the packet is still
            // filed as valid. Because FindSession will not see that ID, later details or periodic
            // packets for it are rejected. A repeat of this packet is parsed again rather than
            // flagged as a duplicate.
            if (session.EventLog.Count > 0)
            {
                 // generate the proper exception if session is found already (FindSession will still return a valid session, don't want to mess with that logic)
                try
                {
                    // A TherapyDeviceDataException from AddSession becomes a UdfException with
                    // DuplicateTherapySession and the session start time, so AddToDownload files
                    // the packet as invalid.
                    udfDownload.AddSession(session);
                }
                catch (TherapyDeviceDataException)
                {
                    throw new UdfException("Another session with this timestamp has been seen previously", UDFParserErrorType.DuplicateTherapySession, session.SessionStartTime);
                }
            }

            // Diagnostics are added after the session. If AddSession throws they are lost along
            // with the packet, but they are still added when the session was dropped for having an
            // empty event log.
            if (deviceDiagnostics != null && deviceDiagnostics.Count > 0)
            {
                udfDownload.DeviceDiagnostics.AddRange(deviceDiagnostics);
            }
        }

        /// <summary> Adds a Compliance log to a download. </summary>
        /// <param name="udfDownload">UDFDownload to be added to.</param>
        /// <param name="family">device family.</param>
        /// <param name="fcv">family content version.</param>
        /// <param name="sessionPacket">event packet.</param>
        private static void AddComplianceLog(UDFDownload udfDownload, FamilyTypes family, byte fcv, UDFSessionPacket sessionPacket)
        {
            // first check if we already saw this session, if so, we should ignore this one,
            // and throw an exception that *IS* expected by the allocator.
            TherapySession existingSession = udfDownload.FindSession(sessionPacket.SessionID);

            // Same duplicate rule as super compliance: an already known session ID is rejected
            // before any parsing.
            if (existingSession != null)
            {
                // this is expected, and allows us to ignore 
                throw new UdfException("Another session with this ID has been seen previously", UDFParserErrorType.DuplicateSessionID, sessionPacket.SessionID);
            }

            // Each accepted branch assigns the session, and every other path throws, so session is
            // always set below.
            TherapySession session;
            // Only the XPAP FCV 2 and FCV 4/5 parsers fill this; FCV 6 leaves it null.
            List<DeviceDiagnostic> deviceDiagnostics = null;

            // Plain compliance logs are accepted only from XPAP FCV 2, 4, 5 and 6; every other
            // family or FCV throws UnknownVersionedFamily.
            if (family == FamilyTypes.XPAPFamily)
            {
                if (fcv == 2)
                {
                    // xpap
                    session = XpapFamilyFC2Parser.ParseComplianceEventPacket((UDFv2EventPacket)sessionPacket, false, out deviceDiagnostics);
                }
                else if (fcv == 4 || fcv == 5)
                {
                    // xpap
                    session = XpapFamilyFC4AndFC5Parser.ParseComplianceEventPacket((UDFv2EventPacket)sessionPacket, false, out deviceDiagnostics, fcv);
                }
                else if (fcv == 6)
                {
                    // xpap
                    session = XpapFamilyFC6Parser.ParseComplianceEventPacket((UDFv3EventPacket)sessionPacket);
                }
                else
                {
                    throw new UdfException("Unexpected combination of log ID and family/FCV", UDFParserErrorType.UnknownVersionedFamily, sessionPacket.LogID);
                }
            }
            else
            {
                throw new UdfException("Unexpected combination of log ID and family/FCV", UDFParserErrorType.UnknownVersionedFamily, sessionPacket.LogID);
            }

            // As with super compliance, an empty session is never stored, so nothing later can
            // attach to its ID.
            if (session.EventLog.Count > 0)
            {
                // generate the proper exception if session is found already (FindSession will still return a valid session, don't want to mess with that logic)
                try
                {
                    // A clash reported by AddSession is rethrown as DuplicateTherapySession with
                    // the session start time.
                    udfDownload.AddSession(session);
                }
                catch (TherapyDeviceDataException)
                {
                    throw new UdfException("Another session with this timestamp has been seen previously", UDFParserErrorType.DuplicateTherapySession, session.SessionStartTime);
                }
            }

            // Compliance diagnostics are appended only when present and only after the session was
            // added without error.
            if (deviceDiagnostics != null && deviceDiagnostics.Count > 0)
            {
                udfDownload.DeviceDiagnostics.AddRange(deviceDiagnostics);
            }
        }

        /// <summary> Adds a periodic packet to a download. </summary>
        /// <param name="udfDownload">UDFDownload to be added to.</param>
        /// <param name="family">device family.</param>
        /// <param name="fcv">family content version.</param>
        /// <param name="packet">periodic packet.</param>
        private void AddPeriodicPacket(UDFDownload udfDownload, UDFPacket packet, FamilyTypes family, byte fcv)
        {
            // Declared once for the three log cases, each of which looks the session up by
            // SessionID before parsing.
            TherapySession session;

            // As with events, a packet that is not a UDFSessionPacket fails this cast and lands in
            // AddToDownload's general catch.
            UDFSessionPacket udfSessionPacket = (UDFSessionPacket)packet;
            switch (udfSessionPacket.LogID)
            {
                // The waveform flag is set before the session lookup, so even a rejected waveform
                // packet is left out by FilterUDFDownToEssentialTherapyData.
                case SessionPacketLogs.UdfLogTypePeriodicWaveform:
                    packet.ContainsWaveformData = true;
                    session = udfDownload.FindSession(udfSessionPacket.SessionID);

                    if (session != null)
                    {
                        // Waveforms are accepted from XPAP FCV 2 and 4 and AutoSV FCV 0 to 2. XPAP
                        // FCV 6, AutoSV FCV 3 and ventilator FCV 6 share one UDFv3 parser. Any
                        // other combination, XPAP FCV 5 included, throws.
                        if (family == FamilyTypes.XPAPFamily && fcv == 2)
                        {
                            // xpap
                            XpapFamilyFC2Parser.ParsePeriodicPacket((UDFv2PeriodicPacket)udfSessionPacket, session, udfDownload);
                        }
                        else if (family == FamilyTypes.XPAPFamily && fcv == 4)
                        {
                            // xpap
                            XpapFamilyFC4AndFC5Parser.ParsePeriodicPacket((UDFv2PeriodicPacket)udfSessionPacket, session, udfDownload);
                        }
                        else if (family == FamilyTypes.AutoSVFamily && (fcv == 0 || fcv == 1 || fcv == 2))
                        {
                            // AutoSV
                            AutoSVFamilyParser.ParsePeriodicPacket((UDFv2PeriodicPacket)udfSessionPacket, session, udfDownload);
                        }
                        else if ((family == FamilyTypes.XPAPFamily && fcv == 6) 
                                 || (family == FamilyTypes.AutoSVFamily && fcv == 3) 
                                 || (family == FamilyTypes.VentilatorFamily && fcv == 6))
                        {
                            // Vent / AutoSV v3 
                            UDFv3ParsingSupport.ParsePeriodicPacket((UDFv3PeriodicPacket)udfSessionPacket, session, udfDownload);
                        }
                        else
                        {
                            throw new UdfException("Unexpected combination of log ID and family/FCV", UDFParserErrorType.UnknownVersionedFamily, udfSessionPacket.LogID);
                        }
                    }
                    else
                    {
                        // A periodic packet cannot create a session, so one that arrives before
                        // its super compliance packet is rejected with NonExistentSession.
                        throw new UdfException("Periodic packet refers to a non-existent session", UDFParserErrorType.NonExistentSession, udfSessionPacket.SessionID);
                    }

                    break;

                // Periodic-form details for ventilator FCV 0 to 5 are parsed by the lazily built
                // vent parsers. ContainsWaveformData stays false here, so these packets survive
                // the essential-data filter.
                case SessionPacketLogs.UdfLogTypeSuperComplianceDetails:
                    session = udfDownload.FindSession(udfSessionPacket.SessionID);

                    if (session != null)
                    {
                        // Ventilator FCV 0 and 3 go to Yoda, FCV 1, 2 and 4 to Merlin, and FCV 5
                        // to Omnilab, the same split used for super compliance.
                        if (family == FamilyTypes.VentilatorFamily && (fcv == 0 || fcv == 3))
                        {
                            // Yoda
                            this.VentYodaParser.ParseSuperComplianceDetailsPacket((UDFv2PeriodicPacket)udfSessionPacket, session);
                        }
                        else if (family == FamilyTypes.VentilatorFamily && (fcv == 1 || fcv == 2 || fcv == 4))
                        {
                            // Merlin
                            this.VentMerlinParser.ParseSuperComplianceDetailsPacket((UDFv2PeriodicPacket)udfSessionPacket, session);
                        }
                        else if (family == FamilyTypes.VentilatorFamily && fcv == 5)
                        {
                            // Omnilab
                            this.VentOmnilabParser.ParseSuperComplianceDetailsPacket((UDFv2PeriodicPacket)udfSessionPacket, session);
                        }
                        else
                        {
                            // Ventilator FCV 6 and all other families send details as events, so
                            // they throw here.
                            throw new UdfException("Unexpected combination of log ID and family/FCV", UDFParserErrorType.UnknownVersionedFamily, udfSessionPacket.LogID);
                        }
                    }
                    else
                    {
                        throw new UdfException("Periodic packet refers to a non-existent session", UDFParserErrorType.NonExistentSession, udfSessionPacket.SessionID);
                    }

                    break;

                // Like waveforms, sensor data is flagged before the lookup, which keeps it out of
                // the essential-data filter even when rejected.
                case SessionPacketLogs.UdfLogTypeSensor:
                    packet.ContainsWaveformData = true;
                    session = udfDownload.FindSession(udfSessionPacket.SessionID);

                    if (session != null)
                    {
                        // Family and FCV must match the packet's runtime class: FCV 0 needs
                        // UDFv2PeriodicPacket and FCV 1 needs UDFv3PeriodicPacket. The is checks
                        // turn a mismatch into UnknownVersionedFamily instead of a failed cast.
                        if (family == FamilyTypes.SensorFamily && fcv == 0 && udfSessionPacket is UDFv2PeriodicPacket)
                        {
                            // sensor
                            SensorFamilyFC0Parser.ParsePeriodicPacket((UDFv2PeriodicPacket)udfSessionPacket, session, udfDownload);
                        }
                        else if (family == FamilyTypes.SensorFamily && fcv == 1 && udfSessionPacket is UDFv3PeriodicPacket)
                        {
                            // sensor
                            SensorFamilyFC1Parser.ParsePeriodicPacket((UDFv3PeriodicPacket)udfSessionPacket, session, udfDownload);
                        }
                        else
                        {
                            throw new UdfException("Unexpected combination of log ID and family/FCV", UDFParserErrorType.UnknownVersionedFamily, udfSessionPacket.LogID);
                        }
                    }
                    else
                    {
                        // Sensor packets can only attach to a session created by another family's
                        // compliance or super compliance packet, because no branch in this class
                        // creates a session from sensor data.
                        throw new UdfException("Periodic packet refers to a non-existent session", UDFParserErrorType.NonExistentSession, udfSessionPacket.SessionID);
                    }

                    break;

                default:
                    // Any other periodic log ID throws, carrying the log ID as the offending
                    // value.
                    throw new UdfException("Unexpected combination of log ID and family/FCV", UDFParserErrorType.UnknownVersionedFamily, udfSessionPacket.LogID);
            }
        }

        /// <summary>Parses and adds a set config request packet to a download. </summary>
        /// <param name="packet">set config request packet.</param>
        /// <param name="family">device family.</param>
        /// <param name="fcv">family content version.</param>
        private void AddSetConfigRequestPacket(UDFPacket packet, FamilyTypes family, byte fcv)
        {
            // The parsers work on the request packet only, and nothing is stored in a download. An
            // unsupported FCV throws UnsupportedFamilyContentVersion with the FCV; an unsupported
            // family throws InvalidUDFFamily with the family.
            switch (family)
            {
                case FamilyTypes.XPAPFamily:
                    switch (fcv)
                    {
                        case 2:
                            // xpap
                            XpapFamilyFC2Parser.ParseSetConfigRequestPacket(packet);
                            break;
                        case 3:
                            // xpap
                            XpapFamilyFC3Parser.ParseSetConfigRequestPacket(packet);
                            break;
                        case 4:
                        // The FCV is passed on so the shared parser can tell FCV 4 content from
                        // FCV 5.
                        case 5:
                            // xpap
                            XpapFamilyFC4AndFC5Parser.ParseSetConfigRequestPacket(packet, fcv);
                            break;
                        case 6:
                            // xpap
                            XpapFamilyFC6Parser.ParseSetConfigRequestPacket(packet);
                            break;
                        default:
                            throw new UdfException("UDF family content version not supported", UDFParserErrorType.UnsupportedFamilyContentVersion, fcv);
                    }

                    break;
                case FamilyTypes.VentilatorFamily:
                    switch (fcv)
                    {
                        // The Yoda parser handles FCV 0 and 3 and receives the FCV. Ventilator FCV
                        // 5 has no set config branch and throws.
                        case 0:
                        case 3:
                            // Yoda
                            this.VentYodaParser.ParseSetConfigRequestPacket(packet, fcv);
                            break;
                        case 1:
                        case 2:
                        case 4:
                            // Merlin
                            this.VentMerlinParser.ParseSetConfigRequestPacket(packet);
                            break;
                        // FCV 6 requests are UDFv3SetConfigRequestPacket and go to a static vent
                        // configs parser, not a lazily built instance.
                        case 6:
                            // V3 Vent
                            DreamStationVentConfigsParser.ParseSetConfigRequestPacket((UDFv3SetConfigRequestPacket)packet);
                            break;
                        default:
                            throw new UdfException("UDF family content version not supported", UDFParserErrorType.UnsupportedFamilyContentVersion, fcv);
                    }

                    break;
                case FamilyTypes.AutoSVFamily:
                    switch (fcv)
                    {
                        // AutoSV FCV 0 to 2 use the static family parser on the packet as given;
                        // FCV 3 needs the UDFv3 request class.
                        case 0:
                        case 1:
                        case 2:
                            // Vent / AutoSV
                            AutoSVFamilyParser.ParseSetConfigRequestPacket(packet); 
                            break;
                        case 3:
                            // Vent / AutoSV
                            DreamStationAutoSVConfigsParser.ParseSetConfigRequestPacket((UDFv3SetConfigRequestPacket)packet);
                            break;
                        default:
                            throw new UdfException("UDF family content version not supported", UDFParserErrorType.UnsupportedFamilyContentVersion, fcv);
                    }

                    break;
                default:
                    // Sensor and Encore families reach here and throw.
                    throw new UdfException("UDF Family not supported", UDFParserErrorType.InvalidUDFFamily, family);
            }
        }

        /// <summary>Parses a set config response packet and adds it to a download. </summary>
        /// <param name="udfDownload"> UDFDownload to be added to. </param>
        /// <param name="packet"> UDFPacket to be added. </param>
        private static void AddSetConfigResponsePacket(UDFDownload udfDownload, UDFPacket packet)
        {
            // Only ConfigStatus is copied into the new UDFSetConfigResponse. The protocol major
            // version alone chooses the class to cast to, and any version other than 2 or 3 throws
            // UnknownProtocolVersion.
            UDFSetConfigResponse responsePacket =  new UDFSetConfigResponse();

            if (packet.MajorVersion == 2)
            {
                responsePacket.ConfigStatus = ((UDFv2SetConfigResponsePacket)packet).ConfigStatus;
            }
            else if (packet.MajorVersion == 3)
            {
                responsePacket.ConfigStatus = ((UDFv3SetConfigResponsePacket)packet).ConfigStatus;
            }
            else
            {
                throw new UdfException("Unknown UDF Version", UDFParserErrorType.UnknownProtocolVersion, packet.MajorVersion);
            }

            // Each response appends one entry to ConfigPayloads, in arrival order.
            udfDownload.ConfigPayloads.Add(responsePacket);
        }

        /// <summary>Parses a get config request packet and adds it to a download. </summary>
        /// <param name="packet"> UDFPacket to be added. </param>
        /// <param name="family">device family.</param>
        /// <param name="fcv">family content version.</param>
        private static void AddGetConfigRequestPacket(UDFPacket packet, FamilyTypes family, byte fcv)
        {
            // Get config requests are accepted from XPAP FCV 3 to 6, AutoSV FCV 3 and ventilator
            // FCV 6; XPAP FCV 2 and older AutoSV and vent FCVs throw. As with set config requests,
            // nothing is added to the download.
            if (family == FamilyTypes.XPAPFamily)
            {
                // XPAP FCV 3 to 5 requests are UDFv2GetConfigRequestPacket, while FCV 6 requests
                // are UDFv3GetConfigRequestPacket.
                if (fcv == 3)
                {
                    // xpap
                    XpapFamilyFC3Parser.ParseGetConfigRequestPacket((UDFv2GetConfigRequestPacket)packet);
                }
                else if (fcv == 4 || fcv == 5)
                {
                    // xpap
                    XpapFamilyFC4AndFC5Parser.ParseGetConfigRequestPacket((UDFv2GetConfigRequestPacket)packet);
                }
                else if (fcv == 6)
                {
                    // xpap
                    XpapFamilyFC6Parser.ParseGetConfigRequestPacket((UDFv3GetConfigRequestPacket)packet);
                }
                else
                {
                    throw new UdfException("UDF family content version not supported", UDFParserErrorType.UnsupportedFamilyContentVersion, fcv);
                }
            }
            else if (family == FamilyTypes.AutoSVFamily)
            {
                if (fcv == 3)
                {
                    // Vent / AutoSV
                    DreamStationAutoSVConfigsParser.ParseGetConfigRequestPacket((UDFv3GetConfigRequestPacket)packet);
                }
                else
                {
                    throw new UdfException("UDF family content version not supported", UDFParserErrorType.UnsupportedFamilyContentVersion, fcv);
                }
            }
            else if (family == FamilyTypes.VentilatorFamily)
            {
                if (fcv == 6)
                {
                    DreamStationVentConfigsParser.ParseGetConfigRequestPacket((UDFv3GetConfigRequestPacket)packet);
                }
                else
                {
                    throw new UdfException("UDF family content version not supported", UDFParserErrorType.UnsupportedFamilyContentVersion, fcv);
                }
            }
            else
            {
                throw new UdfException("UDF Family not supported", UDFParserErrorType.InvalidUDFFamily, family);
            }
        }

        /// <summary>Parses a get config response packet and adds it to a download. </summary>
        /// <param name="udfDownload"> UDFDownload to be added to. </param>
        /// <param name="packet"> UDFPacket to be added. </param>
        /// <param name="family">device family.</param>
        /// <param name="fcv">family content version.</param>
        private static void AddGetConfigResponsePacket(UDFDownload udfDownload, UDFPacket packet, FamilyTypes family, byte fcv)
        {
            // Each response parser receives udfDownload and can write into it. Accepted
            // combinations are XPAP FCV 2 to 6, AutoSV FCV 3 and ventilator FCV 6.
            if (family == FamilyTypes.XPAPFamily)
            {
                // The XPAP checks run in the order 4 or 5, then 3, 2 and 6; the order has no
                // effect because no two cases overlap.
                if (fcv == 4 || fcv == 5)
                {
                    // xpap
                    XpapFamilyFC4AndFC5Parser.ParseGetConfigResponsePacket((UDFv2GetConfigResponsePacket)packet, udfDownload, fcv);
                }
                else if (fcv == 3)
                {
                    // xpap
                    XpapFamilyFC3Parser.ParseGetConfigResponsePacket((UDFv2GetConfigResponsePacket)packet, udfDownload);
                }
                else if (fcv == 2)
                {
                    // xpap
                    XpapFamilyFC2Parser.ParseGetConfigResponsePacket((UDFv2GetConfigResponsePacket)packet, udfDownload);
                }
                else if (fcv == 6)
                {
                    // xpap
                    XpapFamilyFC6Parser.ParseGetConfigResponsePacket((UDFv3GetConfigResponsePacket)packet, udfDownload);
                }
                else
                {
                    throw new UdfException("UDF family content version not supported", UDFParserErrorType.UnsupportedFamilyContentVersion, fcv);
                }
            }
            else if (family == FamilyTypes.AutoSVFamily)
            {
                if (fcv == 3)
                {
                    // Vent / AutoSV
                    DreamStationAutoSVConfigsParser.ParseGetConfigResponsePacket((UDFv3GetConfigResponsePacket)packet, udfDownload);
                }
                else
                {
                    throw new UdfException("UDF family content version not supported", UDFParserErrorType.UnsupportedFamilyContentVersion, fcv);
                }
            }
            else if (family == FamilyTypes.VentilatorFamily)
            {
                if (fcv == 6)
                {
                    DreamStationVentConfigsParser.ParseGetConfigResponsePacket((UDFv3GetConfigResponsePacket)packet, udfDownload);
                }
                else
                {
                    throw new UdfException("UDF family content version not supported", UDFParserErrorType.UnsupportedFamilyContentVersion, fcv);
                }
            }
            else
            {
                throw new UdfException("UDF Family not supported", UDFParserErrorType.InvalidUDFFamily, family);
            }
        }

        /// <summary>
        /// Finalizes the download.
        /// </summary>
        /// <param name="udfDownload">The UDF download.</param>
        public void FinalizeDownload(UDFDownload udfDownload)
        {
            // Nothing happens when the download is null or has no sessions, so even a data source
            // that would be downgraded or summarised is left untouched.
            if (udfDownload == null || udfDownload.Sessions == null || udfDownload.Sessions.Count == 0)
            {
                return;
            }

            // The data source set during AddToDownload decides which vent parser's SummaryBuilders
            // are read and which initial mode is passed on.
            switch (udfDownload.DataSource)
            {
                case DeviceDataSource.UdfXTFamilyPacketGeneratedTherapyData:
                case DeviceDataSource.UdfXTFamilyPacketSummaryDataInformVentilator:
                    // XT Generated, set by ventilator FCV 1 or 2, gives an initial mode of 1. XT
                    // Summary, set by ventilator FCV 4, gives 4. The value is the same for every
                    // session in the download.
                    var bipapInitialMode = udfDownload.DataSource == DeviceDataSource.UdfXTFamilyPacketGeneratedTherapyData ? (byte)1 : (byte)4;
                    // Each session's event log is sorted before its summary is completed, and the
                    // same per-session sequence repeats in the XS and PR0100 branches.
                    foreach (var session in udfDownload.Sessions)
                    {
                        // sort session event log list in place (but keep the relative order of equal elements)
                        Utility.StableSort(session.EventLog);

                        VentFamilyMerlinSummaryBuilder summaryBuilder = null;
                        // TryGetValue leaves summaryBuilder null when the session ID has no entry,
                        // and the next check turns that into a UdfException. Nothing here catches
                        // it, and FinalizeDownload is outside AddToDownload's try, so it reaches
                        // the caller. Sessions earlier in the loop keep the statistics already
                        // added.
                        this.VentMerlinParser.SummaryBuilders.TryGetValue(session.SessionID, out summaryBuilder);

                        if (summaryBuilder == null)
                        {
                            throw new UdfException("Could not find summary builder for session " + session.SessionID.ToString(), UDFParserErrorType.UnexpectedNullPacket, null);
                        }

                        // The result of CompleteSummary is cast to SessionStatisticData before it
                        // is attached to the session.
                        session.AddStatistics((SessionStatisticData)summaryBuilder.CompleteSummary(bipapInitialMode));
                    }

                    break;

                case DeviceDataSource.UdfXSFamilyPacketGeneratedTherapyData:
                case DeviceDataSource.UdfXSFamilyPacketSummaryDataInformVentilator:
                    // XS Generated, set by ventilator FCV 0, gives an initial mode of 0. XS
                    // Summary, set by ventilator FCV 3, gives 3.
                    var apapInitialMode = udfDownload.DataSource == DeviceDataSource.UdfXSFamilyPacketGeneratedTherapyData ? (byte)0 : (byte)3;
                    foreach (var session in udfDownload.Sessions)
                    {
                        // sort session event log list in place (but keep the relative order of equal elements)
                        Utility.StableSort(session.EventLog);

                        VentFamilyYodaSummaryBuilder summaryBuilder = null;
                        // Read from the Yoda parser, the same instance that handled ventilator FCV
                        // 0 and 3 packets during AddToDownload.
                        this.VentYodaParser.SummaryBuilders.TryGetValue(session.SessionID, out summaryBuilder);

                        if (summaryBuilder == null)
                        {
                            throw new UdfException("Could not find summary builder for session " + session.SessionID.ToString(), UDFParserErrorType.UnexpectedNullPacket, null);
                        }

                        session.AddStatistics((SessionStatisticData)summaryBuilder.CompleteSummary(apapInitialMode));
                    }

                    break;

                // Ventilator FCV 5 data uses the Omnilab builders with the fixed initial mode
                // declared below.
                case DeviceDataSource.PR0100FamilyPacketFirmware:
                    // note: the vent paramters in the Omnilab did not change from the Merlin, so there's no need to create a new 
                    // trend data class.

                    const byte OMNILAB_BIPAP_INITIAL_MODE = 5;
                    foreach (var session in udfDownload.Sessions)
                    {
                        // sort session event log list in place (but keep the relative order of equal elements)
                        Utility.StableSort(session.EventLog);

                        VentFamilyOmnilabSummaryBuilder summaryBuilder = null;
                        // A session without an Omnilab builder stops finalization with the same
                        // UnexpectedNullPacket error as the other vent branches.
                        this.VentOmnilabParser.SummaryBuilders.TryGetValue(session.SessionID, out summaryBuilder);

                        if (summaryBuilder == null)
                        {
                            throw new UdfException("Could not find summary builder for session " + session.SessionID.ToString(), UDFParserErrorType.UnexpectedNullPacket, null);
                        }

                        session.AddStatistics((SessionStatisticData)summaryBuilder.CompleteSummary(OMNILAB_BIPAP_INITIAL_MODE));
                    }

                    break;

                // Set by XPAP FCV 5 packets. The first session whose device-specific data reports
                // HasLimitedFunctionality switches the whole download to the limited-functionality
                // source. The cast assumes every session carries that data type.
                case DeviceDataSource.BDV4FamilyPacketFirmware:
                    // Check to see if any of the BIPAP Autos in the download are Q60/Torch/Auto Enocre Connect
                    // If any of them are Downgrade the source to a legacy
                    foreach (var session in udfDownload.Sessions)
                    {
                        if (((Q60SeriesTorchAutoAndEncoreConnectTherapyData)session.DeviceSpecificTherapySessionData).HasLimitedFunctionality)
                        {
                            udfDownload.DataSource = DeviceDataSource.BDV4FamilyPacketLimitedFunctionalityFirmware;
                            // This break leaves only the foreach, so one limited session is
                            // enough; the break after the loop then ends the case.
                            break;
                        }
                    }

                    break;

                case DeviceDataSource.PRSystemOneFamilyPacketGeneratedTherapyData:
                case DeviceDataSource.XpapMerlinFamilyPacketUnknownData:
                case DeviceDataSource.XpapMerlinFamilyPacketGeneratedTherapyData:
                case DeviceDataSource.PRSystemOneFamilyPacketUnknownData:
                // Every other source, including the other XPAP sources, AutoSV, Encore and
                // ventilator FCV 6, gets no sorting and no summaries.
                default:

                    // No further action for these "special" device data sources
                    break;
            }
        }

        /// <summary>
        /// Determines whether the packet is an error log packet or a device log packet.
        /// </summary>
        /// <param name="packet">The packet.</param>
        /// <returns>true if it is an error log packet or a device log packet; false otherwise.</returns>
        private static bool IsErrorLogOrDeviceLogPacket(UDFPacket packet)
        {
            // Packets that are not a UDFSessionPacket have no log ID and return false, so the
            // essential-data filter keeps them.
            bool isErrorLogOrDeviceLogPacket = false;

            // The as operator yields null instead of throwing for non-session packets.
            UDFSessionPacket udfsp = packet as UDFSessionPacket;

            if (udfsp != null)
            {
                isErrorLogOrDeviceLogPacket = (udfsp.LogID == SessionPacketLogs.UdfLogTypeErrors || udfsp.LogID == SessionPacketLogs.UdfLogTypeDevice);
            }

            return isErrorLogOrDeviceLogPacket;
        }

        /// <summary>
        /// Sets the DataSource and DataSourceCategory values on the UDFDownload.
        /// </summary>
        /// <param name="udfDownload">The udf download.</param>
        /// <param name="packet">The packet.</param>
        private static void SetDataSourceAndDataSourceCategory(UDFDownload udfDownload, UDFPacket packet)
        {
            // Set UDFDownload's SourceCategory and DataSource
            FamilyTypes family = packet.Family;
            byte fcv = packet.FamilyContentVersion;

            // Packets without a log ID keep Unknown. In the XPAP rules this counts as a
            // non-therapy log, so such a packet cannot raise the download to a therapy-data
            // source.
            SessionPacketLogs logID = SessionPacketLogs.Unknown;
            if (packet is UDFSessionPacket)
            {
                logID = ((UDFSessionPacket)packet).LogID;
            }

            // DF1620: Added support for DataSource and DataSourceCategory
            switch (family)
            {
                // XPAP is the only family whose data source depends on the log ID as well as the
                // FCV.
                case FamilyTypes.XPAPFamily:
                    SetDataSourceAndDataSourceCategoryXPAP(udfDownload, family, fcv, logID);

                    break;

                case FamilyTypes.VentilatorFamily:
                    SetDataSourceAndDataSourceCategoryVent(udfDownload, family, fcv);

                    break;

                case FamilyTypes.AutoSVFamily:
                    SetDataSourceAndDataSourceCategoryASV(udfDownload, family, fcv);

                    break;

                // Sensor packets neither set nor check the data source, so they can join a
                // download of any other family.
                case FamilyTypes.SensorFamily:
                    break;

                // Encore only fills fields still at Unknown and never raises a mixed-family error.
                // No family's clash list contains EncoreFamilyPacketFirmware, so a ventilator FCV
                // 6 packet after an Encore one simply overwrites it with the ventilator values.
                case FamilyTypes.EncoreFamily:
                    if (udfDownload.DataSource == DeviceDataSource.Unknown)
                    {
                        udfDownload.DataSource = DeviceDataSource.EncoreFamilyPacketFirmware;
                    }

                    if (udfDownload.DataSourceCategory == SourceCategories.Unknown)
                    {
                        udfDownload.DataSourceCategory = SourceCategories.Encore;
                    }

                    break;

                default:
                    // Any family not listed above makes the packet invalid before it is parsed.
                    throw new UdfException("UDF Family not supported", UDFParserErrorType.InvalidUDFFamily, family);
            }
        }

        /// <summary>
        /// Sets the data source and data source category for AutoSV family.
        /// </summary>
        /// <param name="udfDownload">The udf download.</param>
        /// <param name="family">The Family.</param>
        /// <param name="fcv">The Family Content Version.</param>
        private static void SetDataSourceAndDataSourceCategoryASV(UDFDownload udfDownload, FamilyTypes family, byte fcv)
        {
            // Version 0, 1, 2 are Longitudinals
            // Version 3 is Longitudinal / Finish Up Packets
            switch (fcv)
            {
                // Each FCV case lists the data sources of other families and FCVs that may not
                // share the download. Its own target value is left out, so repeat packets of the
                // same FCV pass and rewrite that value. Unknown and any unlisted value fall to
                // default. For example, AutoSV FCV 0 sets
                // PRSystemOneFamilyPacketGeneratedTherapyData. That value appears in the FCV 1
                // list, so a later FCV 1 packet throws MixedFamilyInDownload.
                case 0:
                    switch (udfDownload.DataSource)
                    {
                        case DeviceDataSource.XpapYodaFamilyPacketUnknownData:
                        case DeviceDataSource.XpapYodaFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.UdfXSFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.UdfXTFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.XpapMerlinFamilyPacketUnknownData:
                        case DeviceDataSource.XpapMerlinFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.PRSystemOneFamilyPacketUnknownData:
                        case DeviceDataSource.UdfXSFamilyPacketSummaryDataInformVentilator:
                        case DeviceDataSource.UdfXTFamilyPacketSummaryDataInformVentilator:
                        case DeviceDataSource.BDV4FamilyPacketFirmware:
                        case DeviceDataSource.DreamStation2FamilyPacketUnknownData:
                        case DeviceDataSource.DreamStation2FamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.PR0100FamilyPacketFirmware:
                        case DeviceDataSource.DreamStationFamilyPacketUnknownData:
                        case DeviceDataSource.DreamStationFamilyPacketSummaryDataInformVentilator:
                            throw new UdfException("Invalid mix of packets of different UDF Families in the same download", UDFParserErrorType.MixedFamilyInDownload, family);

                        default:
                            // Every AutoSV FCV is placed in the Ventilator category.
                            udfDownload.DataSource = DeviceDataSource.PRSystemOneFamilyPacketGeneratedTherapyData;
                            udfDownload.DataSourceCategory = SourceCategories.Ventilator;
                            break;
                    }

                    break;

                // FCV 1 targets PRSystemOneFamilyPacketUnknownData, which is in the FCV 0 list, so
                // FCV 0 and FCV 1 exclude each other in either order.
                case 1:
                    switch (udfDownload.DataSource)
                    {
                        case DeviceDataSource.XpapYodaFamilyPacketUnknownData:
                        case DeviceDataSource.XpapYodaFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.UdfXSFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.PRSystemOneFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.UdfXTFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.XpapMerlinFamilyPacketUnknownData:
                        case DeviceDataSource.XpapMerlinFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.UdfXSFamilyPacketSummaryDataInformVentilator:
                        case DeviceDataSource.UdfXTFamilyPacketSummaryDataInformVentilator:
                        case DeviceDataSource.BDV4FamilyPacketFirmware:
                        case DeviceDataSource.DreamStation2FamilyPacketUnknownData:
                        case DeviceDataSource.DreamStation2FamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.PR0100FamilyPacketFirmware:
                        case DeviceDataSource.DreamStationFamilyPacketUnknownData:
                        case DeviceDataSource.DreamStationFamilyPacketSummaryDataInformVentilator:
                            throw new UdfException("Invalid mix of packets of different UDF Families in the same download", UDFParserErrorType.MixedFamilyInDownload, family);

                        default:
                            udfDownload.DataSource = DeviceDataSource.PRSystemOneFamilyPacketUnknownData;
                            udfDownload.DataSourceCategory = SourceCategories.Ventilator;
                            break;
                    }

                    break;

                // FCV 2 and 3 share DreamStationFamilyPacketUnknownData. Packets of those two FCVs
                // can share a download, but not with AutoSV FCV 0 or 1 or with ventilator FCV 6,
                // whose values are listed.
                case 2:
                case 3:
                    switch (udfDownload.DataSource)
                    {
                        case DeviceDataSource.XpapYodaFamilyPacketUnknownData:
                        case DeviceDataSource.XpapYodaFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.UdfXSFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.PRSystemOneFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.UdfXTFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.XpapMerlinFamilyPacketUnknownData:
                        case DeviceDataSource.XpapMerlinFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.PRSystemOneFamilyPacketUnknownData:
                        case DeviceDataSource.UdfXSFamilyPacketSummaryDataInformVentilator:
                        case DeviceDataSource.UdfXTFamilyPacketSummaryDataInformVentilator:
                        case DeviceDataSource.BDV4FamilyPacketFirmware:
                        case DeviceDataSource.DreamStation2FamilyPacketUnknownData:
                        case DeviceDataSource.DreamStation2FamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.PR0100FamilyPacketFirmware:
                        case DeviceDataSource.DreamStationFamilyPacketSummaryDataInformVentilator:
                            throw new UdfException("Invalid mix of packets of different UDF Families in the same download", UDFParserErrorType.MixedFamilyInDownload, family);

                        default:
                            udfDownload.DataSource = DeviceDataSource.DreamStationFamilyPacketUnknownData;
                            udfDownload.DataSourceCategory = SourceCategories.Ventilator;
                            break;
                    }

                    break;

                default:
                    // AutoSV FCVs above 3 are rejected here, before the routing handlers could
                    // reject them.
                    throw new UdfException("Invalid family content version", UDFParserErrorType.UnsupportedFamilyContentVersion, fcv);
            }
        }

        /// <summary>
        /// Sets the data source and data source category for vent family.
        /// </summary>
        /// <param name="udfDownload">The udf download.</param>
        /// <param name="family">The Family.</param>
        /// <param name="fcv">The Family Content Version.</param>
        private static void SetDataSourceAndDataSourceCategoryVent(UDFDownload udfDownload, FamilyTypes family, byte fcv)
        {
            // relies on the individual FCV cases setting data source as appropriate
            switch (fcv)
            {
                // All ventilator FCVs use the Ventilator category. FCV 0 maps to
                // UdfXSFamilyPacketGeneratedTherapyData, 3 to
                // UdfXSFamilyPacketSummaryDataInformVentilator, 1 and 2 to
                // UdfXTFamilyPacketGeneratedTherapyData, 4 to
                // UdfXTFamilyPacketSummaryDataInformVentilator, 5 to PR0100FamilyPacketFirmware,
                // and 6 to DreamStationFamilyPacketSummaryDataInformVentilator. FinalizeDownload
                // switches on these values.
                case 0:
                    switch (udfDownload.DataSource)
                    {
                        case DeviceDataSource.XpapYodaFamilyPacketUnknownData:
                        case DeviceDataSource.XpapYodaFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.PRSystemOneFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.UdfXTFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.XpapMerlinFamilyPacketUnknownData:
                        case DeviceDataSource.XpapMerlinFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.PRSystemOneFamilyPacketUnknownData:
                        case DeviceDataSource.UdfXSFamilyPacketSummaryDataInformVentilator:
                        case DeviceDataSource.UdfXTFamilyPacketSummaryDataInformVentilator:
                        case DeviceDataSource.BDV4FamilyPacketFirmware:
                        case DeviceDataSource.DreamStation2FamilyPacketUnknownData:
                        case DeviceDataSource.DreamStation2FamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.PR0100FamilyPacketFirmware:
                        case DeviceDataSource.DreamStationFamilyPacketUnknownData:
                        case DeviceDataSource.DreamStationFamilyPacketSummaryDataInformVentilator:
                            throw new UdfException("Invalid mix of packets of different UDF Families in the same download", UDFParserErrorType.MixedFamilyInDownload, family);

                        default:
                            udfDownload.DataSource = DeviceDataSource.UdfXSFamilyPacketGeneratedTherapyData;
                            udfDownload.DataSourceCategory = SourceCategories.Ventilator;
                            break;
                    }

                    break;

                // FCV 0 and FCV 3 map to different values and each lists the other's, so one
                // download cannot hold both.
                case 3:
                    switch (udfDownload.DataSource)
                    {
                        case DeviceDataSource.XpapYodaFamilyPacketUnknownData:
                        case DeviceDataSource.XpapYodaFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.UdfXSFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.PRSystemOneFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.UdfXTFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.XpapMerlinFamilyPacketUnknownData:
                        case DeviceDataSource.XpapMerlinFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.PRSystemOneFamilyPacketUnknownData:
                        case DeviceDataSource.UdfXTFamilyPacketSummaryDataInformVentilator:
                        case DeviceDataSource.BDV4FamilyPacketFirmware:
                        case DeviceDataSource.DreamStation2FamilyPacketUnknownData:
                        case DeviceDataSource.DreamStation2FamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.PR0100FamilyPacketFirmware:
                        case DeviceDataSource.DreamStationFamilyPacketUnknownData:
                        case DeviceDataSource.DreamStationFamilyPacketSummaryDataInformVentilator:
                            throw new UdfException("Invalid mix of packets of different UDF Families in the same download", UDFParserErrorType.MixedFamilyInDownload, family);

                        default:
                            udfDownload.DataSource = DeviceDataSource.UdfXSFamilyPacketSummaryDataInformVentilator;
                            udfDownload.DataSourceCategory = SourceCategories.Ventilator;
                            break;
                    }

                    break;

                // FCV 1 and 2 share one value, which neither lists, so they may be mixed freely.
                case 1:
                case 2:
                    switch (udfDownload.DataSource)
                    {
                        case DeviceDataSource.XpapYodaFamilyPacketUnknownData:
                        case DeviceDataSource.XpapYodaFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.UdfXSFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.PRSystemOneFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.XpapMerlinFamilyPacketUnknownData:
                        case DeviceDataSource.XpapMerlinFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.PRSystemOneFamilyPacketUnknownData:
                        case DeviceDataSource.UdfXSFamilyPacketSummaryDataInformVentilator:
                        case DeviceDataSource.UdfXTFamilyPacketSummaryDataInformVentilator:
                        case DeviceDataSource.BDV4FamilyPacketFirmware:
                        case DeviceDataSource.DreamStation2FamilyPacketUnknownData:
                        case DeviceDataSource.DreamStation2FamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.PR0100FamilyPacketFirmware:
                        case DeviceDataSource.DreamStationFamilyPacketUnknownData:
                        case DeviceDataSource.DreamStationFamilyPacketSummaryDataInformVentilator:
                            throw new UdfException("Invalid mix of packets of different UDF Families in the same download", UDFParserErrorType.MixedFamilyInDownload, family);

                        default:
                            udfDownload.DataSource = DeviceDataSource.UdfXTFamilyPacketGeneratedTherapyData;
                            udfDownload.DataSourceCategory = SourceCategories.Ventilator;
                            break;
                    }

                    break;

                // FCV 4 lists the XT Generated value of FCV 1 and 2, so it cannot follow or
                // precede them.
                case 4:
                    switch (udfDownload.DataSource)
                    {
                        case DeviceDataSource.XpapYodaFamilyPacketUnknownData:
                        case DeviceDataSource.XpapYodaFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.UdfXSFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.PRSystemOneFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.UdfXTFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.XpapMerlinFamilyPacketUnknownData:
                        case DeviceDataSource.XpapMerlinFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.PRSystemOneFamilyPacketUnknownData:
                        case DeviceDataSource.UdfXSFamilyPacketSummaryDataInformVentilator:
                        case DeviceDataSource.BDV4FamilyPacketFirmware:
                        case DeviceDataSource.DreamStation2FamilyPacketUnknownData:
                        case DeviceDataSource.DreamStation2FamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.PR0100FamilyPacketFirmware:
                        case DeviceDataSource.DreamStationFamilyPacketUnknownData:
                        case DeviceDataSource.DreamStationFamilyPacketSummaryDataInformVentilator:
                            throw new UdfException("Invalid mix of packets of different UDF Families in the same download", UDFParserErrorType.MixedFamilyInDownload, family);

                        default:
                            udfDownload.DataSource = DeviceDataSource.UdfXTFamilyPacketSummaryDataInformVentilator;
                            udfDownload.DataSourceCategory = SourceCategories.Ventilator;
                            break;
                    }

                    break;

                // FCV 5 lists the XPAP FCV 5 value BDV4FamilyPacketFirmware, so a ventilator FCV 5
                // download cannot also take XPAP FCV 5 packets.
                case 5:
                    switch (udfDownload.DataSource)
                    {
                        case DeviceDataSource.XpapYodaFamilyPacketUnknownData:
                        case DeviceDataSource.XpapYodaFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.UdfXSFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.PRSystemOneFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.UdfXTFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.XpapMerlinFamilyPacketUnknownData:
                        case DeviceDataSource.XpapMerlinFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.PRSystemOneFamilyPacketUnknownData:
                        case DeviceDataSource.UdfXSFamilyPacketSummaryDataInformVentilator:
                        case DeviceDataSource.UdfXTFamilyPacketSummaryDataInformVentilator:
                        case DeviceDataSource.BDV4FamilyPacketFirmware:
                        case DeviceDataSource.DreamStation2FamilyPacketUnknownData:
                        case DeviceDataSource.DreamStation2FamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.DreamStationFamilyPacketUnknownData:
                        case DeviceDataSource.DreamStationFamilyPacketSummaryDataInformVentilator:
                            throw new UdfException("Invalid mix of packets of different UDF Families in the same download", UDFParserErrorType.MixedFamilyInDownload, family);

                        default:
                            udfDownload.DataSource = DeviceDataSource.PR0100FamilyPacketFirmware;
                            udfDownload.DataSourceCategory = SourceCategories.Ventilator;
                            break;
                    }

                    break;

                // FCV 6 lists DreamStationFamilyPacketUnknownData, the AutoSV FCV 2 and 3 value,
                // so those AutoSV packets and ventilator FCV 6 packets cannot share a download.
                case 6:
                    switch (udfDownload.DataSource)
                    {
                        case DeviceDataSource.XpapYodaFamilyPacketUnknownData:
                        case DeviceDataSource.XpapYodaFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.UdfXSFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.PRSystemOneFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.UdfXTFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.XpapMerlinFamilyPacketUnknownData:
                        case DeviceDataSource.XpapMerlinFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.PRSystemOneFamilyPacketUnknownData:
                        case DeviceDataSource.UdfXSFamilyPacketSummaryDataInformVentilator:
                        case DeviceDataSource.UdfXTFamilyPacketSummaryDataInformVentilator:
                        case DeviceDataSource.BDV4FamilyPacketFirmware:
                        case DeviceDataSource.DreamStation2FamilyPacketUnknownData:
                        case DeviceDataSource.DreamStation2FamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.PR0100FamilyPacketFirmware:
                        case DeviceDataSource.DreamStationFamilyPacketUnknownData:
                            throw new UdfException("Invalid mix of packets of different UDF Families in the same download", UDFParserErrorType.MixedFamilyInDownload, family);

                        default:
                            udfDownload.DataSource = DeviceDataSource.DreamStationFamilyPacketSummaryDataInformVentilator;
                            udfDownload.DataSourceCategory = SourceCategories.Ventilator;
                            break;
                    }

                    break;

                default:
                    // Ventilator FCVs above 6 are rejected.
                    throw new UdfException("Invalid family content version", UDFParserErrorType.UnsupportedFamilyContentVersion, fcv);
            }
        }

        /// <summary>
        /// Sets the data source and data source category for xpap families.
        /// </summary>
        /// <param name="udfDownload">The udf download.</param>
        /// <param name="family">The Family.</param>
        /// <param name="fcv">The Family Content Version.</param>
        /// <param name="logID">The log ID.</param>
        private static void SetDataSourceAndDataSourceCategoryXPAP(UDFDownload udfDownload, FamilyTypes family, byte fcv, SessionPacketLogs logID)
        {
            // For FCV 2, 3, 4 and 6, the log ID decides between a therapy-data source and an
            // unknown-data source.
            switch (fcv)
            {
                // FCV 2 and 3 share the XpapYoda values, both absent from this list, so either may
                // follow the other.
                case 2:
                case 3:
                    switch (udfDownload.DataSource)
                    {
                        case DeviceDataSource.UdfXSFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.PRSystemOneFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.UdfXTFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.XpapMerlinFamilyPacketUnknownData:
                        case DeviceDataSource.XpapMerlinFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.PRSystemOneFamilyPacketUnknownData:
                        case DeviceDataSource.UdfXSFamilyPacketSummaryDataInformVentilator:
                        case DeviceDataSource.UdfXTFamilyPacketSummaryDataInformVentilator:
                        case DeviceDataSource.BDV4FamilyPacketFirmware:
                        case DeviceDataSource.DreamStation2FamilyPacketUnknownData:
                        case DeviceDataSource.DreamStation2FamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.PR0100FamilyPacketFirmware:
                        case DeviceDataSource.DreamStationFamilyPacketUnknownData:
                        case DeviceDataSource.DreamStationFamilyPacketSummaryDataInformVentilator:
                            throw new UdfException("Invalid mix of packets of different UDF Families in the same download", UDFParserErrorType.MixedFamilyInDownload, family);

                        default:
                            // For example, a compliance packet first sets
                            // XpapYodaFamilyPacketUnknownData with category XPAP. A super
                            // compliance packet then sets XpapYodaFamilyPacketGeneratedTherapyData
                            // with XPAPTherapyData. A later get config response leaves both
                            // unchanged.
                            switch (logID)
                            {
                                case SessionPacketLogs.UdfLogTypeSuperCompliance:
                                case SessionPacketLogs.UdfLogTypeSuperComplianceDetails:
                                case SessionPacketLogs.UdfLogTypePeriodicWaveform:
                                    udfDownload.DataSource = DeviceDataSource.XpapYodaFamilyPacketGeneratedTherapyData;
                                    udfDownload.DataSourceCategory = SourceCategories.XPAPTherapyData;
                                    break;
                                default:
                                    // This guard keeps a download that already reached the
                                    // therapy-data source from dropping back to unknown data when
                                    // a non-therapy packet follows.
                                    if (udfDownload.DataSource != DeviceDataSource.XpapYodaFamilyPacketGeneratedTherapyData)
                                    {
                                        udfDownload.DataSource = DeviceDataSource.XpapYodaFamilyPacketUnknownData;
                                    }

                                    // The category is guarded separately, so XPAPTherapyData also
                                    // survives later non-therapy packets.
                                    if (udfDownload.DataSourceCategory != SourceCategories.XPAPTherapyData)
                                    {
                                        udfDownload.DataSourceCategory = SourceCategories.XPAP;
                                    }

                                    break;
                            }

                            break;
                    }

                    break;

                // FCV 4 uses the XpapMerlin values and lists the XpapYoda ones, so FCV 2 or 3
                // packets cannot share a download with FCV 4.
                case 4:
                    switch (udfDownload.DataSource)
                    {
                        case DeviceDataSource.XpapYodaFamilyPacketUnknownData:
                        case DeviceDataSource.XpapYodaFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.UdfXSFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.PRSystemOneFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.UdfXTFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.PRSystemOneFamilyPacketUnknownData:
                        case DeviceDataSource.UdfXSFamilyPacketSummaryDataInformVentilator:
                        case DeviceDataSource.UdfXTFamilyPacketSummaryDataInformVentilator:
                        case DeviceDataSource.BDV4FamilyPacketFirmware:
                        case DeviceDataSource.DreamStation2FamilyPacketUnknownData:
                        case DeviceDataSource.DreamStation2FamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.PR0100FamilyPacketFirmware:
                        case DeviceDataSource.DreamStationFamilyPacketUnknownData:
                        case DeviceDataSource.DreamStationFamilyPacketSummaryDataInformVentilator:
                            throw new UdfException("Invalid mix of packets of different UDF Families in the same download", UDFParserErrorType.MixedFamilyInDownload, family);

                        default:
                            switch (logID)
                            {
                                case SessionPacketLogs.UdfLogTypeSuperCompliance:
                                case SessionPacketLogs.UdfLogTypeSuperComplianceDetails:
                                case SessionPacketLogs.UdfLogTypePeriodicWaveform:
                                    udfDownload.DataSource = DeviceDataSource.XpapMerlinFamilyPacketGeneratedTherapyData;
                                    udfDownload.DataSourceCategory = SourceCategories.XPAPTherapyData;
                                    break;
                                default:
                                    if (udfDownload.DataSource != DeviceDataSource.XpapMerlinFamilyPacketGeneratedTherapyData)
                                    {
                                        udfDownload.DataSource = DeviceDataSource.XpapMerlinFamilyPacketUnknownData;
                                    }

                                    if (udfDownload.DataSourceCategory != SourceCategories.XPAPTherapyData)
                                    {
                                        udfDownload.DataSourceCategory = SourceCategories.XPAP;
                                    }

                                    break;
                            }

                            break;
                    }

                    break;

                // FCV 5 ignores the log ID: every packet sets BDV4FamilyPacketFirmware with
                // category XPAP, never XPAPTherapyData. FinalizeDownload may later switch it to
                // the limited-functionality source.
                case 5:
                    switch (udfDownload.DataSource)
                    {
                        case DeviceDataSource.XpapYodaFamilyPacketUnknownData:
                        case DeviceDataSource.XpapYodaFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.UdfXSFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.PRSystemOneFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.UdfXTFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.XpapMerlinFamilyPacketUnknownData:
                        case DeviceDataSource.XpapMerlinFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.PRSystemOneFamilyPacketUnknownData:
                        case DeviceDataSource.UdfXSFamilyPacketSummaryDataInformVentilator:
                        case DeviceDataSource.UdfXTFamilyPacketSummaryDataInformVentilator:
                        case DeviceDataSource.DreamStation2FamilyPacketUnknownData:
                        case DeviceDataSource.DreamStation2FamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.PR0100FamilyPacketFirmware:
                        case DeviceDataSource.DreamStationFamilyPacketUnknownData:
                        case DeviceDataSource.DreamStationFamilyPacketSummaryDataInformVentilator:
                            throw new UdfException("Invalid mix of packets of different UDF Families in the same download", UDFParserErrorType.MixedFamilyInDownload, family);

                        default:
                            udfDownload.DataSource = DeviceDataSource.BDV4FamilyPacketFirmware;
                            udfDownload.DataSourceCategory = SourceCategories.XPAP;
                            break;
                    }

                    break;

                // FCV 6 follows the same one-way rise as FCV 2 to 4, using the DreamStation2
                // values.
                case 6:
                    switch (udfDownload.DataSource)
                    {
                        case DeviceDataSource.XpapYodaFamilyPacketUnknownData:
                        case DeviceDataSource.XpapYodaFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.UdfXSFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.PRSystemOneFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.UdfXTFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.XpapMerlinFamilyPacketUnknownData:
                        case DeviceDataSource.XpapMerlinFamilyPacketGeneratedTherapyData:
                        case DeviceDataSource.PRSystemOneFamilyPacketUnknownData:
                        case DeviceDataSource.UdfXSFamilyPacketSummaryDataInformVentilator:
                        case DeviceDataSource.UdfXTFamilyPacketSummaryDataInformVentilator:
                        case DeviceDataSource.BDV4FamilyPacketFirmware:
                        case DeviceDataSource.PR0100FamilyPacketFirmware:
                        case DeviceDataSource.DreamStationFamilyPacketUnknownData:
                        case DeviceDataSource.DreamStationFamilyPacketSummaryDataInformVentilator:
                            throw new UdfException("Invalid mix of packets of different UDF Families in the same download", UDFParserErrorType.MixedFamilyInDownload, family);

                        default:
                            switch (logID)
                            {
                                case SessionPacketLogs.UdfLogTypeSuperCompliance:
                                case SessionPacketLogs.UdfLogTypeSuperComplianceDetails:
                                case SessionPacketLogs.UdfLogTypePeriodicWaveform:
                                    udfDownload.DataSource = DeviceDataSource.DreamStation2FamilyPacketGeneratedTherapyData;
                                    udfDownload.DataSourceCategory = SourceCategories.XPAPTherapyData;
                                    break;
                                default:
                                    if (udfDownload.DataSource != DeviceDataSource.DreamStation2FamilyPacketGeneratedTherapyData)
                                    {
                                        udfDownload.DataSource = DeviceDataSource.DreamStation2FamilyPacketUnknownData;
                                    }

                                    if (udfDownload.DataSourceCategory != SourceCategories.XPAPTherapyData)
                                    {
                                        udfDownload.DataSourceCategory = SourceCategories.XPAP;
                                    }

                                    break;
                            }

                            break;
                    }

                    break;

                default:
                    // XPAP FCVs outside 2 to 6 are rejected with the FCV as the offending value.
                    throw new UdfException("Invalid family content version", UDFParserErrorType.UnsupportedFamilyContentVersion, fcv);
            }
        }
    }
}
