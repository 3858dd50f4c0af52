using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using CalveLin.TherapyDataContainers;
using CalveLin.TherapyDataContainers.Base;
using CalveLin.TherapyDataContainers.DataParsing.Common;
using CalveLin.TherapyDataContainers.DataParsing.UDF;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyDataContainers.PTD.Events;
using CalveLin.TherapyDataContainers.Utilities;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv2
{
    /// <summary>
    /// Parser for Vent family <see cref="UDFPacket" />s containing therapy data.
    /// </summary>
    public class VentFamilyYodaParser
    {
        private const float PRESSURE_SCALE = 0.1f;
        private const int EXHALED_TIDAL_VOLUME_SCALE = 10;
        private const float INSPIRATORY_TIME_SCALE = 0.1f;
        private const int MAX_HEATED_TUBE_SETTING = 5;
        private const int MAX_HUMIDITY_LEVEL_SETTING = 3;
        private const int MAX_HUMIDIFIER_SETTING = 5;

        /// <summary>
        /// The byte manipulator
        /// </summary>
        private ByteManipulator byteManipulator;

        /// <summary>
        /// The alarm flag bits mapped to their therapy event types
        /// </summary>
        private IDictionary<uint, TherapyEventType> alarmsDictionary;

        /// <summary>
        /// The dictionary of summary builders for each session
        /// Used to store session specific summary data
        /// </summary>
        private IDictionary<uint, VentFamilyYodaSummaryBuilder> summaryBuilders;

        /// <summary>
        /// Gets the summary builders.
        /// </summary>
        /// <value>
        /// The summary builders.
        /// </value>
        public IDictionary<uint, VentFamilyYodaSummaryBuilder> SummaryBuilders
        {
            get { return this.summaryBuilders; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public VentFamilyYodaParser()
        {
            this.byteManipulator = new ByteManipulator(true);
            this.summaryBuilders = new Dictionary<uint, VentFamilyYodaSummaryBuilder>();
            this.alarmsDictionary = new Dictionary<uint, TherapyEventType> ();

            //FC0 and FC3 alarm dictionary
            this.alarmsDictionary.Add (0x01, TherapyEventType.AHIAlarm);
            this.alarmsDictionary.Add (0x02, TherapyEventType.PatientCircuitDisconnectDetected);
            this.alarmsDictionary.Add (0x04, TherapyEventType.HighTidalVolumeDuringDelayOrRampDetected);
            this.alarmsDictionary.Add (0x08, TherapyEventType.LowTidalVolumeAlarm);
            this.alarmsDictionary.Add (0x10, TherapyEventType.UnexpectedBreathingPatternDetected);
            this.alarmsDictionary.Add (0x20, TherapyEventType.LowMinuteVentilationAlarm);
            this.alarmsDictionary.Add (0x40, TherapyEventType.ReducedFlowRateThroughLongPeriod);
        }

        /// <summary>
        /// Parses the <see cref="UDFPacket" />s that hold
        /// compliance events data from Vent devices.
        /// </summary>
        /// <param name="packet">The packet.</param>
        /// <returns>
        /// A therapy session with events extracted from the UDFPacket
        /// </returns>
        /// <exception cref="UdfException">
        /// Unexpected Vent family content version:  + fcv.ToString()
        /// or
        /// Malformed Compliance Packet
        /// or
        /// Malformed Compliance Packet
        /// or
        /// Malformed Compliance Packet
        /// or
        /// Unknown Compliance Event
        /// or
        /// Malformed Compliance Packet
        /// </exception>
        public TherapySession ParseSuperComplianceEventPacket (UDFv2EventPacket packet)
        {
            byte fcv = packet.FamilyContentVersion;

            //no specific code for FCV0/FCV3 differences - the existing code was sufficient
            if (fcv == 0 || fcv == 3)
            {
                // Get the relative time of the session
                DateTime startTime = Encore.Utilities.Conversions.CtimeStructureToDateTime(((UDFSessionPacket)packet).TimeStamp);

                // Create a new Therapy session
                TherapySession session = new TherapySession(startTime);
                session.DeviceSpecificTherapySessionData = new YodaTherapyData();
                session.SessionID = ((UDFSessionPacket)packet).SessionID;

                VentFamilyYodaSummaryBuilder summaryBuilder = new VentFamilyYodaSummaryBuilder();

                // Get an enumerator for moving over the raw UDF data packet
                DataEnumerator eventEnumerator = new DataEnumerator(packet.RawUDFData, UDFv2EventPacket.PayloadStart, packet.PayloadLength);

                VentFC0andFC3ComplianceEventCodes sessionStartPacketEvent = (VentFC0andFC3ComplianceEventCodes)(-1);
                VentFC0andFC3ComplianceEventCodes sessionEndPacketEvent = (VentFC0andFC3ComplianceEventCodes)(-1);

                // This is true only for the first event, so the first code read is recorded as the
                // packet's start event.
                bool sessionStartFound = true;

                bool connectFound = false;
                int patientConnections = 0;
                bool connectionBeginFound = false;
                bool connectionEndFound = false;

                while (eventEnumerator.MoveNext())
                {
                    RawEvent rawEvent = null;

                    // Get the event type
                    byte complianceEvent = eventEnumerator.CurrentByte;

                    // Codes not in the enum become -1. They fall into the default case of the
                    // switch, which throws an unknown-event error.
                    VentFC0andFC3ComplianceEventCodes vyComplianceEvent = (VentFC0andFC3ComplianceEventCodes)(-1);
                    if (Enum.IsDefined(typeof(VentFC0andFC3ComplianceEventCodes), (int)complianceEvent))
                    {
                        vyComplianceEvent = (VentFC0andFC3ComplianceEventCodes)Enum.ToObject(typeof(VentFC0andFC3ComplianceEventCodes), complianceEvent);
                    }

                    // Check if first event in packet is SESSION_BEGIN
                    if (sessionStartFound)
                    {
                        sessionStartPacketEvent = vyComplianceEvent;
                        sessionStartFound = false;
                    }

                    // Set this as session ending for now, will always be overwritten to be final if last event is
                    // not SESSION_END and we will enforce SESSION_END as last event by throwing an exception
                    sessionEndPacketEvent = vyComplianceEvent;

                    // Move the enumerator along
                    eventEnumerator.MoveNext();

                    TimeSpan timeSinceSessionStart = TimeSpan.Zero;

                    // This event is ignored for SESSION_BEGIN because it is not present
                    if (vyComplianceEvent != VentFC0andFC3ComplianceEventCodes.SessionBegin)
                    {
                        // Get the offset from start of this session
                        // Relative time to session start is 24 bit, seconds
                        timeSinceSessionStart = TimeSpan.FromSeconds(this.byteManipulator.TryThreeByte(eventEnumerator));
                    }

                    switch (vyComplianceEvent)
                    {
                        case VentFC0andFC3ComplianceEventCodes.SessionBegin:

                            // A second SessionBegin in one packet is rejected.
                            if (connectionBeginFound)
                            {
                                throw new UdfException("Malformed Compliance Packet", UDFParserErrorType.UDFImproperContentOrder);
                            }

                            // UDF compliance packet does not contain a prescription count, so just read the Rx settings
                            // until we reach end of packet data.

                            // Parse the Rx settings
                            rawEvent = this.ParseSessionBegin(session, eventEnumerator, summaryBuilder, fcv);

                            // Now that we've found the Rx settings, parsing of the Session body is complete
                            connectionBeginFound = true;

                            break;

                        case VentFC0andFC3ComplianceEventCodes.SessionEnd:

                            if (connectionEndFound)
                            {
                                throw new UdfException("Malformed Compliance Packet", UDFParserErrorType.UDFImproperContentOrder);
                            }

                            rawEvent = ParseSessionEnd(session, timeSinceSessionStart);
                            connectionEndFound = true;

                            break;

                        case VentFC0andFC3ComplianceEventCodes.PatientConnect:

                            // This counts every connect, including one that is then rejected as
                            // out of order.
                            ++patientConnections;

                            // The payload is parsed before the ordering check, so the enumerator
                            // has already moved when a connect without a prior disconnect throws.
                            rawEvent = ParsePatientConnect(session, eventEnumerator, summaryBuilder, timeSinceSessionStart, fcv);

                            // Check for improper ordering in packet - PatientConnect needs to be preceded by PatientDisconnect or begin event
                            if (connectFound)
                            {
                                throw new UdfException("Malformed Compliance Packet", UDFParserErrorType.UDFImproperContentOrder);
                            }

                            connectFound = true;

                            break;

                        case VentFC0andFC3ComplianceEventCodes.PatientDisconnect:

                            // Connection statistics are read before the order check. A disconnect
                            // with no open connect still consumes its bytes before it throws.
                            rawEvent = this.ParsePatientDisconnect(session, eventEnumerator, summaryBuilder, timeSinceSessionStart, fcv);

                            // Check for improper ordering in packet - PatientDisconnect needs to be preceded by PatientConnect
                            if (!connectFound)
                            {
                                throw new UdfException("Malformed Compliance Packet", UDFParserErrorType.UDFImproperContentOrder);
                            }

                            connectFound = false;

                            break;

                        default:
                            throw new UdfException("Unknown Compliance Event", UDFParserErrorType.UDFUnknownComplianceEvent, vyComplianceEvent);
                    }

                    if (rawEvent != null)
                    {
                        packet.RawEvents.Add(rawEvent);
                    }
                }

                // Check if the packet violated the SB/SE placement rules
                if (sessionStartPacketEvent != VentFC0andFC3ComplianceEventCodes.SessionBegin
                    || sessionEndPacketEvent != VentFC0andFC3ComplianceEventCodes.SessionEnd
                    || connectFound) // Last event in the packet was not PatientDisconnect
                {
                    throw new UdfException("Malformed Compliance Packet", UDFParserErrorType.UDFImproperContentOrder);
                }

                // Compute the duration of the session
                if (session.EventLog.Count > 0)
                {
                    // The duration is the time of the last logged event. Normally that is the
                    // SessionEnd event, because SessionEnd must come last.
                    session.Duration = session.LastEventRelativeTime;
                }

                // Associate this summary builder with a specific session
                this.summaryBuilders.Add(((UDFSessionPacket)packet).SessionID, summaryBuilder);

                return session;
            }
            else
            {
                // Unexpected FCV
                throw new UdfException("Unexpected Vent family content version:  " + fcv.ToString(), UDFParserErrorType.UDFUnexpectedVentFCV, null);
            }
        }

        /// <summary>
        /// Parses the session begin.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <param name="summaryBuilder">The summary builder.</param>
        /// <param name="fcv">The fcv.</param>
        /// <returns>
        /// .
        /// </returns>
        /// <exception cref="UdfException">Unexpected null value of CSeriesTherapySession</exception>
        private RawEvent ParseSessionBegin(TherapySession session, DataEnumerator eventEnumerator, VentFamilyYodaSummaryBuilder summaryBuilder, byte fcv)
        {
            RawEvent rawEvent = new RawEvent(VentFC0andFC3ComplianceEventCodes.SessionBegin.ToString());

            YodaTherapyData vtdSpecific = session.DeviceSpecificTherapySessionData as YodaTherapyData;
            if (vtdSpecific == null)
            {
                throw new UdfException("Unexpected null value of CSeriesTherapySession", UDFParserErrorType.UDFUnexpectedVentFCV);
            }

            // Only FCV0 carries the AHI support byte, and only its low bit is used. The following
            // byte is skipped.
            if (fcv == 0)
            {
                // Handle only FCV 0 cases

                vtdSpecific.DeviceSupportsAHI = ((eventEnumerator.CurrentByte & 0x01) != 0x00);
                rawEvent.Data.Add("Device Supports AHI", vtdSpecific.DeviceSupportsAHI.ToString());

                // Bypass the 'AHI Supported Modebits' field in FCV0
                eventEnumerator.TryMoveNext();
            }
            else
            {
                // Because UDF v2.2 or higher is required for Vent family events, this device definitely supports AHI
                vtdSpecific.DeviceSupportsAHI = true;
            }

            //add a device event. We cannot in part 1 of the packet, because we could not tell what type of device it is
            //add it here in part 2 of the packet, since we are not parsing Profile Debug Stats.
            session.AddEvent(new StateChangeEvent(StateChangeEventType.Power_Up, TimeSpan.Zero));

            // With readingRx true, the prescription is applied to the session and recorded in the
            // summary builder.
            Dictionary<string, string> rxSettingsDictionary = this.ParsePrescriptionBlock(session, eventEnumerator, summaryBuilder, fcv, true);

            // Add these settings to the session object
            session.Prescription = rxSettingsDictionary;

            // Add these Rx settings to the raw event
            Merge(rxSettingsDictionary, rawEvent.Data);

            return rawEvent;
        }

        /// <summary>
        /// Parses the session end.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="timeSinceSessionStart">The time since session start.</param>
        /// <returns>
        /// .
        /// </returns>
        private static RawEvent ParseSessionEnd(TherapySession session, TimeSpan timeSinceSessionStart)
        {
            RawEvent rawEvent = new RawEvent(VentFC0andFC3ComplianceEventCodes.SessionEnd.ToString());

            // Relative time to session end is 24 bit, seconds
            rawEvent.Data.Add("Relative Timestamp", timeSinceSessionStart.ToString());

            session.AddEvent(new StateChangeEvent(StateChangeEventType.End_Session, timeSinceSessionStart));

            return rawEvent;
        }

        /// <summary>
        /// Parses the patient connect.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <param name="summaryBuilder">The summary builder.</param>
        /// <param name="timeSinceSessionStart">The time since session start.</param>
        /// <param name="fcv">The FCV.</param>
        /// <returns>
        /// .
        /// </returns>
        private static RawEvent ParsePatientConnect(TherapySession session, DataEnumerator eventEnumerator,
             VentFamilyYodaSummaryBuilder summaryBuilder, TimeSpan timeSinceSessionStart, byte fcv)
        {
            RawEvent rawEvent = new RawEvent(VentFC0andFC3ComplianceEventCodes.PatientConnect.ToString());

            // Relative time from SB to SE is 24 bit, seconds
            rawEvent.Data.Add("Relative Timestamp", timeSinceSessionStart.ToString());

            session.AddEvent(new StateChangeEvent(StateChangeEventType.Mask_On, timeSinceSessionStart));

            // Record the period connected
            summaryBuilder.SetConnectStart(timeSinceSessionStart);
            // The connection is opened at the absolute time. The details packets later match
            // against this start time within one second.
            session.StartConnection(session.SessionStartTime + timeSinceSessionStart);

            // FC0 has no humidity values, FC3 does
            if (fcv > 0)
            {
                // Get the Humidification parameters
                int heatedTube = 0, humidityLevel = 0, humidifier = 0;
                HumidificationMethod humdificationMethod = (HumidificationMethod) (-1);
                // FCV3 connects carry a humidification field. Which of the settings are recorded
                // depends on the method.
                UDFv2ParsingSupport.ExtractHeatedTubeHimidificationFieldForVent(eventEnumerator, out humdificationMethod, out heatedTube, out humidityLevel, out humidifier);

                // Add the Humidification parameters to the event
                rawEvent.Data.Add("Humidification Method", humdificationMethod.ToString());

                if (humdificationMethod == HumidificationMethod.B_5000)
                {
                    rawEvent.Data.Add("Heated Tube Setting", heatedTube.ToString(CultureInfo.InvariantCulture));
                    rawEvent.Data.Add("Humidity Level Setting", humidityLevel.ToString(CultureInfo.InvariantCulture));
                }
                else if (humdificationMethod == HumidificationMethod.A_5000 || humdificationMethod == HumidificationMethod.Passover)
                {
                    rawEvent.Data.Add("Humidifier Setting", humidifier.ToString(CultureInfo.InvariantCulture));
                }

                // Record the humidification setting for this time frame
                summaryBuilder.HumidificationPeriodStarts(timeSinceSessionStart, humdificationMethod, heatedTube, humidityLevel, humidifier);
            }

            return rawEvent;
        }

        /// <summary>
        /// Parses the patient disconnect.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <param name="summaryBuilder">The summary builder.</param>
        /// <param name="timeSinceSessionStart">The time since session start.</param>
        /// <param name="fcv">The FCV.</param>
        /// <returns>
        /// .
        /// </returns>
        private RawEvent ParsePatientDisconnect(TherapySession session, DataEnumerator eventEnumerator, VentFamilyYodaSummaryBuilder summaryBuilder, TimeSpan timeSinceSessionStart, byte fcv)
        {
            RawEvent rawEvent = new RawEvent(VentFC0andFC3ComplianceEventCodes.PatientDisconnect.ToString());

            // Relative time from SB to SE is 24 bit, seconds
            rawEvent.Data.Add("Relative Timestamp", timeSinceSessionStart.ToString());

            session.AddEvent(new StateChangeEvent(StateChangeEventType.Mask_Off, timeSinceSessionStart));

            // Record period this mask is on
            TimeSpan connectDuration = summaryBuilder.SetConnectEnd(timeSinceSessionStart);
            // The connection is closed with the duration that the summary builder measured since
            // the matching connect.
            session.EndConnection(connectDuration);
                
            // Get the Connection Statistics for this current connect                    
            this.ParseConnectionStatistics(session, eventEnumerator, rawEvent);

            // FC0 has no humidity values, FC3 does
            if (fcv > 0)
            {
                // Record the humidification setting for this time frame
                summaryBuilder.HumidificationPeriodEnds(timeSinceSessionStart);
            }
            
            return rawEvent;
        }

        /// <summary>
        /// Parses the connection statistics.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <param name="rawEvent">The raw event.</param>
        private void ParseConnectionStatistics(TherapySession session, DataEnumerator eventEnumerator, RawEvent rawEvent)
        {
            YodaTherapyData vtdSpecific = session.DeviceSpecificTherapySessionData as YodaTherapyData;
            if (vtdSpecific == null)
            {
                throw new UdfException("Unexpected null value of CSeriesTherapySession", UDFParserErrorType.UDFUnexpectedVentFCV);
            }

            eventEnumerator.TryMoveNext();

            // Apnea count is 2 bytes, device specific diagnostic data
            if (vtdSpecific.DeviceSupportsAHI == false)
            {
                uint apneaCount = this.byteManipulator.TryTwoByte(eventEnumerator);
                rawEvent.Data.Add("Apnea Event Count", apneaCount.ToString());
            }
            else
            {
                uint obstructedAirwayApneaEventCount = this.byteManipulator.TryTwoByte(eventEnumerator);
                rawEvent.Data.Add("Obstructed Airway Apnea Count", obstructedAirwayApneaEventCount.ToString());
            }

            eventEnumerator.TryMoveNext();

            // Clear airway apnea count is 2 bytes, device specific diagnostic data
            uint clearAirwayApneaEventCount = this.byteManipulator.TryTwoByte(eventEnumerator);

            if (vtdSpecific.DeviceSupportsAHI)
            {
                rawEvent.Data.Add("Clear Airway Apnea Count", clearAirwayApneaEventCount.ToString());
            }

            eventEnumerator.TryMoveNext();

            // Hypopnea count is 2 bytes, device specific diagnostic data
            uint hypopneaCount = this.byteManipulator.TryTwoByte(eventEnumerator);
            if (vtdSpecific.DeviceSupportsAHI)
            {
                rawEvent.Data.Add("Hypopnea Count", hypopneaCount.ToString());
            }
        }

        /// <summary>
        /// Parses the prescription block.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <param name="summaryBuilder">The summary builder.</param>
        /// <param name="fcv">The fcv.</param>
        /// <param name="readingRx">If set to <c>true</c> [reading rx].</param>
        /// <returns>
        /// .
        /// </returns>
        /// <exception cref="UdfException">
        /// Unexpected therapy mode:   + therapyMode.ToString()
        /// </exception>
        private Dictionary<string, string> ParsePrescriptionBlock(TherapySession session, DataEnumerator eventEnumerator,
            VentFamilyYodaSummaryBuilder summaryBuilder, byte fcv, bool readingRx)
        {
            // The order of these blocks follows the byte layout and must not change. FCV0 has a
            // different humidifier format and no resistance or tubing bytes.
            Dictionary<string, string> rxSettings = ParseNoChangeSettings(eventEnumerator, fcv);

            VentFC0andFC3TherapyModeCodes therapyModeCode;
            Dictionary<string, string> therapyModeSettings = ParseModeSettings(eventEnumerator, session, summaryBuilder, fcv, readingRx, out therapyModeCode);
            Merge(therapyModeSettings, rxSettings);

            Dictionary<string, string> rampSettings = this.ParseRampSettings(eventEnumerator, therapyModeCode);
            Merge(rampSettings, rxSettings);

            if (fcv == 0)
            {
                Dictionary<string, string> humidifierSettingsFCV0 = ParseHumidifierSettingsFCV0(eventEnumerator, session, summaryBuilder, readingRx);
                Merge(humidifierSettingsFCV0, rxSettings);
            }
            else
            {
                Dictionary<string, string> humidifierSettingsFCV3 = ParseHumidifierSettingsFCV3(summaryBuilder, eventEnumerator, readingRx);
                Merge(humidifierSettingsFCV3, rxSettings);

                Dictionary<string, string> resistanceSettings = ParseMaskResistanceSettings(eventEnumerator);
                Merge(resistanceSettings, rxSettings);

                Dictionary<string, string> tubingSettings = ParseTubingSettings(eventEnumerator);
                Merge(tubingSettings, rxSettings);
            }

            Dictionary<string, string> alarmSettings = ParseAlarmSettings(eventEnumerator);
            Merge(alarmSettings, rxSettings);

            return rxSettings;
        }

        /// <summary>
        /// Parses the "No Change settings" bits in the Rx part of an BD and SC UDF packets.
        /// </summary>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <param name="fcv">The fcv.</param>
        /// <returns>
        /// .
        /// </returns>
        private static Dictionary<string, string> ParseNoChangeSettings(DataEnumerator eventEnumerator, byte fcv)
        {
            Dictionary<string, string> rxSettings = new Dictionary<string, string>();

            byte ncsByte = eventEnumerator.CurrentByte;

            // Each of the low bits is a separate flag. Bits 4 and 5 have a meaning only in FCV3.
            bool ncModeSettings = (ncsByte & 0x01) != 0x00;
            rxSettings.Add("NoChangeModeSettings", ncModeSettings.ToString(CultureInfo.InvariantCulture));

            bool ncRampSettings = (ncsByte & 0x02) != 0x00;
            rxSettings.Add("NoChangeRampSettings", ncRampSettings.ToString(CultureInfo.InvariantCulture));

            bool ncHumidifierSettings = (ncsByte & 0x04) != 0x00;
            rxSettings.Add("NoChangeHumidifierSettings", ncHumidifierSettings.ToString(CultureInfo.InvariantCulture));

            bool ncAlarmSettings = (ncsByte & 0x08) != 0x00;
            rxSettings.Add("NoChangeAlarmSettings", ncAlarmSettings.ToString(CultureInfo.InvariantCulture));

            if (fcv > 0)
            {
                bool ncResistanceSettings = (ncsByte & 0x10) != 0x00;
                rxSettings.Add("NoChangeRestistanceSettings", ncResistanceSettings.ToString(CultureInfo.InvariantCulture));

                bool ncTubingSettings = (ncsByte & 0x20) != 0x00;
                rxSettings.Add("NoChangeTubingSettings", ncTubingSettings.ToString(CultureInfo.InvariantCulture));
            }

            return rxSettings;
        }

        /// <summary>
        /// Parses the mode settings.
        /// </summary>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <param name="session">The session.</param>
        /// <param name="summaryBuilder">The summary builder.</param>
        /// <param name="fcv">The fcv.</param>
        /// <param name="readingRx">If set to <c>true</c> [reading rx].</param>
        /// <param name="therapyMode">The therapy mode.</param>
        /// <returns>
        /// .
        /// </returns>
        /// <exception cref="UdfException">
        /// Bad Mode Attribute Rx value
        /// or
        /// Bad Therapy Mode Rx value
        /// or
        /// Unexpected therapy mode:   + therapyMode.ToString()
        /// </exception>
        private Dictionary<string, string> ParseModeSettings(DataEnumerator eventEnumerator, TherapySession session, VentFamilyYodaSummaryBuilder summaryBuilder,
            byte fcv, bool readingRx, out VentFC0andFC3TherapyModeCodes therapyMode)
        {
            Dictionary<string, string> modeSettings = new Dictionary<string, string>();

            // Get the device's therapy mode
            byte rxTherapyMode = eventEnumerator.TryGetNext();

            // Convert the device therapy mode into the corresponding enum
            therapyMode = (VentFC0andFC3TherapyModeCodes)(-1);
            if (Enum.IsDefined(typeof(VentFC0andFC3TherapyModeCodes), (int)rxTherapyMode))
            {
                therapyMode = (VentFC0andFC3TherapyModeCodes)Enum.ToObject(typeof(VentFC0andFC3TherapyModeCodes), rxTherapyMode);
            }
            modeSettings.Add("DeviceTherapyMode", therapyMode.ToString());

            // CPAP has no mode attribute byte. Every other mode reads one attribute byte before
            // its settings.
            if (therapyMode == VentFC0andFC3TherapyModeCodes.Cpap)
            {
                // Record this mode
                if (readingRx)
                {
                    session.TherapyMode = TherapyModes.CPAP;
                    summaryBuilder.SetMode(session);
                }

                // CPAP
                Dictionary<string, string> cpapModeSettings = ParseCpapModeSettings(eventEnumerator, session, summaryBuilder, fcv, readingRx);
                Merge(cpapModeSettings, modeSettings);
            }
            else
            {
                // Get the Mode secondary (attribute) code for Bilevel & SettableEPAP
                byte modeAttribute = eventEnumerator.TryGetNext();
                modeSettings.Add("ModeAttribute", modeAttribute.ToString(CultureInfo.InvariantCulture));
                if (readingRx)
                {
                    // This throws for an attribute other than Spontaneous, Timed or Fixed. It runs
                    // only when readingRx is true.
                    session.TherapyMode = ComposeEncoreTherapyMode(therapyMode, modeAttribute);
                    summaryBuilder.SetMode(session);
                }

                switch (therapyMode)
                {
                    case VentFC0andFC3TherapyModeCodes.BilevelNonVSync:
                    case VentFC0andFC3TherapyModeCodes.BilevelVSync:
                    case VentFC0andFC3TherapyModeCodes.BilevelSComfortModes:
                    case VentFC0andFC3TherapyModeCodes.BilevelSComfortPlusModes:
                        // Continue parsing the rest of the parameters for Bi-level modes
                        Dictionary<string, string> bilevelModeSettings = ParseBiLevelModeSettings(eventEnumerator, therapyMode, modeAttribute, session, summaryBuilder, fcv, readingRx);
                        Merge(bilevelModeSettings, modeSettings);
                        break;

                    default:
                        // A defined mode that is not CPAP or one of the four bilevel modes is
                        // rejected after its attribute byte has been read.
                        throw new UdfException("Unexpected therapy mode:  " + therapyMode.ToString(), UDFParserErrorType.UDFUnexpectedVentFCV, null);
                }
            }

            return modeSettings;
        }

        /// <summary>
        /// Parses the CPAP mode settings.
        /// </summary>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <param name="session">The session.</param>
        /// <param name="summaryBuilder">The summary builder.</param>
        /// <param name="fcv">The fcv.</param>
        /// <param name="readingRx">If set to <c>true</c> [reading rx].</param>
        /// <returns>
        /// .
        /// </returns>
        private Dictionary<string, string> ParseCpapModeSettings(DataEnumerator eventEnumerator, TherapySession session,
            VentFamilyYodaSummaryBuilder summaryBuilder, byte fcv, bool readingRx)
        {
            Dictionary<string, string> modeSettings = new Dictionary<string, string>();

            // Move to the start of the mode parameters
            eventEnumerator.TryMoveNext();

            // CPAP pressure prescription is 2 bytes, 0.1 cmH2O, 4.0 - 20.0 cm H2O (FCV0 cases), 4.0 - 30.0 cm H2O (FCV3 cases)
            float cpapPressure = ParseSinglePressureValue(eventEnumerator, modeSettings, "CPAPPressure", 40, 200, TherapyDataContainers.Exception.UDFParserErrorType.UDFBadCPAPRxSetting);

            if (readingRx)
            {
                session.AddEvent(new SettingsChangeEvent(SettingsChangeEventType.CPAP, TimeSpan.Zero, cpapPressure));

                if (fcv > 0)
                {
                    summaryBuilder.RecordSetting(MMAPTypes.CpapPressure, cpapPressure);
                }
            }

            // Move to the start of the reserved block
            eventEnumerator.TryMove(12);

            return modeSettings;
        }

        /// <summary>
        /// Parses the Bi-level mode settings.
        /// </summary>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <param name="therapyMode">The therapy mode.</param>
        /// <param name="modeAttributeCode">The mode attribute code.</param>
        /// <param name="session">The session.</param>
        /// <param name="summaryBuilder">The summary builder.</param>
        /// <param name="fcv">The fcv.</param>
        /// <param name="readingRx">If set to <c>true</c> [reading rx].</param>
        /// <returns>
        /// .
        /// </returns>
        private Dictionary<string, string> ParseBiLevelModeSettings(DataEnumerator eventEnumerator, VentFC0andFC3TherapyModeCodes therapyMode,
            byte modeAttributeCode, TherapySession session, VentFamilyYodaSummaryBuilder summaryBuilder, byte fcv, bool readingRx)
        {
            Dictionary<string, string> modeSettings = new Dictionary<string, string>();

            // The attribute byte is cast without a range check. An unknown value simply matches
            // none of the comparisons below.
            VentFC0andFC3BilevelModeAttributeCodes modeAttribute = (VentFC0andFC3BilevelModeAttributeCodes)modeAttributeCode;

            // EPAP pressure prescription is 2 bytes, 0.1 cmH2O, 4.0 - 25.0 cm H2O (FCV0 cases), 4.0 - 30.0 cm H2O (FCV3 cases).
            // This is the expiratory pressure for Spontaneous mode and expiratory pressure for Timed mode
            float epapPressure = ParseSinglePressureValue(eventEnumerator, modeSettings, "EPAPPressure", 40, 250, TherapyDataContainers.Exception.UDFParserErrorType.UDFBadPSettingRx);

            if (readingRx)
            {
                // HACK: CSeries does not have EPAPStart enum
                session.AddEvent(new SettingsChangeEvent(SettingsChangeEventType.EPAP, TimeSpan.Zero, epapPressure));

                if (fcv > 0)
                {
                    summaryBuilder.RecordSetting(MMAPTypes.ExPressureStart, epapPressure);
                }
            }

            // In Vent FCV 0 cases, Min IPAP is always 4cm, and is common to Spontaneous and Timed.  So we need to throw away that value to prevent it from being added
            // as a Min and Max IPAP setting change events when in S mode. In FCV 0 cases, Timed modes (S with B and ST with B) don't seem to parse Max Pressure correctly,
            // but not important due to tests. Use same code for FCV3 to parse Max IPAP for all modes and throw away for Spontaneous modes. Leaving this code path as a
            // result because removing this code would require throwing of an exception in case of Spontaneous mode.
            // If Spontaneous mode ...
            if (modeAttribute == VentFC0andFC3BilevelModeAttributeCodes.Spontaneous)
            {
                // Throw away the min pressure bytes, it's bogus
                float u1 = ParseSinglePressureValue(eventEnumerator, modeSettings, "IPAPMinPressure", 40, 300, TherapyDataContainers.Exception.UDFParserErrorType.UDFBadIPAPSettingRx);

                if (readingRx)
                {
                    session.AddEvent(new SettingsChangeEvent(SettingsChangeEventType.IPAPMin, TimeSpan.Zero, u1));

                    if (fcv > 0)
                    {
                        summaryBuilder.RecordSetting(MMAPTypes.InspiratoryPressureMin, u1);
                    }
                }
            }
            else
            {
                // IPAP pressure prescription is 2 bytes, 0.1 cmH2O, 4.0 - 25.0 cm H2O (FCV0 cases), 4.0 - 30.0 cm H2O (FCV3 cases)
                // This is the inspiratory pressure for Spontaneous mode and inspiratory pressure for Timed mode
                float ipap = ParseSinglePressureValue(eventEnumerator, modeSettings, "IPAPPressure", 40, 300, TherapyDataContainers.Exception.UDFParserErrorType.UDFBadIPAPSettingRx);

                if (readingRx)
                {
                    session.AddEvent(new SettingsChangeEvent(SettingsChangeEventType.IPAP, TimeSpan.Zero, ipap));

                    if (fcv > 0)
                    {
                        summaryBuilder.RecordSetting(MMAPTypes.InspPressureStart, ipap);
                    }
                }
            }

            // In Spontaneous mode this slot is the maximum IPAP. Otherwise its 2 bytes are
            // skipped, so the layout length stays the same.
            if (modeAttribute == VentFC0andFC3BilevelModeAttributeCodes.Spontaneous)
            {
                float u2 = ParseSinglePressureValue(eventEnumerator, modeSettings, "IPAPMaxPressure", 40, 300, TherapyDataContainers.Exception.UDFParserErrorType.UDFBadMaxIPAPRxSetting);

                if (readingRx)
                {
                    session.AddEvent(new SettingsChangeEvent(SettingsChangeEventType.IPAPMax, TimeSpan.Zero, u2));

                    if (fcv > 0)
                    {
                        summaryBuilder.RecordSetting(MMAPTypes.InspiratoryPressureMax, u2);
                    }
                }
            }
            else
            {
                // Move two bytes (reserved space)
                eventEnumerator.TryMove(2);
            }

            // Allow both Spontaneous and Timed modes to parse Rise Time for FCV0 and FCV3 cases.  Spontaneous Timed with FCV3 had issues and was corrected by
            // allowing Rise Time to have NonVSync parse it as a valid value.  Not important for FCV0 due to tests
            if (modeAttribute != VentFC0andFC3BilevelModeAttributeCodes.BilevelNonVSync)
            {
                // 1 byte, 1 to 6, (S, S with B, ST with B), else N/A
                byte riseTime = eventEnumerator.TryGetNext();
                modeSettings.Add("RiseTime", riseTime.ToString(CultureInfo.InvariantCulture));

                // Rise time must be 1 to 6. The value is stored before the check, even when it is
                // rejected.
                if (riseTime < 1 || riseTime > 6)
                {
                    throw new UdfException("Bad Rise Time Rx setting", TherapyDataContainers.Exception.UDFParserErrorType.UDFBadRiseTimeRxSetting, riseTime);
                }

                // 1 byte, 0 = Off, 1 to 6, else N/A
                byte riseTimeLock = eventEnumerator.TryGetNext();
                modeSettings.Add("RiseTimeLock", riseTimeLock.ToString(CultureInfo.InvariantCulture));

                // Move two bytes (reserved space)
                eventEnumerator.TryMove(2);
            }
            else
            {
                // S/T mode with Rise Timed -> bypass any Flex settings

                //In S-Timed mode, there are 4 bytes of unknown data between Rise Time settings and the Flex settings
                //Move 4 bytes (to Flex settings) and 2 bytes (reserved space)
                eventEnumerator.TryMove(6);

                // 1 byte: 0 = off, 1 = Soft, 2 = Med, 3 = Hard
                byte flexComfort = eventEnumerator.TryGetNext();
                modeSettings.Add("FlexComfort", flexComfort.ToString(CultureInfo.InvariantCulture));

                // Flex must be 0 to 3. Zero means off, and no event is logged for it.
                if (flexComfort > 0x03)
                {
                    throw new UdfException("Bad Flex Comfort Rx setting", TherapyDataContainers.Exception.UDFParserErrorType.UDFBadFlexComfortRxSetting, flexComfort);
                }

                if (flexComfort != 0)
                {
                    if (readingRx)
                    {
                        session.AddEvent(new SettingsChangeEvent(SettingsChangeEventType.Flex_Mode, TimeSpan.Zero, flexComfort));
                        
                        // Record the flex value in the summary builder
                        summaryBuilder.SetFlexSetting (flexComfort);
                    }
                }

                // 1 byte, 0 = Off, 1 to 6, else N/A
                byte flexComfortLock = eventEnumerator.TryGetNext();
                modeSettings.Add("FlexComfortLock", flexComfortLock.ToString(CultureInfo.InvariantCulture));
            }
            
            // Move to the start of the reserved block
            eventEnumerator.TryMoveNext();

            // 1 byte, of interest only for S/T bxB, else N/A
            if (modeAttribute == VentFC0andFC3BilevelModeAttributeCodes.Timed)
            {
                // Get the Target Tidal Volume
                byte ttv = eventEnumerator.CurrentByte;

                // Scale the value
                int targetTidalVolumeScaled = ttv * EXHALED_TIDAL_VOLUME_SCALE;
                modeSettings.Add("TargetTidalVolume", targetTidalVolumeScaled.ToString(CultureInfo.InvariantCulture));

                // Sanity check
                if (ttv < 20 || ttv > 150)
                {
                    throw new UdfException("Bad Target Tidal Volume Rx setting", TherapyDataContainers.Exception.UDFParserErrorType.UDFBadTargetTidalVolumeRxSetting, targetTidalVolumeScaled);
                }

                // Record in the summary accumulator
                if (readingRx && fcv > 0)
                {
                    summaryBuilder.RecordSetting(MMAPTypes.TargetTidalVolume, targetTidalVolumeScaled);
                }
            }

            // Move to the Breath Rate
            eventEnumerator.TryMoveNext();

            // 1 byte, if SComfortMode, then there is a non-zero breath rate. First mode without breath rate is an exception for BR if using FCV0 and FCV3
            if (therapyMode != VentFC0andFC3TherapyModeCodes.BilevelNonVSync)
            {
                // 1 byte, if SC-bxB, this value is a breath rate, else N/A
                // NOTE: for SC-bxB, SC-ST-bxB case, the F3 value is BACKUP RATE, which is irrelevant for this MMAP parser
                byte breathRate = eventEnumerator.CurrentByte;
                modeSettings.Add("BreathRate", breathRate.ToString(CultureInfo.InvariantCulture));

                // Sanity check
                if (breathRate > 30)
                {
                    throw new UdfException("Invalid Breath Rate Rx setting", TherapyDataContainers.Exception.UDFParserErrorType.UDFBadBreathRateRxSetting, breathRate);
                }

                if (readingRx)
                {
                    session.AddEvent(new SettingsChangeEvent(SettingsChangeEventType.BreathRate, TimeSpan.Zero, breathRate));
                    if (fcv > 0)
                    {
                        summaryBuilder.RecordSetting(MMAPTypes.Target_Breath_Rate, breathRate); // Using Target_Breath_Rate for Backup_Rate FC mode.
                    }
                }
            }

            // Move 2 bytes
            eventEnumerator.TryMoveNext();

            // 2 byte, if S-ST, Spont or Timed, the value is inspiratory time, else N/A
            if (therapyMode != VentFC0andFC3TherapyModeCodes.BilevelNonVSync)
            {
                // 1 byte, if S-ST, S-ST-bB, or S, raw value is 1.0 seconds, else N/A
                // NOTE: for SC-bxB, SC-ST-bxB case, the F5 value is IPAP_HIGH_TIME, which is irrelevant for this MMAP parser

                // 1 byte, if S-ST, S-ST-bB, or S, raw value is 1.0 seconds, else N/A
                uint inspiratoryTimeRaw = eventEnumerator.CurrentByte;
                // The raw value is in tenths of a second. For example, 12 gives 1.2 s. Accepted
                // raw values are 5 to 30, that is 0.5 to 3.0 s.
                float inspiratoryTime = (float) Math.Round (inspiratoryTimeRaw * INSPIRATORY_TIME_SCALE, 1);
                modeSettings.Add("InspiratoryTime", inspiratoryTime.ToString(CultureInfo.InvariantCulture));

                // Sanity check
                if (inspiratoryTimeRaw < 5 || inspiratoryTimeRaw > 30)
                {
                    throw new UdfException("Invalid Inspiratory Time Rx setting", UDFParserErrorType.UDFBadInspiratoryTimeRxSetting, inspiratoryTime);
                }
            }

            // Move to the next byte
            eventEnumerator.TryMoveNext();

            // 1 byte
            // Low TV Alarm: TV expressed in units of 10ml, Off is 0
            if (modeAttribute == VentFC0andFC3BilevelModeAttributeCodes.Timed)
            {
                // Get the low TV alarm
                modeSettings.Add("LowTidalVolumeAlarm", eventEnumerator.CurrentByte.ToString(CultureInfo.InvariantCulture));
            }

            return modeSettings;
        }

        /// <summary>
        /// Parses the ramp settings.
        /// </summary>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <param name="therapyMode">The therapy mode.</param>
        /// <returns>
        /// .
        /// </returns>
        private Dictionary<string, string> ParseRampSettings(DataEnumerator eventEnumerator, VentFC0andFC3TherapyModeCodes therapyMode)
        {
            Dictionary<string, string> rampSettings = new Dictionary<string, string>();

            // Get the Ramp Time and see if it's valid
            uint rampTime = eventEnumerator.TryGetNext();
            rampSettings.Add("RampTime", rampTime == 0 ? "Disabled" : rampTime.ToString(CultureInfo.InvariantCulture));

            // If the range is off, or it's not a multiple of 5
            if ((rampTime > 45) || (((rampTime / 5) * 5) != rampTime))
            {
                throw new UdfException("Bad Ramp Time Rx setting", UDFParserErrorType.UDFBadRampTimeRxSetting, rampTime);
            }

            if (rampTime != 0)
            {
                // The upper limit depends on the mode: raw 200 (20.0 cmH2O) for CPAP and raw 300
                // (30.0) otherwise. The 2-byte slot is consumed either way, so the layout stays
                // aligned whether or not a ramp is set.
                ParseSinglePressureValue(eventEnumerator, rampSettings, "RampStartPressure", 40, therapyMode == VentFC0andFC3TherapyModeCodes.Cpap ? 200 : 300, TherapyDataContainers.Exception.UDFParserErrorType.UDFBadRampStartPressureRxSetting);
            }
            else
            {
                // Move to the reserved block
                eventEnumerator.TryMove(2);
            }

            return rampSettings;
        }

        /// <summary>
        /// Parses the humidifier settings as they appear in FCV0 packets.
        /// </summary>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <param name="session">The session.</param>
        /// <param name="summaryBuilder">The summary builder.</param>
        /// <param name="readingRx">If set to <c>true</c> [reading rx].</param>
        /// <returns>
        /// .
        /// </returns>
        /// <exception cref="UdfException">Bad Humidifier Setting Rx setting</exception>
        private static Dictionary<string, string> ParseHumidifierSettingsFCV0(DataEnumerator eventEnumerator,
            TherapySession session, VentFamilyYodaSummaryBuilder summaryBuilder, bool readingRx)
        {
            Dictionary<string, string> humidifierSettings = new Dictionary<string, string>();

            // Get the Humidifier UDF byte.
            byte humidifierRawValue = eventEnumerator.TryGetNext();
            
            // Unpack the values
            bool humidifierPresent = false;
            byte udfHumidifierSetting = 0;
            byte encoreHumidifierSetting = 0;
            UnpackHumidifierSetting(humidifierRawValue, out humidifierPresent, out udfHumidifierSetting, out encoreHumidifierSetting);
            
            humidifierSettings.Add("Humidifier Present", humidifierPresent.ToString(CultureInfo.InvariantCulture));
            humidifierSettings.Add("Humidifier Setting", udfHumidifierSetting.ToString(CultureInfo.InvariantCulture));

            // HACK: Sanity check the value, but don't really add it to the humidifier
            if (humidifierPresent && (udfHumidifierSetting > MAX_HUMIDIFIER_SETTING))
            {
                throw new UdfException("Bad Humidifier Setting Rx setting", UDFParserErrorType.UDFHumidifierSetting, udfHumidifierSetting);
            }

            if (readingRx)
            {
                session.AddEvent(new SettingsChangeEvent(SettingsChangeEventType.HumidifierSetting, TimeSpan.Zero, encoreHumidifierSetting));
                summaryBuilder.SetHumidifierSetting(encoreHumidifierSetting);
            }
            return humidifierSettings;
        }

        /// <summary>
        /// Parses the humidifier settings as they appear in FCV3 packets.
        /// </summary>
        /// <param name="summaryBuilder">The summary builder.</param>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <param name="readingRx">If set to <c>true</c> [reading rx].</param>
        /// <returns>
        /// .
        /// </returns>
        private static Dictionary<string, string> ParseHumidifierSettingsFCV3(VentFamilyYodaSummaryBuilder summaryBuilder, 
            DataEnumerator eventEnumerator, bool readingRx)
        {
            int heatedTubeTemperatureSetting = 0, humidityLevelSetting = 0, humidifierSetting = 0;
            Dictionary<string, string> humidifierSettings = new Dictionary<string, string>();

            // Record the part of the humidification parameters, applicable across all versions of UDF
            if (readingRx)
            {
                // When reading the Rx, the shared extractor decodes the field and opens a
                // humidification period at time zero.
                HumidificationMethod method = HumidificationMethod.Unknown;
                UDFv2ParsingSupport.ExtractHeatedTubeHimidificationFieldForVent(eventEnumerator, out method, out heatedTubeTemperatureSetting, out humidityLevelSetting, out humidifierSetting);
                // Record the humidification setting for this time frame
                summaryBuilder.HumidificationPeriodStarts(TimeSpan.Zero, method, heatedTubeTemperatureSetting, humidityLevelSetting, humidifierSetting);

                humidifierSettings.Add("HumidificationMethod", method.ToString());

                switch (method)
                {
                    case HumidificationMethod.A_5000:
                    case HumidificationMethod.Passover:
                        humidifierSettings.Add("HumidifierSetting", humidifierSetting.ToString(CultureInfo.InvariantCulture));
                    break;

                    case HumidificationMethod.B_5000:
                        humidifierSettings.Add("HeatedTubeSetting", heatedTubeTemperatureSetting.ToString(CultureInfo.InvariantCulture));
                        humidifierSettings.Add("HumidityLevelSetting", humidityLevelSetting.ToString(CultureInfo.InvariantCulture));
                    break;

                    default:
                    break;
                }
            }
            else
            {
                byte firstByte = eventEnumerator.TryGetNext();
                
                // This value is valid only for system one devices
                byte secondByte = eventEnumerator.TryGetNext();
                // Bit 7 of the second byte selects the mode, and bit 6 disables the heated tube.
                // Bits 0 to 2 hold the tube setting, from 0 to 5.
                int systemOneMode = secondByte & 0x80;
                humidifierSettings.Add("HumidifierMode", systemOneMode == 0 ? "SystemOne" : "Classic");

                bool heatedTubeDisabled = (secondByte & 0x40) != 0x00;
                humidifierSettings.Add("HeatedTubeDisable", heatedTubeDisabled.ToString(CultureInfo.InvariantCulture).ToLowerInvariant());

                if (!heatedTubeDisabled)
                {
                    heatedTubeTemperatureSetting = secondByte & 0x07;
                    humidifierSettings.Add("HeatedTubeSetting", heatedTubeTemperatureSetting.ToString(CultureInfo.InvariantCulture));

                    if (heatedTubeTemperatureSetting > MAX_HEATED_TUBE_SETTING)
                    {
                        throw new UdfException("Bad Heated Tube setting", UDFParserErrorType.UDFBadHeatedTubeSetting, heatedTubeTemperatureSetting);
                    }

                    // A tube setting of 0 forces the humidity level to 0. Otherwise the level is
                    // taken from bits 5 to 7 of the first byte and must be 3 or less.
                    if (heatedTubeTemperatureSetting == 0)
                    {
                        humidityLevelSetting = 0;
                    }
                    else
                    {
                        // Get the humidifier level
                        humidityLevelSetting = (firstByte >> 5) & 0x07;
                    }

                    humidifierSettings.Add("HumidityLevelSetting", humidityLevelSetting.ToString(CultureInfo.InvariantCulture));

                    if (humidityLevelSetting > MAX_HUMIDITY_LEVEL_SETTING)
                    {
                        throw new UdfException("Bad Humidity Level setting", UDFParserErrorType.UDFBadHumidityLevelSetting, humidityLevelSetting);
                    }
                }

                // Get the humidifier settings
                humidifierSetting = firstByte & 0x07;
                humidifierSettings.Add("HumidifierSetting", humidifierSetting.ToString(CultureInfo.InvariantCulture));

                if (humidifierSetting > MAX_HUMIDIFIER_SETTING)
                {
                    throw new UdfException("Bad Humidifier setting", UDFParserErrorType.UDFBadHumidifierSetting, humidifierSetting);
                }
            }

            return humidifierSettings;
        }

        /// <summary>
        /// Parses the mask resistance settings.
        /// </summary>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <returns>
        /// .
        /// </returns>
        private static Dictionary<string, string> ParseMaskResistanceSettings(DataEnumerator eventEnumerator)
        {
            Dictionary<string, string> maskSettings = new Dictionary<string, string>();

            // Get the 1 byte value that represents mask of the significance
            byte settingValue = eventEnumerator.TryGetNext();
            bool lockMaskResistanceSetting = (settingValue & 0x80) != 0x00;
            maskSettings.Add("LockMaskResistanceSetting", lockMaskResistanceSetting.ToString(CultureInfo.InvariantCulture).ToLowerInvariant());

            // Bits 4 to 6 give the resistance setting, and bit 7 is the lock.
            int maskResistanceSetting = (settingValue >> 4) & 0x07;
            maskSettings.Add("MaskResistanceSetting", maskResistanceSetting.ToString(CultureInfo.InvariantCulture));

            return maskSettings;
        }

        /// <summary>
        /// Parses the tubing settings.
        /// </summary>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <returns>
        /// .
        /// </returns>
        private static Dictionary<string, string> ParseTubingSettings(DataEnumerator eventEnumerator)
        {
            Dictionary<string, string> tubingSettings = new Dictionary<string, string>();

            // Get the 1 byte value that represents mask of the significance
            byte settingValue = eventEnumerator.TryGetNext();
            bool lockTubingSetting = (settingValue & 0x80) != 0x00;
            tubingSettings.Add("LockTubingTypeSetting", lockTubingSetting.ToString(CultureInfo.InvariantCulture).ToLowerInvariant());

            // The low 7 bits give the tubing type, and bit 7 is the lock.
            int tubingSetting = (settingValue & 0x7F);
            tubingSettings.Add("TubingTypeSetting", tubingSetting.ToString(CultureInfo.InvariantCulture));

            return tubingSettings;
        }

        /// <summary>
        /// Parses the alarm settings.
        /// </summary>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <returns>
        /// .
        /// </returns>
        /// <exception cref="UdfException">
        /// Bad Apnea Alarm Rx setting
        /// or
        /// Bad Patient Disconnect Alarm Rx setting
        /// or
        /// Bad Low Minute Ventilation Alarm Rx setting
        /// </exception>
        private static Dictionary<string, string> ParseAlarmSettings(DataEnumerator eventEnumerator)
        {
            Dictionary<string, string> alarmSettings = new Dictionary<string, string>();

            // Apnea Alarm, in seconds, Off is 0
            byte apneaAlarm = eventEnumerator.TryGetNext();
            alarmSettings.Add("ApneaAlarm", apneaAlarm == 0 ? "OFF" : apneaAlarm.ToString(CultureInfo.InvariantCulture));

            // Range is Off, 10, 20, or 30 seconds
            if (apneaAlarm > 30 || (apneaAlarm / 10) * 10 != apneaAlarm)
            {
                throw new UdfException("Bad Apnea Alarm Rx setting", UDFParserErrorType.UDFBadApneaAlarmRxSetting, apneaAlarm);
            }

            // Patient Disconnect Alarm (PDA), in seconds, Off is 0, Only for Hospital devices: FCV0 and FCV3 cases
            byte pda = eventEnumerator.TryGetNext();
            alarmSettings.Add("PatientDisconnectAlarm", pda == 0 ? "OFF" : pda.ToString(CultureInfo.InvariantCulture));

            // Accepted values are 0 (off), 15 and 60. Anything else throws.
            if (pda != 0x00 && pda != 0x0F && pda != 0x3C)
            {
                throw new UdfException("Bad Patient Disconnect Alarm Rx setting", UDFParserErrorType.UDFBadPatientDisconnectAlarmRx, pda);
            }

            // Low MV Alarm (LMA), expressed in absolute liters with 2 sig figures per minute.  0.67 would be 067.  Off is 0
            byte lma = eventEnumerator.TryGetNext();
            alarmSettings.Add("LowMinuteVentilationAlarm", lma == 0 ? "OFF" : lma.ToString(CultureInfo.InvariantCulture));

            // And now sanity check the LMA setting, 0.0 to 9.9
            if (lma > 99)
            {
                throw new UdfException("Bad Low Minute Ventilation Alarm Rx setting", UDFParserErrorType.UDFBadLowMinuteVentilationAlarmRx, lma);
            }

            return alarmSettings;
        }

        /// <summary>
        /// Composes the encore therapy mode.
        /// </summary>
        /// <param name="therapyMode">The therapy mode.</param>
        /// <param name="modeAttributeCode">The mode attribute code.</param>
        /// <returns>
        /// .
        /// </returns>
        /// <exception cref="UdfException">
        /// Bad Mode Attribute Rx value
        /// or
        /// Bad Mode Attribute Rx value
        /// or
        /// Bad Mode Attribute Rx value
        /// or
        /// Bad Mode Attribute Rx value
        /// or
        /// Bad Therapy Mode Rx value
        /// </exception>
        private static TherapyModes ComposeEncoreTherapyMode(VentFC0andFC3TherapyModeCodes therapyMode, byte modeAttributeCode)
        {
            TherapyModes encoreMode = TherapyModes.Unknown;

            // The therapy mode and the attribute together select one output mode. Any pairing not
            // listed here throws.
            switch (therapyMode)
            {
                case VentFC0andFC3TherapyModeCodes.Cpap:
                    {
                        encoreMode = TherapyModes.CPAP;
                        break;
                    }

                case VentFC0andFC3TherapyModeCodes.BilevelNonVSync:
                    {
                        switch ((VentFC0andFC3BilevelModeAttributeCodes)modeAttributeCode)
                        {
                            case VentFC0andFC3BilevelModeAttributeCodes.Spontaneous:
                                {
                                    encoreMode = TherapyModes.S;
                                    break;
                                }
                            case VentFC0andFC3BilevelModeAttributeCodes.Timed:
                                {
                                    encoreMode = TherapyModes.ST;
                                    break;
                                }
                            case VentFC0andFC3BilevelModeAttributeCodes.Fixed:
                                {
                                    encoreMode = TherapyModes.VCV;
                                    break;
                                }
                            default:
                                {
                                    throw new UdfException("Bad Mode Attribute Rx value", UDFParserErrorType.UDFBadModeAttributeRxSetting, modeAttributeCode);
                                }
                        }
                        break;
                    }

                case VentFC0andFC3TherapyModeCodes.BilevelVSync:
                    {
                        switch ((VentFC0andFC3BilevelModeAttributeCodes)modeAttributeCode)
                        {
                            case VentFC0andFC3BilevelModeAttributeCodes.Spontaneous:
                                {
                                    encoreMode = TherapyModes.S_b;
                                    break;
                                }
                            case VentFC0andFC3BilevelModeAttributeCodes.Timed:
                                {
                                    encoreMode = TherapyModes.ST_b;
                                    break;
                                }
                            case VentFC0andFC3BilevelModeAttributeCodes.Fixed:
                                {
                                    encoreMode = TherapyModes.VAPS;
                                    break;
                                }
                            default:
                                {
                                    throw new UdfException("Bad Mode Attribute Rx value", UDFParserErrorType.UDFBadModeAttributeRxSetting, modeAttributeCode);
                                }
                        }
                        break;
                    }

                case VentFC0andFC3TherapyModeCodes.BilevelSComfortModes:
                    {
                        switch ((VentFC0andFC3BilevelModeAttributeCodes)modeAttributeCode)
                        {
                            case VentFC0andFC3BilevelModeAttributeCodes.Spontaneous:
                            {
                                encoreMode = TherapyModes.SComfort;
                                break;
                            }
                            case VentFC0andFC3BilevelModeAttributeCodes.Timed:
                            {
                                encoreMode = TherapyModes.SC_b;
                                break;
                            }
                            case VentFC0andFC3BilevelModeAttributeCodes.Fixed:
                            {
                                encoreMode = TherapyModes.SC_FB;
                                break;
                            }
                            default:
                            {
                                throw new UdfException("Bad Mode Attribute Rx value", UDFParserErrorType.UDFBadModeAttributeRxSetting, modeAttributeCode);
                            }
                        }
                        break;
                    }

                case VentFC0andFC3TherapyModeCodes.BilevelSComfortPlusModes:
                    {
                        switch ((VentFC0andFC3BilevelModeAttributeCodes)modeAttributeCode)
                        {
                            case VentFC0andFC3BilevelModeAttributeCodes.Spontaneous:
                            {
                                encoreMode = TherapyModes.SComfortPlus;
                                break;
                            }
                            case VentFC0andFC3BilevelModeAttributeCodes.Timed:
                            {
                                encoreMode = TherapyModes.SC_ST_b;
                                break;
                            }
                            case VentFC0andFC3BilevelModeAttributeCodes.Fixed:
                            {
                                encoreMode = TherapyModes.SC_ST_FB;
                                break;
                            }
                            default:
                            {
                                throw new UdfException("Bad Mode Attribute Rx value", UDFParserErrorType.UDFBadModeAttributeRxSetting, modeAttributeCode);
                            }
                        }
                        break;
                    }

                default:
                    {
                        // Bad profile value
                        throw new UdfException("Bad Therapy Mode Rx value", UDFParserErrorType.UDFUnknownTherapyMode, therapyMode);
                    }
            }
            return encoreMode;
        }

        /// <summary>
        /// Unpacks the humidifier raw byte into the present and humidifier setting as used by this parser.
        /// </summary>
        /// <param name="humidifierRawByte">The humidifier raw byte.</param>
        /// <param name="humidifierPresent">if set to <c>true</c> [humidifier present].</param>
        /// <param name="udfHumidifierSetting">The UDF humidifier setting.</param>
        /// <param name="encoreHumidifierSetting">The encore humidifier setting.</param>
        private static void UnpackHumidifierSetting(byte humidifierRawByte, 
            out bool humidifierPresent, out byte udfHumidifierSetting, out byte encoreHumidifierSetting)
        {
            humidifierPresent = ((humidifierRawByte & 0x80) != 0x00);
            // The top bit is the presence flag, and the low 7 bits are the raw setting.
            udfHumidifierSetting = (byte)(humidifierRawByte & 0x7F);

            if (!humidifierPresent)
            {
                encoreHumidifierSetting = 0;
            }
            else
            {
                // When a humidifier is present, a setting of 0 is stored as 7 for the session
                // event and the summary. When no humidifier is present, the setting is 0 whatever
                // the low bits hold.
                encoreHumidifierSetting = (udfHumidifierSetting != 0) ? udfHumidifierSetting : (byte)7;
            }
        }
        
        /// <summary>
        /// Parses the <see cref="UDFPacket" />s that hold
        /// time-binned profile data from Yoda family 
        /// therapy devices.
        /// </summary>
        /// <param name="packet">The packet.</param>
        /// <param name="session">The session.</param>
        /// <exception cref="UdfException">
        /// Unexpected Vent family content version:  + fcv.ToString()
        /// or
        /// Could not find patient connection matching periodic packet connect time
        /// or
        /// Could not find summary builder for session  + session.SessionID.ToString()
        /// </exception>
        public void ParseSuperComplianceDetailsPacket(UDFv2PeriodicPacket packet, TherapySession session)
        {
            byte fcv = packet.FamilyContentVersion;

            if (fcv == 0 || fcv == 3)
            {
                // The sizes of the various fields packed in the packet
                uint[] fieldSizes = new uint[14] { 2, 2, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 };

                // Validate the packet
                UDFv2ParsingSupport.ValidatePeriodicPacket(packet, session, true, 1, 14, fieldSizes);

                // Check if we have actual data to parse
                if (packet.NumberOfDataRecords > 0)
                {
                    // Get an enumerator for moving over the raw profileData
                    DataEnumerator dataEnumerator = new DataEnumerator(packet.RawUDFData, packet.PayloadStart, packet.PayloadLength);

                    // Record events
                    List<DeviceEvent> thisPacketTherapyEvents = new List<DeviceEvent>();
                    // The session start comes from the compliance packet. A details packet for a
                    // later connection therefore begins at a positive offset.
                    DateTime packetStartTime = Encore.Utilities.Conversions.CtimeStructureToDateTime((packet as UDFSessionPacket).TimeStamp);
                    TimeSpan relativeProfileTime = packetStartTime - session.SessionStartTime;

                    // Create a temporary builder for dynamic parameters
                    VentFamilyYodaSummaryBuilder currentSummaryBuilder = new VentFamilyYodaSummaryBuilder(session);

                    // Get the device specific data
                    YodaTherapyData deviceSpecificData = session.DeviceSpecificTherapySessionData as YodaTherapyData;
                    // The packet start must fall within one second, either way, of a connection
                    // start recorded from the compliance packet. The mask time that limits
                    // sampling comes from that connection.
                    PatientConnection thisConnection = session.PatientConnections.Find (x => (x.ConnectionStart - packetStartTime).TotalSeconds <= 1.0 && (x.ConnectionStart - packetStartTime).TotalSeconds >= -1.0);
                    if(thisConnection == null)
                    {
                        throw new UdfException(string.Format("Could not find patient connection matching periodic packet connect time for Session : {0}, PacketStartTime : {1} ", session.SessionID.ToString(), packetStartTime), TherapyDataContainers.Exception.UDFParserErrorType.UDFUnknownConnectionStats, packetStartTime);
                    }
                    // The fractional part of the connection duration is dropped here.
                    uint mask_time_remaining = (uint)thisConnection.ConnectionDuration.TotalSeconds;

                    // Variable to store current sampling rate
                    uint currentSamplingRate = packet.SecondsPerDataRecord;

                    // Handle all the data records in this packet
                    for (int r = 0; r < packet.NumberOfDataRecords; r++)
                    {
                        // Create a raw event for this profile sample
                        RawEvent rawEvent = new RawEvent("Profile Sample " + r.ToString());

                        // When the connection has less time left than one record covers, this
                        // record only counts the remaining seconds. With a 250 s connection and 60
                        // s records, the weights run 60, 60, 60, 60, 10, and then 0 for any
                        // further records. Every accumulator below is multiplied by
                        // currentSamplingRate, so the summary is weighted by the time the mask was
                        // actually connected.
                        if (mask_time_remaining < packet.SecondsPerDataRecord)
                        {
                            currentSamplingRate = mask_time_remaining;
                        }
                        
                        // Reduce the total mask time
                        mask_time_remaining -= currentSamplingRate;

                        // Compute the abosulte time of this record
                        TimeSpan timeOffsetFromSessionStart = relativeProfileTime + TimeSpan.FromSeconds(currentSamplingRate);
                        rawEvent.Data.Add("TimeOffsetFromSessionStart", timeOffsetFromSessionStart.ToString());
                        rawEvent.Data.Add("AbsoluteTime", (session.SessionStartTime + timeOffsetFromSessionStart).ToString());

                        // For CPAP and AutoSet, there's a single pressure, for BL there are three pressures; respiratory, inspiratory and expiratory
                        if (TherapyModeUtilities.IsSinglePressureMode(session.TherapyMode))
                        {
                            if (fcv == 0)
                            {
                                // HACK: We should use InspiratorySwing for IPAP (arterial pressure - fixed upper airway pressure)
                                // Since Yoda we don't have IPAP anymore.
                                float averageInspiratoryPressure = ParseSinglePressureValue(dataEnumerator, rawEvent.Data, "Average IPAP", 0, 3000, UDFParserErrorType.UDFBadPressureRxSetting);
                                currentSummaryBuilder.IpapAccumulator += averageInspiratoryPressure * currentSamplingRate;

                                float averagePressure = ParseSinglePressureValue(dataEnumerator, rawEvent.Data, "Average CPAP", 0, 3000, UDFParserErrorType.UDFBadPressureRxSetting);
                                thisPacketTherapyEvents.Add(new PressureChangeEvent(PressureChangeEventType.Single_Pressure, relativeProfileTime, averagePressure));
                                currentSummaryBuilder.EpapAccumulator += averagePressure * currentSamplingRate;
                            }
                            else
                            {
                                // FCV3
                                float averagePressure = ParseSinglePressureValue(dataEnumerator, rawEvent.Data, "Average CPAP", 0, 3000, UDFParserErrorType.UDFBadPressureRxSetting);
                                thisPacketTherapyEvents.Add(new PressureChangeEvent(PressureChangeEventType.Single_Pressure, relativeProfileTime, averagePressure));

                                // Add to the pressure accumulator
                                currentSummaryBuilder.CpapAccumulator += averagePressure * currentSamplingRate;

                                // HACK: We should use InspiratorySwing for IPAP (arterial pressure - fixed upper airway pressure)
                                // Since Yoda we don't have IPAP anymore.
                                dataEnumerator.TryMove(2);
                            }
                        }
                        else
                        {
                            float averageInspiratoryPressure = ParseSinglePressureValue(dataEnumerator, rawEvent.Data, "Average IPAP", 0, 3000, UDFParserErrorType.UDFBadInspiratoryPressureRxSetting);
                            thisPacketTherapyEvents.Add(new PressureChangeEvent(PressureChangeEventType.Ipap, relativeProfileTime, averageInspiratoryPressure));

                            // Add to the inspiratory pressure accumulator
                            currentSummaryBuilder.IpapAccumulator += averageInspiratoryPressure * currentSamplingRate;

                            float averageExpiratoryPressure = ParseSinglePressureValue(dataEnumerator, rawEvent.Data, "Average EPAP", 0, 3000, UDFParserErrorType.UDFBadInspiratoryPressureRxSetting);

                            thisPacketTherapyEvents.Add(new PressureChangeEvent(PressureChangeEventType.Epap, relativeProfileTime, averageExpiratoryPressure));

                            // Add to the expiratory pressure accumulator
                            currentSummaryBuilder.EpapAccumulator += averageExpiratoryPressure * currentSamplingRate;
                        }

                        byte totalLeak = dataEnumerator.TryGetNext();
                        rawEvent.Data.Add("Total Leak", totalLeak.ToString());

                        thisPacketTherapyEvents.Add(new FlowEvent(FlowEventType.TotalLeak, relativeProfileTime, totalLeak));
                        currentSummaryBuilder.TotalLeakAccumulator += totalLeak * currentSamplingRate;

                        // The raw value is in units of 10 ml. For example, 45 gives 450 ml.
                        int exhaledTidalVolume = dataEnumerator.TryGetNext() * EXHALED_TIDAL_VOLUME_SCALE; // Raw value is in 10ml scale
                        rawEvent.Data.Add("Exhaled Tidal Vol", exhaledTidalVolume.ToString());

                        thisPacketTherapyEvents.Add(new FlowEvent(FlowEventType.ExhaledTidalVolume, relativeProfileTime, exhaledTidalVolume));
                        currentSummaryBuilder.ExhaledTidalVolumeAccumulator += exhaledTidalVolume * currentSamplingRate;

                        byte peakInspiratoryFlow = dataEnumerator.TryGetNext();
                        rawEvent.Data.Add("Peak Inspiratory Flow", peakInspiratoryFlow.ToString());

                        thisPacketTherapyEvents.Add(new FlowEvent(FlowEventType.PeakInspiratoryFlow, relativeProfileTime, peakInspiratoryFlow));
                        currentSummaryBuilder.PeakInspiratoryPatientFlowAccumulator += peakInspiratoryFlow * currentSamplingRate;

                        // Percentage of triggered breaths
                        byte patientInitiatedBreaths = dataEnumerator.TryGetNext();
                        rawEvent.Data.Add("Pct of Triggered Breaths", patientInitiatedBreaths.ToString());

                        thisPacketTherapyEvents.Add(new FlowEvent(FlowEventType.PercentTriggeredBreath, relativeProfileTime, patientInitiatedBreaths));
                        currentSummaryBuilder.PercentOfPatientTriggeredBreathsAccumulator += patientInitiatedBreaths * currentSamplingRate;

                        byte breathRate = dataEnumerator.TryGetNext();
                        rawEvent.Data.Add("Breath Rate", breathRate.ToString());

                        thisPacketTherapyEvents.Add(new FlowEvent(FlowEventType.BreathRate, relativeProfileTime, breathRate));
                        currentSummaryBuilder.BreathRateAccumulator += breathRate * currentSamplingRate;

                        byte pctTiTot = dataEnumerator.TryGetNext();
                        rawEvent.Data.Add("Pct of TiTot", pctTiTot.ToString());

                        thisPacketTherapyEvents.Add(new FlowEvent(FlowEventType.PercentTiTot, relativeProfileTime, pctTiTot));
                        currentSummaryBuilder.PercentTiTotAccumulator += pctTiTot * currentSamplingRate;

                        byte alarmFlags = dataEnumerator.TryGetNext();
                        rawEvent.Data.Add("AlarmFlags", "0x" + alarmFlags.ToString("X2"));

                        // Each set bit in the alarm byte adds its own event. One record can
                        // therefore produce several alarm events at the same time.
                        foreach (var kvp in this.alarmsDictionary)
                        {
                            if ((alarmFlags & kvp.Key) != 0)
                            {
                                thisPacketTherapyEvents.Add(new TherapyEvent(kvp.Value, relativeProfileTime));                            
                            }
                        }

                        // Get minute ventilation
                        byte minuteVentilation = dataEnumerator.TryGetNext();
                        rawEvent.Data.Add("Minute Ventilation", minuteVentilation.ToString());

                        thisPacketTherapyEvents.Add(new FlowEvent(FlowEventType.MinuteVentilation, relativeProfileTime, minuteVentilation));
                        currentSummaryBuilder.MinuteVentilationAccumulator += minuteVentilation * currentSamplingRate;

                        // FCV-conditional fields, resistance absent in FCV0, present in FCV3
                        if (fcv == 0)
                        {
                            // Get the Central Apnea Count
                            byte apneaCount = dataEnumerator.TryGetNext();
                            if (!deviceSpecificData.DeviceSupportsAHI)
                            {
                                if (apneaCount > 0)
                                {
                                    thisPacketTherapyEvents.Add(new TherapyEvent(TherapyEventType.Apnea, relativeProfileTime, apneaCount));
                                }

                                currentSummaryBuilder.ApneaCount += apneaCount;

                                rawEvent.Data.Add("Apnea Event Count", apneaCount.ToString());
                            }
                        }

                        // Get the Hypopnea Count
                        byte hypopneaCount = dataEnumerator.TryGetNext();
                        // The next three counts are always read to keep the position. They are
                        // counted only when AHI is supported.
                        if (deviceSpecificData.DeviceSupportsAHI)
                        {
                            if (hypopneaCount > 0)
                            {
                                thisPacketTherapyEvents.Add(new TherapyEvent(TherapyEventType.Hypopnea, relativeProfileTime, hypopneaCount));
                            }

                            currentSummaryBuilder.HypopneaCount += hypopneaCount;

                            rawEvent.Data.Add("Hypopnea Count", hypopneaCount.ToString());
                        }

                        // Get the Clear Airway Apneea Count
                        byte clearAirwayApneaCount = dataEnumerator.TryGetNext();
                        if (deviceSpecificData.DeviceSupportsAHI)
                        {
                            if (clearAirwayApneaCount > 0)
                            {
                                thisPacketTherapyEvents.Add(new TherapyEvent(TherapyEventType.CAApnea, relativeProfileTime, clearAirwayApneaCount));
                            }

                            currentSummaryBuilder.ClearAirwayApneaCount += clearAirwayApneaCount;

                            rawEvent.Data.Add("CA Count", clearAirwayApneaCount.ToString());
                        }

                        // Get the Obstructed Airway Apneea Count
                        byte obstructedAirwayApneaCount = dataEnumerator.TryGetNext();
                        if (deviceSpecificData.DeviceSupportsAHI)
                        {
                            if (obstructedAirwayApneaCount > 0)
                            {
                                thisPacketTherapyEvents.Add(new TherapyEvent(TherapyEventType.ObstructedAirwayApneaDetected, relativeProfileTime, obstructedAirwayApneaCount));
                            }

                            currentSummaryBuilder.ObstructedAirwayApneaCount += obstructedAirwayApneaCount;

                            rawEvent.Data.Add("OA Count", obstructedAirwayApneaCount.ToString());
                        }

                        // Get the Unintentional Leak, FCV3 only
                        if (fcv > 0)
                        {
                            byte unintentionalLeak = dataEnumerator.TryGetNext();
                            rawEvent.Data.Add("Unintentional Leak", unintentionalLeak.ToString());

                            thisPacketTherapyEvents.Add(new FlowEvent(FlowEventType.UnintentionalLeak, relativeProfileTime, unintentionalLeak));
                            currentSummaryBuilder.UnintentionalLeakAccumulator += unintentionalLeak * currentSamplingRate;
                        }

                        // Add this event to the packet if it's not null
                        if (rawEvent != null)
                        {
                            packet.RawEvents.Add(rawEvent);
                        }

                        // Update the relative time since the last profile
                        relativeProfileTime += TimeSpan.FromSeconds(packet.SecondsPerDataRecord);
                        // This is the sum of all weights. It is the divisor that turns the
                        // weighted accumulators into averages, so it must grow by exactly the same
                        // factor used above.
                        currentSummaryBuilder.TimeWeightedSampleCounter += currentSamplingRate;
                    }
                    
                    // Get the summary builder associated w/ this session and make sure it's valid
                    VentFamilyYodaSummaryBuilder summaryBuilder = null;
                    // The builder is registered by ParseSuperComplianceEventPacket. The compliance
                    // packet for this session must therefore be parsed before its details packets,
                    // or this lookup fails and throws.
                    this.summaryBuilders.TryGetValue(session.SessionID, out summaryBuilder);

                    if (summaryBuilder == null)
                    {
                        throw new UdfException("Could not find summary builder for session " + session.SessionID.ToString(), UDFParserErrorType.UDFUnexpectedVentFCV, null);
                    }

                    // Merge the current temporary builder w/ the one for this session
                    summaryBuilder.Merge(currentSummaryBuilder);

                    // Add the therapy events to the session
                    session.EventLog.AddRange(thisPacketTherapyEvents);
                   
                    // If there is actual therapy change data, mark that the session has such data
                    if (packet.NumberOfDataRecords > 0)
                    {
                        // This marks that the session has received detail records. Packets with no
                        // records never set it.
                        deviceSpecificData.ContainsSuperComplianceDetailsContent = true;
                    }
                }
            }
            else
            {
                // Unexpected FCV
                throw new UdfException("Unexpected Vent family content version:  " + fcv.ToString(), UDFParserErrorType.UDFUnexpectedVentFCV, null);
            }
        }

        /// <summary>
        /// Parses the vent only error log packet.
        /// </summary>
        /// <param name="eventPacket">The event packet.</param>
        /// <returns>
        /// .
        /// </returns>
        public List<DeviceDiagnostic> ParseVentilatorErrorLogPacket(UDFv2EventPacket eventPacket)
        {
            List<DeviceDiagnostic> deviceDiagnostics = new List<DeviceDiagnostic>();

            // Get an enumerator for moving over the raw UDF data packet
            DataEnumerator eventEnumerator = new DataEnumerator(eventPacket.RawUDFData, UDFv2EventPacket.PayloadStart, eventPacket.PayloadLength);

            // Keep reading alarm events until end of packet payload
            while (eventEnumerator.MoveNext())
            {
                // Relative time to device alarm.  Absolute 32 bit ctime is used for only Vent event alarms.
                DateTime alarmTime = Encore.Utilities.Conversions.CtimeStructureToDateTime(this.byteManipulator.TryFourByte(eventEnumerator));
                // This moves past the last timestamp byte so that the 2-byte alarm ID is read
                // next.
                eventEnumerator.TryMoveNext();

                // Get the 2-byte alarm ID
                ushort alarmId = (ushort)this.byteManipulator.TryTwoByte(eventEnumerator);

                // Create a raw event for this alarm
                RawEvent rawEvent = new RawEvent("Event 0x" + alarmId.ToString("X2"));

                rawEvent.Data.Add("Time Stamp", alarmTime.ToString());

                // Get the 1-byte device level length and encryption flag byte
                byte encLenByte = eventEnumerator.TryGetNext();

                // Extract the encryption flag
                bool encrypted = ((encLenByte & 0x80) != 0x00);
                rawEvent.Data.Add("Encrypted", encrypted.ToString().ToLower());

                // Extract the 7-bit length of the text 
                int deviceLevelStringLength = encLenByte & 0x7F;
                rawEvent.Data.Add("Length", deviceLevelStringLength.ToString());

                // This is the starting shift for scrambled text. It is declared inside the loop,
                // so each alarm starts over at 7.
                int shiftIndex = 0x07;

                // Read all the bytes
                byte[] diagnosticMessageBytes = new byte[deviceLevelStringLength];

                for (int c = 0; c < deviceLevelStringLength; c++)
                {
                    byte currentByte = eventEnumerator.TryGetNext();

                    // Need to unscramble 
                    if (!encrypted)
                    {
                        diagnosticMessageBytes[c] = currentByte;
                    }
                    else
                    {
                        // Encrypted text is unscrambled by subtracting a shift that starts at 7
                        // and grows by 3 for each byte: 7, 10, 13 and so on. Byte arithmetic wraps
                        // modulo 256. The shift is reset for every alarm record.
                        diagnosticMessageBytes[c] = (byte)(currentByte - shiftIndex);
                        shiftIndex += 3;
                    }

                    // Clear any control characters, unprintable ones are replaced with a '?'
                    diagnosticMessageBytes[c] = ((diagnosticMessageBytes[c] > 31) && (diagnosticMessageBytes[c] < 127)) ? diagnosticMessageBytes[c] : (byte)'?';
                }

                rawEvent.Data.Add("Message", Encoding.ASCII.GetString(diagnosticMessageBytes).Replace("\0", ""));

                // Create a deciveice diagnostic container based on the info parsed
                DeviceDiagnostic deviceDiagnostic = new DeviceDiagnostic(DeviceDiagnosticCategory.VentilatorError, alarmId, alarmTime, diagnosticMessageBytes);

                deviceDiagnostics.Add(deviceDiagnostic);

                // Add to events collection
                eventPacket.RawEvents.Add(rawEvent);
            }

            return deviceDiagnostics;
        }

        /// <summary>
        /// Parses the set configuration request packet.
        /// </summary>
        /// <param name="packet">The packet.</param>
        /// <param name="fcv">The fcv.</param>
        public void ParseSetConfigRequestPacket(UDFPacket packet, byte fcv)
        {
            UDFv2SetConfigRequestPacket setConfigRequestPacket = packet as UDFv2SetConfigRequestPacket;

            // Get an enumerator for moving over the raw UDF data packet
            DataEnumerator dataEnumerator = new DataEnumerator(setConfigRequestPacket.RawUDFData, UDFv2SetConfigRequestPacket.PayloadStart, setConfigRequestPacket.PayloadLength);

            // 1 byte, identifies whether this 'config' packet is one of five for Vent: Prescription, Ramp, Humidifier, Alarm or Temp Monitor Alarm
            setConfigRequestPacket.ConfigurationParameter = dataEnumerator.TryGetNext();

            // Values not in the enum become -1. They match no case, so the packet is left with no
            // raw event.
            VentFC0ConfigurationParameters vyConfigParameter = (VentFC0ConfigurationParameters)(-1);
            if (Enum.IsDefined(typeof(VentFC0ConfigurationParameters), setConfigRequestPacket.ConfigurationParameter))
            {
                vyConfigParameter = (VentFC0ConfigurationParameters)Enum.ToObject(typeof(VentFC0ConfigurationParameters), setConfigRequestPacket.ConfigurationParameter);
            }

            switch (vyConfigParameter)
            {
                case VentFC0ConfigurationParameters.Prescription:
                    // Create a raw event for this block of prescriptions
                    RawEvent rawEventPrescription = new RawEvent("PrescriptionSettings");

                    setConfigRequestPacket.RawEvents.Add(rawEventPrescription);

                    // 1 byte, unknown, always seems to be 13
                    // Move to the start of the Rx settings
                    dataEnumerator.TryMoveNext();

                    // Parse the Rx settings
                    Dictionary<string, string> rxSettingsDictionary = this.ParsePrescriptionBlock(null, dataEnumerator, null, fcv, false);

                    // Add these Rx settings to the raw event
                    Merge(rxSettingsDictionary, rawEventPrescription.Data);

                    break;
            }
        }

        /// <summary>
        /// Merges source entries into destination entries
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="destination">The destination.</param>
        private static void Merge(Dictionary<string, string> source, Dictionary<string, string> destination)
        {
            // A null source or destination is silently ignored.
            if ((source != null) && (destination != null))
            {
                foreach (KeyValuePair<string, string> kvp in source)
                {
                    // The first value for a key wins. Entries from later blocks never overwrite a
                    // key that an earlier block already wrote.
                    if (!destination.ContainsKey(kvp.Key))
                    {
                        destination.Add(kvp.Key, kvp.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Reads in from the enumerator a pressure value and adds it to the settings dictionary with the specified setting name,
        /// if the values are within the specified min and max pressure ranges.
        /// </summary>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <param name="settings">The settings.</param>
        /// <param name="settingName">Name of the setting.</param>
        /// <param name="minPressure">The minimum pressure.</param>
        /// <param name="maxPressure">The maximum pressure.</param>
        /// <param name="error">The error.</param>
        /// <returns></returns>
        /// <exception cref="UdfException">Bad Pressure value</exception>
        private float ParseSinglePressureValue(DataEnumerator eventEnumerator, Dictionary<string, string> settings,
            string settingName, int minPressure, int maxPressure, UDFParserErrorType error)
        {
            // This helper moves forward before reading, so callers leave the enumerator on the
            // byte just before the pressure field.
            eventEnumerator.TryMoveNext();

            uint pressureValueRaw = this.byteManipulator.TryTwoByte(eventEnumerator);
            // The raw value is in tenths of cmH2O. For example, raw 125 gives 12.5. Rounding to
            // one decimal removes float noise from the 0.1 scale.
            float pressureValueScaled = (float)Math.Round (pressureValueRaw * PRESSURE_SCALE, 1);
            // The value is added before the range check, so a rejected value is still present in
            // the settings when the exception is thrown. Dictionary.Add throws if settingName is
            // already there.
            settings.Add(settingName, pressureValueScaled.ToString());

            // The limits are compared against the raw tenths, so 40 to 200 means 4.0 to 20.0
            // cmH2O.
            if (pressureValueRaw < minPressure || pressureValueRaw > maxPressure)
            {
                throw new UdfException("Bad Pressure value", error, pressureValueScaled);
            }

            return pressureValueScaled;
        }
    }
}
