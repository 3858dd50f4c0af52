namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv2
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    using CalveLin.TherapyDataContainers;
    using CalveLin.TherapyDataContainers.DataParsing;
    using CalveLin.TherapyDataContainers.DataParsing.Common;
    using CalveLin.TherapyDataContainers.DataParsing.UDF;
    using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2;
    using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
    using CalveLin.TherapyDataContainers.Exception;
    using CalveLin.TherapyDataContainers.PTD;
    using CalveLin.TherapyDataContainers.PTD.Events;
    using CalveLin.TherapyDataContainers.Utilities;

    using Encore.Utilities;

    /// <summary>
    /// This class parses data for for the Vent family of products (System One Merlin).
    /// </summary>
    public class VentFamilyMerlinParser
    {
        /// <summary>
        /// Pressure scale, in cmH2O.
        /// </summary>
        private const float PRESSURE_SCALE = 0.01F;

        /// <summary>
        /// Inspiratory time scale, in seconds.
        /// </summary>
        private const float INSPIRATORY_TIME_SCALE = 0.1F;

        /// <summary>
        /// AVAPS rate scale, in L / min.
        /// </summary>
        private const float AVAPS_RATE_SCALE = 0.01F;

        /// <summary>
        /// Leak scaling, in L / min.
        /// </summary>
        private const float LEAK_SCALE = 0.1F;

        /// <summary>
        /// Inspiratory flow scaling, in L / min.
        /// </summary>
        private const float PEAK_INSPIRATORY_FLOW_SCALE = 0.1F;

        /// <summary>
        /// Minute ventilation scale, in L / min.
        /// </summary>
        private const float MINUTE_VENTILATION_SCALE = 0.1F;

        /// <summary>
        /// Flow trigger sensitivity scale.
        /// </summary>
        private const float FLOW_TRIGGER_SENSITIVITY_SCALE = 0.1F;

        /// <summary>
        /// Resolution for flow trigger sensitivity settings.
        /// </summary>
        private const int FLOW_TRIGGER_SENSITIVITY_SCALE_RESOLUTION = 10;

        /// <summary>
        /// Minimum generally allowed flow trigger sensitivity.
        /// </summary>
        private const int MIN_FLOW_TRIGGER_SENSITIVITY = 10;
        
        /// <summary>
        /// Maximum generally allowed flow trigger sensitivity.
        /// </summary>
        private const int MAX_FLOW_TRIGGER_SENSITIVITY = 90;

        /// <summary>
        /// Minimum generally allowed flow cycle sensitivity.
        /// </summary>
        private const int MIN_FLOW_CYCLE_SENSITIVITY = 10;

        /// <summary>
        /// Maximum generally allowed flow cycle sensitivity.
        /// </summary>
        private const int MAX_FLOW_CYCLE_SENSITIVITY = 90;

        /// <summary>
        /// Minimum CPAP pressure.
        /// </summary>
        private const int MIN_CPAP_PRESSURE = 400;

        /// <summary>
        /// Maximum CPAP pressure.
        /// </summary>
        private const int MAX_CPAP_PRESSURE = 2000;

        /// <summary>
        /// Minimum EPAP pressure.
        /// </summary>
        private const int MIN_EPAP_PRESSURE = 400;

        /// <summary>
        /// Maximum EPAP pressure.
        /// </summary>
        private const int MAX_EPAP_PRESSURE = 2500;

        /// <summary>
        /// Minimum IPAP pressure.
        /// </summary>
        private const int MIN_IPAP_PRESSURE = 400;

        /// <summary>
        /// Maximum IPAP pressure for FCV 1.
        /// </summary>
        private const int MAX_IPAP_PRESSURE_FCV1 = 3000;

        /// <summary>
        /// Maximum IPAP pressure for FCV 2.
        /// </summary>
        private const int MAX_IPAP_PRESSURE_FCV2 = 4000;

        /// <summary>
        /// Minimum rise time setting.
        /// </summary>
        private const int MIN_RISETIME = 1;

        /// <summary>
        /// Maximum rise time setting.
        /// </summary>
        private const int MAX_RISETIME = 6;

        /// <summary>
        /// Maximum Flex Comfort setting.
        /// </summary>
        private const int MAX_FLEX_COMFORT = 3;

        /// <summary>
        /// Minimum AVAPS target tidal volume.
        /// </summary>
        private const int MIN_TARGET_TIDAL_VOLUME = 200;

        /// <summary>
        /// Maximum AVAPS target tidal volume.
        /// </summary>
        private const int MAX_TARGET_TIDAL_VOLUME = 1500;

        /// <summary>
        /// Minimum breath rate setting in T mode.
        /// </summary>
        private const int MIN_BREATH_RATE_IN_T_MODE = 4;
        
        /// <summary>
        /// Maximum breath rate setting.
        /// </summary>
        private const int MAX_BREATH_RATE = 40;
        
        /// <summary>
        /// 'Auto' breath rate setting.
        /// </summary>
        private const int AUTO_BREATH_RATE = 255;

        /// <summary>
        /// Minimum inspiratory time setting.
        /// </summary>
        private const int MIN_INSPIRATORY_TIME = 5;
        
        /// <summary>
        /// Maximum inspiratory time setting.
        /// </summary>
        private const int MAX_INSPIRATORY_TIME = 30;

        /// <summary>
        /// Minimum AVAPS rate setting.
        /// </summary>
        private const int MIN_AVAPS_RATE = 50;
        
        /// <summary>
        /// Maximum AVAPS rate setting.
        /// </summary>
        private const int MAX_AVAPS_RATE = 500;

        /// <summary>
        /// Minimum pressure support setting.
        /// </summary>
        private const int LOW_PS = 200;

        /// <summary>
        /// Maximum pressure support setting.
        /// </summary>
        private const int HIGH_PS = 3600;

        /// <summary>
        /// Maximum pressure setting for max pressure smaller than LOW_PS.
        /// </summary>
        private const int LOW_MAX_PRESSURE = 600;

        /// <summary>
        /// Maximum max pressure setting.
        /// </summary>
        private const int HIGH_MAX_PRESSURE = 4000;

        /// <summary>
        /// Maximum ramp time.
        /// </summary>
        private const int MAX_RAMP_TIME = 45;

        /// <summary>
        /// Resolution of the ramp time setting.
        /// </summary>
        private const int RAMP_TIME_RESOLUTION = 5;

        /// <summary>
        /// Minimum ramp start pressure.
        /// </summary>
        private const int MIN_RAMP_START_PRESSURE = 400;

        /// <summary>
        /// Maximum ramp start pressure.
        /// </summary>
        private const int MAX_RAMP_START_PRESSURE = 2500;

        /// <summary>
        /// Maximum humidifier setting.
        /// </summary>
        private const int MAX_HUMIDIFIER_SETTING = 5;

        /// <summary>
        /// Maximum Low Timute Ventilation Alarm value.
        /// </summary>
        private const int MAX_LOW_MINUTE_VENT_ALARM = 99;

        /// <summary>
        /// Minimum non-zero High Respiratory Rate Alarm value.
        /// </summary>
        private const int MIN_HIGH_RESPIRATORY_RATE_ALARM = 4;

        /// <summary>
        /// Maximum High Respiratory Rate Alarm value.
        /// </summary>
        private const int MAX_HIGH_RESPIRATORY_RATE_ALARM = 60;

        /// <summary>
        /// Maximum System One Mask Resistance value for FCV 1.
        /// </summary>
        private const int MAX_SYSTEM_ONE_MASK_RESISTANCE_FCV1 = 5;

        /// <summary>
        /// Maximum System One Mask Resistance value for FCV 2.
        /// </summary>
        private const int MAX_SYSTEM_ONE_MASK_RESISTANCE_FCV2 = 6;

        /// <summary>
        /// Maximum heated tube setting.
        /// </summary>
        private const int MAX_HEATED_TUBE_SETTING = 5;

        /// <summary>
        /// Maximum humidity setting.
        /// </summary>
        private const int MAX_HUMIDITY_LEVEL_SETTING = 3;

        /// <summary>
        /// Byte manipulator
        /// </summary>
        private ByteManipulator byteManipulator;


        /// <summary>
        /// Gets the dictionary of summary builders, keyed by session ID.
        /// </summary>
        public IDictionary<uint, VentFamilyMerlinSummaryBuilder> SummaryBuilders
        {
            get
            {
                return this.summaryBuilders;
            }
        }

        /// <summary>
        /// Summary builders included in this managed parser instance
        /// </summary>
        IDictionary<uint, VentFamilyMerlinSummaryBuilder> summaryBuilders;

        /// <summary>
        /// Initializes a new instance of the <see cref="VentFamilyMerlinParser"/> class.
        /// Constructor.
        /// </summary>
        public VentFamilyMerlinParser()
        {
            this.byteManipulator = new ByteManipulator(true);
            this.summaryBuilders = new Dictionary<uint, VentFamilyMerlinSummaryBuilder>();
        }

        /// <summary>
        /// The top-level parsing method for a Supercompliance session packet.
        /// </summary>
        /// <param name="packet">The packet to parse.</param>
        /// <returns>A new therapy session.</returns>
        /// <exception cref="UdfException">If an unexpected family content version is encountered.</exception>
        /// <exception cref="UdfException">If the compliance packet structure is malformed.</exception>
        /// <exception cref="UdfException">If there is an unknown event in the session packet.</exception>
        public TherapySession ParseSuperComplianceEventPacket(UDFv2EventPacket packet)
        {
            // Only family content versions 1, 2 and 4 are accepted; every other value is rejected
            // before any byte of the payload is read.
            uint currentCompliancePacketFCV = packet.FamilyContentVersion;

            if (currentCompliancePacketFCV != 1 &&
                currentCompliancePacketFCV != 2 &&
                currentCompliancePacketFCV != 4)
            {
                throw new UdfException("Unexpected Vent family content version:  " + currentCompliancePacketFCV.ToString(), UDFParserErrorType.UDFUnhandledException);
            }

            DateTime sessionStart = Conversions.CtimeStructureToDateTime(packet.TimeStamp);

            TherapySession currentSession = new TherapySession(sessionStart);

            currentSession.DeviceSpecificTherapySessionData = new MerlinTherapyData();
            currentSession.SessionID = packet.SessionID;
            
            VentFamilyMerlinSummaryBuilder summaryBuilder = new VentFamilyMerlinSummaryBuilder();

            // Split up the event portion of the packet and process the rawbytes a 'event' at a time.
            var en = new DataEnumerator(packet.RawUDFData, UDFv2EventPacket.PayloadStart, packet.PayloadLength);

            int connectCount = 0;
            // The first and last event types start as -1, which matches no defined code, so a
            // packet with no events fails the closing structure check.
            var firstTokenType = (MerlinComplianceEventCodes)(-1);
            var lastTokenType = (MerlinComplianceEventCodes)(-1);

            bool expectConnection = true;
            bool patientConnected = false;

            bool savedModeSettings = false;
            bool savedSessionEnd = false;

            while (en.MoveNext())
            {
                var rawEvent = (RawEvent)null;

                // The first byte is always the event type.
                byte eventByte = en.CurrentByte;
                var eventType = (MerlinComplianceEventCodes)(-1);

                // Bytes that are not defined event codes stay at -1 and reach the default case,
                // which throws an unrecognized-event error.
                if( Enum.IsDefined(typeof(MerlinComplianceEventCodes), (int)eventByte) )
                {
                    eventType = (MerlinComplianceEventCodes)Enum.ToObject(typeof(MerlinComplianceEventCodes), eventByte);
                }

                // Only the first event of the packet is recorded as the first token; the structure
                // check after the loop requires it to be a session start.
                if (expectConnection)
                {
                    firstTokenType = eventType;
                    expectConnection = false;
                }

                // This is overwritten on every event, so after the loop it holds the final event,
                // which must be a session end.
                lastTokenType = eventType;

                // Moves onto the first byte after the event code, so the offset and payload reads
                // begin there.
                en.MoveNext();
                TimeSpan eventOffsetTime = TimeSpan.Zero;

                // Events should all have an offset time, except for the session start, so only pull one if needed.
                // It's a three-byte big endian value.
                if (eventType != MerlinComplianceEventCodes.SessionStart)
                {
                    // The offset counts seconds from the session start; 0x00 0x0E 0x10 gives 3600
                    // seconds, that is one hour.
                    eventOffsetTime = TimeSpan.FromSeconds(this.byteManipulator.TryThreeByte(en));
                }

                // Parse the event, based on its byte code.
                switch (eventType)
                {
                    case MerlinComplianceEventCodes.SessionStart:
                        // A second session start in one packet is rejected, since each packet
                        // carries at most one prescription block.
                        if (savedModeSettings)
                        {
                            throw new UdfException("Malformed Compliance Packet", UDFParserErrorType.OutOfSequence);
                        }

                        rawEvent = this.ParseSessionBegin(currentSession, en, summaryBuilder, currentCompliancePacketFCV);
                        savedModeSettings = true;
                        break;

                    case MerlinComplianceEventCodes.SessionEnd:
                        // A second session end in one packet is rejected as out of sequence.
                        if (savedSessionEnd)
                        {
                            throw new UdfException("Malformed Compliance Packet", UDFParserErrorType.OutOfSequence);
                        }

                        rawEvent = ParseSessionEnd(currentSession, eventOffsetTime);
                        savedSessionEnd = true;
                        break;

                    case MerlinComplianceEventCodes.PatientConnect:
                        connectCount++;
                        // The connect is logged and a connection is opened on the session before
                        // the duplicate check, but a thrown exception abandons the session anyway.
                        rawEvent = ParsePatientConnect(currentSession, summaryBuilder, eventOffsetTime, (byte)currentCompliancePacketFCV);

                        // Two connects without a disconnect between them are out of sequence.
                        if (patientConnected)
                        {
                            throw new UdfException("Malformed Compliance Packet", UDFParserErrorType.OutOfSequence);
                        }

                        patientConnected = true;
                        break;

                    case MerlinComplianceEventCodes.PatientDisconnect:
                        // The disconnect payload is read before the sequence check so the
                        // enumerator stays aligned; the exception then abandons the packet.
                        rawEvent = ParsePatientDisconnect(currentSession, en, summaryBuilder, eventOffsetTime, (byte)currentCompliancePacketFCV);

                        // A disconnect with no open connection is out of sequence.
                        if (!patientConnected)
                        {
                            throw new UdfException("Malformed Compliance Packet", UDFParserErrorType.OutOfSequence);
                        }

                        patientConnected = false;
                        break;

                    // These obsolete alarm events carry only the offset and change no session or
                    // summary state.
                    case MerlinComplianceEventCodes.AlarmActivation_OBSOLETE:
                    case MerlinComplianceEventCodes.AlarmDeactivation_OBSOLETE:
                        // Add payloadless events.
                        rawEvent = new RawEvent(eventType.ToString());
                        rawEvent.Data.Add("Relative Timestamp", eventOffsetTime.ToString());
                        break;

                    case MerlinComplianceEventCodes.Hypopnea:
                    case MerlinComplianceEventCodes.Apnea_OBSOLETE:
                    case MerlinComplianceEventCodes.UnclassifiedApnea:
                    case MerlinComplianceEventCodes.FlowLimitation:
                    case MerlinComplianceEventCodes.Arousal:
                    case MerlinComplianceEventCodes.ClearAirwayApnea:
                    case MerlinComplianceEventCodes.ObstructedAirwayApnea:
                    case MerlinComplianceEventCodes.SignificantLeak:
                    case MerlinComplianceEventCodes.PeriodicBreathingOrCheyneStokesRespiration:
                    case MerlinComplianceEventCodes.IERReducedDueToPatientPerformance_OBSOLETE:
                    case MerlinComplianceEventCodes.RERA:
                    case MerlinComplianceEventCodes.SevereSnore:
                        rawEvent = ParseTherapyEvent(eventType, currentSession, en, summaryBuilder, eventOffsetTime);
                        break;

                    case MerlinComplianceEventCodes.HumidificationPeriod:
                        // Humidification period events are only defined from family content
                        // version 4 onward; earlier versions treat them as unknown.
                        if (currentCompliancePacketFCV < 4)
                        {
                            throw new UdfException(
                                "Unknown UDF v4 Event", 
                                UDFParserErrorType.UnrecognizedEvent, 
                                eventType);
                        }

                        rawEvent = ParseHumidificationChange(en, summaryBuilder, eventOffsetTime);
                        break;

                    default:
                        throw new UdfException("Unknown SuperCompliance Event", UDFParserErrorType.UnrecognizedEvent, eventType);
                }

                // Add the event we're returning to the array.
                if (rawEvent != null)
                {
                    packet.RawEvents.Add(rawEvent);
                }
            }

            // Double check the packet structure
            if (firstTokenType != MerlinComplianceEventCodes.SessionStart
                || lastTokenType != MerlinComplianceEventCodes.SessionEnd
                || patientConnected)
            {
                throw new UdfException("Malformed Compliance Packet", UDFParserErrorType.OutOfSequence);
            }

            // The duration is only set when events were logged; with none, the session keeps its
            // default duration.
            if (currentSession.EventLog.Count > 0)
            {
                currentSession.Duration = currentSession.LastEventRelativeTime;
            }

            // The builder is keyed by session ID so that detail packets can merge into it later;
            // Add throws if the same session ID is parsed twice.
            this.summaryBuilders.Add(packet.SessionID, summaryBuilder);
            return currentSession;
        }

        /// <summary>
        /// Parses the session begin event.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <param name="summaryBuilder">The active summary builder.</param>
        /// <param name="fcv"> The fcv of the compliance packet</param>
        /// <returns>A RawEvent containing the prescription from the session start event.</returns>
        private RawEvent ParseSessionBegin(TherapySession session, DataEnumerator eventEnumerator, VentFamilyMerlinSummaryBuilder summaryBuilder, uint fcv)
        {
            var rawEvent = new RawEvent(MerlinComplianceEventCodes.SessionStart.ToString());

            // The AHI flag is only present in FCV 1 and 2.
            if (fcv == 1 || fcv == 2)
            {
                // Only bit 0 of this byte holds the AHI flag; the other bits are not read.
                bool ahiAvailable = (eventEnumerator.CurrentByte & 0x01) == 0x01;
                rawEvent.Data.Add("AHI Available", ahiAvailable.ToString().ToLower());
                // The AHI flag byte is consumed only in versions 1 and 2, so in version 4 the
                // prescription block begins one byte earlier.
                eventEnumerator.TryMoveNext();
            }
            
            // This flag must be explicitly set so that a duplicate session can be detected properly if there is already a modem record session with the same begin time.
            session.AddEvent(new StateChangeEvent(StateChangeEventType.TherapySessionStarted, TimeSpan.Zero));

            // Parse the prescribed settings from the session start event and add them to the session log.
            Dictionary<string, string> prescribedRawData = ParsePrescriptionBlock(session, eventEnumerator, summaryBuilder, fcv, true);
            // The raw prescription dictionary is kept on the session and also merged into the
            // returned event; when keys collide, values already in the event win.
            session.Prescription = prescribedRawData;
            Merge(prescribedRawData, rawEvent.Data);

            return rawEvent;
        }

        /// <summary>
        /// Parses the session end event.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="timeSinceSessionStart">The time since the start of the session.</param>
        /// <returns>RawEvent for for the Session End event.</returns>
        private static RawEvent ParseSessionEnd(TherapySession session, TimeSpan timeSinceSessionStart)
        {
            // Add the session end event.
            var rawEvent = new RawEvent(MerlinComplianceEventCodes.SessionEnd.ToString());
            rawEvent.Data.Add("Relative Timestamp", timeSinceSessionStart.ToString());

            session.AddEvent(new StateChangeEvent(StateChangeEventType.TherapySessionEnded, timeSinceSessionStart));

            return rawEvent;
        }

        /// <summary>
        /// Parses the patient connect event.
        /// </summary>
        /// <param name="session">The active session.</param>
        /// <param name="summaryBuilder">The active summary builder.</param>
        /// <param name="timeSinceSessionStart">The time since the start of the session.</param>
        /// <param name="fcv">The Family Content Version. In this case, used to check to see if we should parse humidification data.</param>
        /// <returns>A RawEvent containing the connect timestamp.</returns>
        private static RawEvent ParsePatientConnect(TherapySession session, VentFamilyMerlinSummaryBuilder summaryBuilder, TimeSpan timeSinceSessionStart, byte fcv)
        {
            // Add the patient connect event.
            var rawEvent = new RawEvent(MerlinComplianceEventCodes.PatientConnect.ToString());
            rawEvent.Data.Add("Relative Timestamp", timeSinceSessionStart.ToString());
            session.AddEvent(new StateChangeEvent(StateChangeEventType.PatientConnected, timeSinceSessionStart));
            summaryBuilder.SetConnectStart(timeSinceSessionStart);
            // The connection start is absolute time, the session start plus this offset; detail
            // packets later look up connections by this time.
            session.StartConnection(session.SessionStartTime + timeSinceSessionStart);

            // Parse the humidification data from UDf4 only
            if (fcv == 0x4) 
            {
                MerlinTherapyData therapyData = (MerlinTherapyData)session.DeviceSpecificTherapySessionData;
                summaryBuilder.HumidificationPeriodStarts(timeSinceSessionStart, therapyData.HumidificationMethod, therapyData.HeatedTubeSetting, therapyData.HumidityLevelSetting, therapyData.HumidifierSetting);
            }

            return rawEvent;
        }

        /// <summary>
        /// Parses the patient disconnect.
        /// </summary>
        /// <param name="session">The active session.</param>
        /// <param name="summaryBuilder">The active summary builder.</param>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <param name="timeSinceSessionStart">The time since the start of the session.</param>
        /// <param name="fcv">The fcv of compliance file</param>
        /// <returns>A RawEvent containing the Disconnect timestamp, 90th percentile pressures, and humidification settings.</returns>
        private RawEvent ParsePatientDisconnect(TherapySession session, DataEnumerator eventEnumerator, VentFamilyMerlinSummaryBuilder summaryBuilder, TimeSpan timeSinceSessionStart, byte fcv)
        {
            var rawEvent = new RawEvent(MerlinComplianceEventCodes.PatientDisconnect.ToString());
            rawEvent.Data.Add("Relative Timestamp", timeSinceSessionStart.ToString());
            
            // Add the patient disconnect event.
            session.AddEvent(new StateChangeEvent(StateChangeEventType.PatientDisconnected, timeSinceSessionStart));

            // SetConnectEnd returns the length of the connection just closed; it is used both to
            // close the session connection and to weight the 90th-percentile pressures.
            TimeSpan connectionDuration = summaryBuilder.SetConnectEnd(timeSinceSessionStart);
            session.EndConnection(connectionDuration);

            // Parse 90th percentile pressures; single pressure modes skip them
            if (!TherapyModeUtilities.IsSinglePressureMode(session.TherapyMode))
            {
                // The 90th-percentile pressures share the IPAP error type and an allowed raw range
                // of 0 to 6000, which is 0 to 60.0 cmH2O.
                float ninetyPctEPAP = ParseSinglePressureValue(eventEnumerator, rawEvent.Data, "Ninety Pct EPAP Pressure", 0, 6000, UDFParserErrorType.BadAverageAttainedIPAP);
                summaryBuilder.AccumulateNinetyPctEPAP(ninetyPctEPAP, connectionDuration);


                float ninetyPctIPAP = ParseSinglePressureValue(eventEnumerator, rawEvent.Data, "Ninety Pct IPAP Pressure", 0, 6000, UDFParserErrorType.BadAverageAttainedIPAP);
                summaryBuilder.AccumulateNinetyPctIPAP(ninetyPctIPAP, connectionDuration);
            }
            else
            {
                eventEnumerator.TryMove(4);
            }

            // In version 4 every disconnect closes the humidification period opened at the
            // matching connect.
            if (fcv == 4)
            {
                summaryBuilder.HumidificationPeriodEnds(timeSinceSessionStart);
            }

            return rawEvent;
        }

        /// <summary>
        /// Parses the therapy events.
        /// </summary>
        /// <param name="eventCode">The type of therapy event to parse.</param>
        /// <param name="session">The session.</param>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <param name="summaryBuilder">The active summary builder.</param>
        /// <param name="timeSinceSessionStart">The time since the start of the session.</param>
        /// <returns>
        /// A RawEvent containing the event type, timestamp, and duration of the event.
        /// </returns>
        private RawEvent ParseTherapyEvent(MerlinComplianceEventCodes eventCode, TherapySession session, DataEnumerator eventEnumerator, VentFamilyMerlinSummaryBuilder summaryBuilder, TimeSpan timeSinceSessionStart)
        {
            var rawEvent = new RawEvent(eventCode.ToString());
            rawEvent.Data.Add("Relative Timestamp", timeSinceSessionStart.ToString());

            // One byte sits between the offset and the four-byte duration and is skipped.
            eventEnumerator.TryMoveNext();

            // Event duration, in seconds.
            TimeSpan eventDuration = TimeSpan.FromSeconds(this.byteManipulator.TryFourByte(eventEnumerator));
            rawEvent.Data.Add("Duration", eventDuration.ToString());

            // Now, add the event with the appropriate event type, timestamp,
            // and duration.
            switch (eventCode)
            {
                case MerlinComplianceEventCodes.SevereSnore:
                    session.AddEvent(new TherapyEvent(TherapyEventType.SevereSnore, timeSinceSessionStart));
                    summaryBuilder.SevereSnoreCount++;
                    break;

                case MerlinComplianceEventCodes.RERA:
                    session.AddEvent(new TherapyEvent(TherapyEventType.RERA, timeSinceSessionStart));
                    summaryBuilder.RERACount++;
                    break;

                case MerlinComplianceEventCodes.PeriodicBreathingOrCheyneStokesRespiration:
                    // Periodic breathing and significant leak are the only events whose duration
                    // is kept; the summary adds up their total time.
                    session.AddEvent(new DurationBasedTherapyEvent(DurationBasedTherapyEventType.PeriodicBreathing, timeSinceSessionStart, eventDuration));
                    summaryBuilder.IncrementTimeOfPeriodicBreathing(eventDuration);
                    break;

                case MerlinComplianceEventCodes.SignificantLeak:
                    session.AddEvent(new DurationBasedTherapyEvent(DurationBasedTherapyEventType.SignificantLeak, timeSinceSessionStart, eventDuration));
                    summaryBuilder.IncrementTimeOfLargeLeak(eventDuration);
                    break;

                case MerlinComplianceEventCodes.ObstructedAirwayApnea:
                    session.AddEvent(new TherapyEvent(TherapyEventType.ObstructiveApnea, timeSinceSessionStart));
                    summaryBuilder.ObstructedAirwayApneaCount++;
                    break;

                case MerlinComplianceEventCodes.ClearAirwayApnea:
                    session.AddEvent(new TherapyEvent(TherapyEventType.ClearAirwayApnea, timeSinceSessionStart));
                    summaryBuilder.ClearAirwayApneaCount++;
                    break;

                // Unclassified, obsolete apnea, IER reduced, flow limitation and arousal events
                // are logged on the session but not counted in the summary.
                case MerlinComplianceEventCodes.UnclassifiedApnea:
                    session.AddEvent(new TherapyEvent(TherapyEventType.UnclassifiedApnea, timeSinceSessionStart));
                    break;

                case MerlinComplianceEventCodes.Hypopnea:
                    session.AddEvent(new TherapyEvent(TherapyEventType.Hypopnea, timeSinceSessionStart));
                    summaryBuilder.HypopneaCount++;
                    break;

                case MerlinComplianceEventCodes.Apnea_OBSOLETE:
                    session.AddEvent(new TherapyEvent(TherapyEventType.Apnea, timeSinceSessionStart));
                    break;

                case MerlinComplianceEventCodes.IERReducedDueToPatientPerformance_OBSOLETE:
                    session.AddEvent(new TherapyEvent(TherapyEventType.IERReducedDueToPatientPerformance, timeSinceSessionStart));
                    break;

                case MerlinComplianceEventCodes.FlowLimitation:
                    session.AddEvent(new TherapyEvent(TherapyEventType.FlowLimitation, timeSinceSessionStart));
                    break;

                case MerlinComplianceEventCodes.Arousal:
                    session.AddEvent(new TherapyEvent(TherapyEventType.Arousal, timeSinceSessionStart));
                    break;
            }

            return rawEvent;
        }

        /// <summary>
        /// Handles parsing Prescription Blocks.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <param name="summaryBuilder">The active summary builder.</param>
        /// <param name="fcv">The fcv of compliance file</param>
        /// <param name="readingRx">Whether to parse Session start (Rx), or (Config Response).</param>
        /// <returns>A list of hierarchical EncorePropertyValues containing the parsed settings.</returns>
        private Dictionary<string, string> ParsePrescriptionBlock(TherapySession session, DataEnumerator eventEnumerator, VentFamilyMerlinSummaryBuilder summaryBuilder, uint fcv, bool readingRx)
        {
            // No-change settings
            bool noChangeMode;
            bool noChangeRamp;
            bool noChangeHumidifier;
            bool noChangeAlarm;
            bool noChangeMaskResistance;
            bool noChangeTubingType;
            Dictionary<string, string> parsedRxData = ParseNoChangeSettings(
                eventEnumerator, 
                out noChangeMode, 
                out noChangeRamp, 
                out noChangeHumidifier,
                out noChangeAlarm, 
                out noChangeMaskResistance, 
                out noChangeTubingType);

            // What actual mode is going on?
            var therapyMode = TherapyModes.Unknown; // Set to invalid mode
            // The mode section sets the therapy mode that the ramp, alarm and mask resistance
            // sections use to check their values.
            Merge(ParseModeSettings(noChangeMode, eventEnumerator, session, summaryBuilder, fcv, out therapyMode), parsedRxData);

            Merge(ParseRampSettings(noChangeRamp, eventEnumerator, therapyMode), parsedRxData);

            // Version 4 replaces the one-byte humidifier setting with a heated tube humidification
            // field.
            if (fcv == 0x04)
            {
                Merge(ParseHeatedTubeHumidificationField(session, eventEnumerator, summaryBuilder, readingRx), parsedRxData);
            }
            else
            {
                Merge(ParseHumidifierSettings(noChangeHumidifier, eventEnumerator, session, summaryBuilder), parsedRxData);
            }

            Merge(ParseAlarmSettings(noChangeAlarm, eventEnumerator, therapyMode), parsedRxData);

            Merge(ParseMaskResistanceSettings(noChangeMaskResistance, eventEnumerator, fcv, therapyMode), parsedRxData);

            Merge(ParseTubingTypeSettings(noChangeTubingType, eventEnumerator), parsedRxData);

            return parsedRxData;
        }

        /// <summary>
        /// Parses the 'no change' settings block.
        /// </summary>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <param name="noChangeMode">The noChange flag for mode parsing.</param>
        /// <param name="noChangeRamp">The noChange flag for ramp parsing.</param>
        /// <param name="noChangeHumidifier">The noChange flag for humidifer parsing.</param>
        /// <param name="noChangeAlarm">The noChange flag for alarm parsing.</param>
        /// <param name="noChangeMaskResistance">The noChange flag for mask resistance parsing.</param>
        /// <param name="noChangeTubingType">The noChange flag for tubing type parsing.</param>
        /// <returns>A list of named and typed EncoreProperty values.</returns>
        private static Dictionary<string, string> ParseNoChangeSettings(DataEnumerator eventEnumerator, out bool noChangeMode, out bool noChangeRamp, out bool noChangeHumidifier, out bool noChangeAlarm, out bool noChangeMaskResistance, out bool noChangeTubingType)
        {
            var parsedData = new Dictionary<string, string>();

            // The no-change flags are read from the current byte without advancing; the mode
            // section starts by reading the next byte.
            var noChangeFlags = eventEnumerator.CurrentByte;

            // Each set bit tells the parser to skip its section without reading it: 0x01 mode,
            // 0x02 ramp, 0x04 humidifier, 0x08 alarm, 0x10 mask resistance, 0x20 tubing type.
            noChangeMode = ((noChangeFlags & 0x01) != 0);
            parsedData.Add("NoChangeModeSettings", noChangeMode.ToString(System.Globalization.CultureInfo.InvariantCulture));

            noChangeRamp = ((noChangeFlags & 0x02) != 0);
            parsedData.Add("NoChangeRampSettings", noChangeRamp.ToString(System.Globalization.CultureInfo.InvariantCulture));

            noChangeHumidifier = ((noChangeFlags & 0x04) != 0);
            parsedData.Add("NoChangeHumidifierSettings", noChangeHumidifier.ToString(System.Globalization.CultureInfo.InvariantCulture));

            noChangeAlarm = ((noChangeFlags & 0x08) != 0);
            parsedData.Add("NoChangeAlarmSettings", noChangeAlarm.ToString(System.Globalization.CultureInfo.InvariantCulture));

            // Note that mask resistance and tubing type are two FCV2-introduced settings.
            noChangeMaskResistance = ((noChangeFlags & 0x10) != 0);
            parsedData.Add("NoChangeSystemOneMaskResistanceSettings", noChangeMaskResistance.ToString(System.Globalization.CultureInfo.InvariantCulture));

            noChangeTubingType = ((noChangeFlags & 0x20) != 0);
            parsedData.Add("NoChangeTubingTypeSettings", noChangeTubingType.ToString(System.Globalization.CultureInfo.InvariantCulture));

            return parsedData;
        }

        /// <summary>
        /// Parses the mode settings.
        /// </summary>
        /// <param name="ignore">Whether to ignore changes indicated by this parsing step.</param>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <param name="session">Session to complete.</param>
        /// <param name="summaryBuilder">The therapy summary being generated for this session.</param>
        /// <param name="fcv">UDF FCV for this session.</param>
        /// <param name="therapyMode">The encore therapy mode composed by this function.</param>
        /// <returns>A list of named and typed EncoreProperty values.</returns>
        /// <exception cref="UdfException">If the packet uses an unrecognized therapy mode.</exception>
        /// <exception cref="UdfException">If the packet uses an unrecognized mode attribute.</exception>
        private Dictionary<string, string> ParseModeSettings(bool ignore, DataEnumerator eventEnumerator, TherapySession session, VentFamilyMerlinSummaryBuilder summaryBuilder, uint fcv, out TherapyModes therapyMode)
        {
            var parsedData = new Dictionary<string, string>();

            // When the mode section is skipped, the mode stays Unknown, so the mode-dependent
            // checks in the later sections see no known mode.
            therapyMode = TherapyModes.Unknown; // Set to invalid mode

            // Parse mode settings or bypass parsing any of this.
            if (ignore)
            {
                // A skipped mode section is 18 bytes long in version 1 and 23 bytes in later
                // versions.
                int ignoreCount = fcv == 1 ? 18 : 23;
                eventEnumerator.TryMove(ignoreCount);
            }
            else
            {
                // Get the Mode Type
                var therapyModeCode = (MerlinTherapyModeCodes)(-1);

                // An undefined mode code throws a bad mode prescription error.
                ParsingSupport.ConvertIntToEnum<MerlinTherapyModeCodes>(eventEnumerator.TryGetNext(), "Bad Therapy Mode Rx value", UDFParserErrorType.BadModePrescription, out therapyModeCode);

                parsedData.Add("DeviceTherapyMode", therapyModeCode.ToString());

                switch (therapyModeCode)
                {
                    case MerlinTherapyModeCodes.CPAP:
                        therapyMode = TherapyModes.SinglePressureContinuousPositiveAirwayPressure;

                        // set general information in the therapy session and the summary builder
                        if (session != null && summaryBuilder != null)
                        {
                            session.TherapyMode = therapyMode;
                            summaryBuilder.SetMode(session);
                        }

                        // CPAP Mode
                        var cpapSettings = this.ParseCpapModeSettings(eventEnumerator, summaryBuilder, fcv);
                        Merge(cpapSettings, parsedData);
                        break;

                    case MerlinTherapyModeCodes.BILEVEL_OPTIONS_OBSOLETE:
                    case MerlinTherapyModeCodes.BILEVEL_HEIGHT:
                    case MerlinTherapyModeCodes.BILEVEL_VAPS:
                    case MerlinTherapyModeCodes.BILEVEL_SPONT_OBSOLETE:
                        // Trigger type and sensitivities are present in FCV 2 and 4
                        if (fcv == 2 || fcv == 4)
                        {
                            // The trigger type fields are skipped in this mode
                            if (therapyModeCode == MerlinTherapyModeCodes.BILEVEL_VAPS)
                            {
                                eventEnumerator.TryMove(3);
                            }
                            else
                            {
                                Merge(ParseTriggerTypeAndFriends(eventEnumerator), parsedData);
                            }
                        }


                        var attributeCode = (MerlinBilevelModeAttributeCodes)(-1);
                        ParsingSupport.ConvertIntToEnum<MerlinBilevelModeAttributeCodes>(eventEnumerator.TryGetNext(), "Bad Mode Attribute Rx value", UDFParserErrorType.BadModeAttribute, out attributeCode);

                        parsedData.Add("ModeAttribute", attributeCode.ToString());
                        // The mode depends on both the mode code and the attribute, so it can only
                        // be set after the attribute byte is read.
                        therapyMode = ComposeEncoreTherapyMode(therapyModeCode, attributeCode);

                        // set general information in the therapy session and the summary builder with the granularity which is known at this time
                        if (session != null && summaryBuilder != null)
                        {
                            session.TherapyMode = therapyMode;
                            summaryBuilder.SetMode(session);
                        }

                        var settings = ParseBiLevelModeSettings(eventEnumerator, therapyModeCode, attributeCode, session, summaryBuilder, fcv);
                        Merge(settings, parsedData);
                        break;
                        
                    case MerlinTherapyModeCodes.AVAPS_AE:
                        // Only valid as of FCV 2.
                        switch (fcv)
                        {
                            case 2:
                            case 4:
                                // AVAPS_AE maps straight to a single mode and has no attribute
                                // byte decoded here; that byte is skipped inside its settings
                                // parser.
                                therapyMode = TherapyModes.BiLevelPositiveAirwayPressureAutoPatientCircuit;

                                // set general information in the therapy session and the summary builder with the granularity which is known at this time
                                if (session != null && summaryBuilder != null)
                                {
                                    session.TherapyMode = therapyMode;
                                    summaryBuilder.SetMode(session);
                                }

                                // Trigger type is always specified in this mode
                                Merge(ParseTriggerTypeAndFriends(eventEnumerator), parsedData);

                                var avapsAESettings = this.ParseAvapsAeModeSettings(eventEnumerator, session, summaryBuilder);
                                Merge(avapsAESettings, parsedData);
                                break;

                            // An AVAPS_AE code in a version 1 packet is rejected.
                            default:
                                // UDFv2 must not contain a known therapy mode with the specified FCV.
                                throw new UdfException(
                                    "Bad Therapy Mode Rx value",
                                    UDFParserErrorType.BadModePrescription,
                                    therapyModeCode);
                        }

                        break;

                    default:
                        throw new UdfException(
                            "Bad Therapy Mode Rx value",
                            UDFParserErrorType.BadModePrescription,
                            therapyModeCode);
                }
            }

            return parsedData;
        }

        /// <summary>
        /// Parses the CPAP mode settings.
        /// </summary>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <param name="summaryBuilder">The therapy summary being generated for this session.</param>
        /// <param name="fcv">UDF FCV for this session.</param>
        /// <returns>A list of named and typed EncoreProperty values.</returns>
        /// <exception cref="UdfException">If the packet uses an unrecognized therapy mode.</exception>
        private Dictionary<string, string> ParseCpapModeSettings(DataEnumerator eventEnumerator, VentFamilyMerlinSummaryBuilder summaryBuilder, uint fcv)
        {
            var parsedData = new Dictionary<string, string>();

            // Version 1 CPAP has no trigger fields, so after the mode code the layout is one
            // skipped byte, the 3-byte pressure, then 14 more bytes.
            if (fcv == 1)
            {
                // CPAP specifics settings & mode attribute are two bytes after mode code.
                eventEnumerator.TryMoveNext();
                float cpapPressure = this.ParseSinglePressureValue(eventEnumerator, parsedData, "CPAPPressure", MIN_CPAP_PRESSURE, MAX_CPAP_PRESSURE, UDFParserErrorType.BadCPAPSetting);

                if (summaryBuilder != null)
                {
                    summaryBuilder.RecordSetting(MMAPTypes.CPAPPressureSetting, cpapPressure);
                }

                // Move past mode attribute and SettingsCode4-8, and move to the next flag.
                eventEnumerator.TryMove(14);
            }
            else
            {
                // As of FCV 2, the CPAP settings start with three settings:
                // TriggerType, FlowTriggerSensitivity and FlowCycleSensitivity.
                Merge(ParseTriggerTypeAndFriends(eventEnumerator), parsedData);

                // CPAP specifics settings & mode attribute are two bytes after mode code.
                eventEnumerator.TryMoveNext();
                float cpapPressure = this.ParseSinglePressureValue(eventEnumerator, parsedData, "CPAPPressure", MIN_CPAP_PRESSURE, MAX_CPAP_PRESSURE, UDFParserErrorType.BadCPAPSetting);

                if (summaryBuilder != null)
                {
                    summaryBuilder.RecordSetting(MMAPTypes.CPAPPressureSetting, cpapPressure);
                }

                // Move past mode attribute and SettingsCode4-10, and move to the next flag.
                eventEnumerator.TryMove(16);
            }

            return parsedData;
        }

        /// <summary>
        /// Parses the bi-level mode settings.
        /// </summary>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <param name="therapyMode">Therapy mode.</param>
        /// <param name="modeAttribute">Mode attribute.</param>
        /// <param name="session">The session being built.</param>
        /// <param name="summaryBuilder">The therapy summary for the session given in the parameter list.</param>
        /// <param name="fcv">FCV for the session given in the parameter list.</param>
        /// <returns>A list of named and typed EncoreProperty values.</returns>
        private Dictionary<string, string> ParseBiLevelModeSettings(
            DataEnumerator eventEnumerator, 
            MerlinTherapyModeCodes therapyMode, 
            MerlinBilevelModeAttributeCodes modeAttribute, 
            TherapySession session, 
            VentFamilyMerlinSummaryBuilder summaryBuilder, 
            uint fcv)
        {
            var parsedData = new Dictionary<string, string>();

            // The upper IPAP bound depends on the FCV.
            int ipapMaxupperBound = fcv == 1 ? MAX_IPAP_PRESSURE_FCV1 : MAX_IPAP_PRESSURE_FCV2;
            
            // EPAP pressure comes first
            float epapPressure = this.ParseSinglePressureValue(
                eventEnumerator, 
                parsedData, 
                "EPAPPressure", 
                MIN_EPAP_PRESSURE, 
                MAX_EPAP_PRESSURE, 
                UDFParserErrorType.BadEPAPSetting);

            if (summaryBuilder != null)
            {
                summaryBuilder.RecordSetting(MMAPTypes.EPAPPressureSetting, epapPressure);
            }

            // IPAP pressures depend on the mode attribute
            if (modeAttribute == MerlinBilevelModeAttributeCodes.AVAPS)
            {
                // Errors in the IPAP range are reported with the EPAP error type.
                var ipapMinPressure = this.ParseSinglePressureValue(eventEnumerator, parsedData, "IPAPMinPressure", MIN_IPAP_PRESSURE, ipapMaxupperBound, UDFParserErrorType.BadEPAPSetting);

                if (summaryBuilder != null)
                {
                    summaryBuilder.RecordSetting(MMAPTypes.AVAPSMinIPAPPressureSetting, ipapMinPressure);
                }
            }
            else
            {
                var ipapPressure = this.ParseSinglePressureValue(eventEnumerator, parsedData, "IPAPPressure", MIN_IPAP_PRESSURE, ipapMaxupperBound, UDFParserErrorType.BadEPAPSetting);

                if (summaryBuilder != null)
                {
                    summaryBuilder.RecordSetting(MMAPTypes.IPAPPressureSetting, ipapPressure);
                }
            }

            if (modeAttribute == MerlinBilevelModeAttributeCodes.AVAPS)
            {
                var ipapMaxPressure = this.ParseSinglePressureValue(eventEnumerator, parsedData, "IPAPMaxPressure", MIN_IPAP_PRESSURE, ipapMaxupperBound, UDFParserErrorType.BadEPAPSetting);

                if (summaryBuilder != null)
                {
                    summaryBuilder.RecordSetting(MMAPTypes.AVAPSMaxIPAPPressureSetting, ipapMaxPressure);
                }
            }
            else
            {
                // Invalid IPAP pressures ignored
                eventEnumerator.TryMove(2);
            }

            // Mode Attribute Dependant bytes
            if (modeAttribute != MerlinBilevelModeAttributeCodes.TIMED)
            {
               // Rise time must be between 1 and 6; the value is stored before the check, so a bad
               // value still shows in the dictionary that is discarded when the exception is
               // thrown.
               byte riseTime = eventEnumerator.TryGetNext();

               parsedData.Add("RiseTime", riseTime.ToString(System.Globalization.CultureInfo.InvariantCulture));

               if (riseTime < MIN_RISETIME || riseTime > MAX_RISETIME)
               {
                   throw new UdfException("Bad Rise Time Rx setting", UDFParserErrorType.BadRiseTime, riseTime);
               }

               byte isRiseTimeLocked = eventEnumerator.TryGetNext();

               // Only a lock byte equal to 1 counts as locked; any other value is read as
               // unlocked.
               parsedData.Add("RiseTimeLock", (isRiseTimeLocked == 1).ToString(System.Globalization.CultureInfo.InvariantCulture).ToLowerInvariant());

               // Skip the next ignored bytes
               eventEnumerator.TryMove(2);
            }
            else if (therapyMode == MerlinTherapyModeCodes.BILEVEL_HEIGHT)
            {
                // Skip two ignored bytes
                eventEnumerator.TryMove(2);

                byte flexComfortLevel = eventEnumerator.TryGetNext();

                parsedData.Add("FlexComfort", flexComfortLevel.ToString(System.Globalization.CultureInfo.InvariantCulture));

                if( flexComfortLevel > MAX_FLEX_COMFORT ) 
                {
                    throw new UdfException("Bad Flex Comfort Rx setting", UDFParserErrorType.BadFlexLevel, flexComfortLevel);
                }

                // A Flex level of 0 records no event; nonzero levels log a flex change at the
                // session start.
                if (flexComfortLevel != 0 && session != null && summaryBuilder != null)
                {
                    // Create a Flex event for the duration of the next session.
                    session.AddEvent(new SettingsChangeEvent(SettingsChangeEventType.FlexLevelChange, TimeSpan.Zero, flexComfortLevel));
                    summaryBuilder.RecordSetting(MMAPTypes.FlexLevelSetting, flexComfortLevel);
                }

                byte isFlexComfortLocked = eventEnumerator.TryGetNext();
                parsedData.Add("FlexComfortLock", (isFlexComfortLocked == 1).ToString(System.Globalization.CultureInfo.InvariantCulture).ToLowerInvariant());
            }
            else
            {
                throw new UdfException("Bad Mode Attribute Rx value", UDFParserErrorType.BadModeAttribute, modeAttribute);
            }

            // Target tidal volume only applies to AVAPS
            if (modeAttribute == MerlinBilevelModeAttributeCodes.AVAPS)
            {
                // Target Tidal Volume. We need to skip the SettingsCode byte, and the null at the end of two-byte settings.
                eventEnumerator.TryMoveNext();
                
                uint targetTidalVol = byteManipulator.TryTwoByte(eventEnumerator);
                parsedData.Add("TargetTidalVolume", targetTidalVol.ToString(System.Globalization.CultureInfo.InvariantCulture));

                if (targetTidalVol < MIN_TARGET_TIDAL_VOLUME || targetTidalVol > MAX_TARGET_TIDAL_VOLUME)
                {
                    throw new UdfException("Bad Target Tidal Volume Rx setting", UDFParserErrorType.BadTargetTidalVolume, targetTidalVol);
                }

                if (summaryBuilder != null)
                {
                    summaryBuilder.RecordSetting(MMAPTypes.AVAPSTargetTidalVolumeSetting, targetTidalVol);
                }
            }
            else
            {
                eventEnumerator.TryMove(2);
            }

            // BILEVEL_HEIGHT still has 2 bytes for breath rate and inspiratory time, which are
            // skipped.
            if (therapyMode == MerlinTherapyModeCodes.BILEVEL_HEIGHT)
            {
                // Breath rate and inspiratory time are skipped in this mode
                eventEnumerator.TryMove(2);
            }
            else
            {
                byte breathRate = eventEnumerator.TryGetNext();
                // A breath rate of 0 is shown as OFF; it is rejected only in BILEVEL_VAPS, where
                // the minimum is 4.
                parsedData.Add("BreathRate", breathRate == 0 ? "OFF" : breathRate.ToString(System.Globalization.CultureInfo.InvariantCulture));

                // Check range and add to the records collection
                if (breathRate > MAX_BREATH_RATE)
                {
                    throw new UdfException("Invalid Breath Rate Rx setting", UDFParserErrorType.BadBreathRate, breathRate);
                }

                // Check range lower bounds
                if (therapyMode == MerlinTherapyModeCodes.BILEVEL_VAPS && breathRate < MIN_BREATH_RATE_IN_T_MODE)
                {
                    throw new UdfException("Invalid Breath Rate Rx setting", UDFParserErrorType.BadBreathRate, breathRate);
                }

                if (summaryBuilder != null)
                {
                    summaryBuilder.RecordSetting(MMAPTypes.BackupRateSetting, breathRate);
                }

                var iTimeInt = (uint)eventEnumerator.TryGetNext();

                // needs to be divided by 10 to get a float
                var iTime = (float)Math.Round((float)iTimeInt * INSPIRATORY_TIME_SCALE, 1);    // display to 1 decimal position

                parsedData.Add("InspiratoryTime", iTime.ToString(System.Globalization.CultureInfo.InvariantCulture));

                // The range check uses the raw integer while the error carries the scaled value.
                if (iTimeInt < MIN_INSPIRATORY_TIME || iTimeInt > MAX_INSPIRATORY_TIME)
                {
                    throw new UdfException("Invalid Inspiratory Time Rx setting", UDFParserErrorType.BadInspTime, iTime);
                }

                if (summaryBuilder != null)
                {
                    summaryBuilder.RecordSetting(MMAPTypes.InspiratoryTimeSetting, iTime);
                }
            }

            // These settings only apply to AVAPS
            if (modeAttribute == MerlinBilevelModeAttributeCodes.AVAPS)
            {
                // Target AVAPS Rate
                // We need to skip the SettingsCode byte, and the null at the end of two-byte settings.
                eventEnumerator.TryMoveNext();
                
                var avpasTagetRate = (uint)byteManipulator.TryTwoByte(eventEnumerator);

                // needs to be divided by 100 to get a float.
                var avapsTargetVentilation = (float)Math.Round((float)avpasTagetRate * AVAPS_RATE_SCALE, 1); // display to 1 decimal position

                parsedData.Add("AVAPSrate", avapsTargetVentilation.ToString(System.Globalization.CultureInfo.InvariantCulture));

                if (avpasTagetRate < MIN_AVAPS_RATE || avpasTagetRate > MAX_AVAPS_RATE)
                {
                    throw new UdfException("Invalid AVAPS Rate Rx setting", UDFParserErrorType.BadAvapsRate, avapsTargetVentilation);
                }

                if (session != null && summaryBuilder != null)
                {
                    summaryBuilder.RecordSetting(MMAPTypes.AVAPSTargetVentilationSetting, avapsTargetVentilation);
                }
            }
            else
            {
                eventEnumerator.TryMove(2);
            }


            // Highest Flow                 - Only used for FCV 2 and 4
            if (fcv == 2 || fcv == 4)
            {
                eventEnumerator.TryMove(2);
            }
            
            return parsedData;
        }

        /// <summary>
        /// Parses the AVAPS AE mode settings.
        /// </summary>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <param name="session">The session.</param>
        /// <param name="summaryBuilder">The therapy summary being generated for this session.</param>
        /// <returns>A list of named and typed EncoreProperty values.</returns>
        private Dictionary<string, string> ParseAvapsAeModeSettings(DataEnumerator eventEnumerator, TherapySession session, VentFamilyMerlinSummaryBuilder summaryBuilder)
        {
            var parsedData = new Dictionary<string, string>();

            // Skip the mode attribute byte.
            eventEnumerator.TryMoveNext();

            // Pressure support may range from 2.0 to 36.0 cmH2O; note that the maximum is read
            // before the minimum.
            var psMax = this.ParseSinglePressureValue(eventEnumerator, parsedData, "PSMax", LOW_PS, HIGH_PS, UDFParserErrorType.BadEPAPSetting);

            if (summaryBuilder != null)
            {
                summaryBuilder.RecordSetting(MMAPTypes.PressureTargetMaximumSetting, psMax);
            }
         
            var psMin = this.ParseSinglePressureValue(eventEnumerator, parsedData, "PSMin", LOW_PS, HIGH_PS, UDFParserErrorType.BadEPAPSetting);

            if (summaryBuilder != null)
            {
                summaryBuilder.RecordSetting(MMAPTypes.PressureTargetMinimumSetting, psMin);
            }

            // Scheduled up to 2500.
            var ePAPMax = this.ParseSinglePressureValue(eventEnumerator, parsedData, "EPAPMax", MIN_EPAP_PRESSURE, MAX_EPAP_PRESSURE, UDFParserErrorType.BadEPAPSetting);

            if (summaryBuilder != null)
            {
                summaryBuilder.RecordSetting(MMAPTypes.EPAPTargetMaximumSetting, ePAPMax);
            }

            byte riseTime = eventEnumerator.TryGetNext();

            parsedData.Add("RiseTime", riseTime.ToString(System.Globalization.CultureInfo.InvariantCulture));

            if (riseTime < MIN_RISETIME || riseTime > MAX_RISETIME)
            {
                throw new UdfException("Bad Rise Time Rx setting", UDFParserErrorType.BadRiseTime, riseTime);
            }

            byte isRiseTimeLocked = eventEnumerator.TryGetNext();
            parsedData.Add("RiseTimeLock", (isRiseTimeLocked == 1).ToString(System.Globalization.CultureInfo.InvariantCulture).ToLowerInvariant());

            // This field is named EPAPMin and is recorded as the EPAP target minimum.
            var eslope = this.ParseSinglePressureValue(eventEnumerator, parsedData, "EPAPMin", MIN_EPAP_PRESSURE, MAX_EPAP_PRESSURE, UDFParserErrorType.BadEPAPSetting);

            if (summaryBuilder != null)
            {
                summaryBuilder.RecordSetting(MMAPTypes.EPAPTargetMinimumSetting, eslope);
            }

            // We need to skip the SettingsCode byte before target tidal volume
            eventEnumerator.TryMoveNext();
            
            uint targetTidalVol = byteManipulator.TryTwoByte(eventEnumerator);
            parsedData.Add("TargetTidalVolume", targetTidalVol.ToString(System.Globalization.CultureInfo.InvariantCulture));

            if (targetTidalVol < MIN_TARGET_TIDAL_VOLUME || targetTidalVol > MAX_TARGET_TIDAL_VOLUME)
            {
                throw new UdfException("Bad Target Tidal Volume Rx setting", UDFParserErrorType.BadTargetTidalVolume, targetTidalVol);
            }

            if (summaryBuilder != null)
            {
                summaryBuilder.RecordSetting(MMAPTypes.AVAPSTargetTidalVolumeSetting, targetTidalVol);
            }

            byte breathRate = eventEnumerator.TryGetNext();
            // A breath rate of 255 means AUTO and 0 means OFF; any other value above 40 is
            // rejected.
            parsedData.Add("BreathRate", breathRate == 0 ? "OFF" : breathRate == AUTO_BREATH_RATE ? "AUTO" : breathRate.ToString(System.Globalization.CultureInfo.InvariantCulture));

            if (breathRate > MAX_BREATH_RATE && breathRate != AUTO_BREATH_RATE)
            {
                throw new UdfException("Invalid Breath Rate Rx setting", UDFParserErrorType.BadBreathRate, breathRate);
            }

            if (summaryBuilder != null)
            {
                summaryBuilder.RecordSetting(MMAPTypes.BackupRateSetting, breathRate);
            }

            // Inspiratory time is set only for non-spontaneous cycles
            var iTimeInt = eventEnumerator.TryGetNext();

            if (breathRate != 0 && breathRate != AUTO_BREATH_RATE)
            {
                // Inspiratory time is displayed in seconds and deciseconds
                var iTime = (float)Math.Round((float)iTimeInt * INSPIRATORY_TIME_SCALE, 1);   

                parsedData.Add("InspiratoryTime", iTime.ToString(System.Globalization.CultureInfo.InvariantCulture));

                if (iTimeInt < MIN_INSPIRATORY_TIME || iTimeInt > MAX_INSPIRATORY_TIME)
                {
                    throw new UdfException("Invalid Inspiratory Time Rx setting", UDFParserErrorType.BadInspTime, iTime);
                }

                if (summaryBuilder != null)
                {
                    summaryBuilder.RecordSetting(MMAPTypes.InspiratoryTimeSetting, iTime);
                }
            }

            // Target AVAPS Rate
            // We need to skip the SettingsCode byte before the AVAPS rate
            eventEnumerator.TryMoveNext();

            var avpasTagetRate = (uint)byteManipulator.TryTwoByte(eventEnumerator);

            var avapsTargetVentilation = (float)Math.Round((float)avpasTagetRate * AVAPS_RATE_SCALE, 1);      // display to 1 decimal position

            parsedData.Add("AVAPSrate", avapsTargetVentilation.ToString(System.Globalization.CultureInfo.InvariantCulture));

            if (avpasTagetRate < MIN_AVAPS_RATE || avpasTagetRate > MAX_AVAPS_RATE)
            {
                throw new UdfException("Invalid AVAPS Rate Rx setting", UDFParserErrorType.BadAvapsRate, avapsTargetVentilation);
            }

            if (session != null && summaryBuilder != null)
            {
                summaryBuilder.RecordSetting(MMAPTypes.AVAPSTargetVentilationSetting, avapsTargetVentilation);
            }

            // Maximum Pressure.
            var maximumPressure = this.ParseSinglePressureValue(eventEnumerator, parsedData, "MaximumPressure", LOW_MAX_PRESSURE, HIGH_MAX_PRESSURE, UDFParserErrorType.BadEPAPSetting);

            if (summaryBuilder != null)
            {
                summaryBuilder.RecordSetting(MMAPTypes.PressureTargetAbsoluteMaximumSetting, maximumPressure);
            }

            return parsedData;
        }

        /// <summary>
        /// Parses the trigger type and, for flow triggering, the flow trigger and flow cycle sensitivities.
        /// </summary>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <returns>A list of named and typed EncoreProperty values.</returns>
        /// <exception cref="UdfException">If one of the settings is out of its known range.</exception>
        private static Dictionary<string, string> ParseTriggerTypeAndFriends(DataEnumerator eventEnumerator)
        {
            var parsedData = new Dictionary<string, string>();

            var triggerType = (MerlinTriggerType)(-1);
            ParsingSupport.ConvertIntToEnum<MerlinTriggerType>(eventEnumerator.TryGetNext(), "Bad Trigger Type Rx setting", UDFParserErrorType.BadTriggerType, out triggerType);

            parsedData.Add("TriggerType", triggerType.ToString());

            // Trigger types other than flow still carry the two sensitivity bytes, which are
            // skipped.
            if (triggerType != MerlinTriggerType.FlowTrigger)
            {
                // Sensitivities only apply to flow triggering
                eventEnumerator.TryMove(2);
            }
            else
            {
                var flowTriggerSensitivityInt = (uint)eventEnumerator.TryGetNext();
                // The value is scaled by 0.1 and cast to int; a raw 30 gives 3.
                var flowTriggerSensitivity = (int)Math.Round((float)flowTriggerSensitivityInt * FLOW_TRIGGER_SENSITIVITY_SCALE, 1);

                parsedData.Add("FlowTriggerSensitivity", flowTriggerSensitivity.ToString(System.Globalization.CultureInfo.InvariantCulture));

                // The raw value must be 10 to 90 and a multiple of 10; 35 fails because 35 / 10 *
                // 10 = 30 in integer division.
                if (flowTriggerSensitivityInt < MIN_FLOW_TRIGGER_SENSITIVITY ||
                    flowTriggerSensitivityInt > MAX_FLOW_TRIGGER_SENSITIVITY ||
                    flowTriggerSensitivityInt / FLOW_TRIGGER_SENSITIVITY_SCALE_RESOLUTION * FLOW_TRIGGER_SENSITIVITY_SCALE_RESOLUTION != flowTriggerSensitivityInt)
                {
                    throw new UdfException("Bad Flow Trigger Sensitivity Rx setting", UDFParserErrorType.BadFlowTriggerSensitivity, flowTriggerSensitivity);
                }

                // The flow cycle sensitivity is used as raw units with no scaling, from 10 to 90.
                int flowCycleSensitivity = eventEnumerator.TryGetNext();
                parsedData.Add("FlowCycleSensitivity", flowCycleSensitivity.ToString(System.Globalization.CultureInfo.InvariantCulture));

                if (flowCycleSensitivity < MIN_FLOW_CYCLE_SENSITIVITY || flowCycleSensitivity > MAX_FLOW_CYCLE_SENSITIVITY)
                {
                    throw new UdfException("Bad Flow Cycle Sensitivity Rx setting", UDFParserErrorType.BadFlowCycleSensitivity, flowCycleSensitivity);
                }
            }

            return parsedData;
        }

        /// <summary>
        /// Parses the ramp settings.
        /// </summary>
        /// <param name="ignore">Whether to ignore changes indicated by this parsing step.</param>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <param name="therapyMode">The therapy mode.</param>
        /// <returns>A list of named and typed EncoreProperty values.</returns>
        /// <exception cref="UdfException">If the ramp time is out of its known range.</exception>
        private Dictionary<string, string> ParseRampSettings(bool ignore, DataEnumerator eventEnumerator, TherapyModes therapyMode)
        {
            var parsedData = new Dictionary<string, string>();

            if (ignore)
            {
                eventEnumerator.TryMove(3);
            }
            else
            {
                var rampTime = (uint)eventEnumerator.TryGetNext();
                // A ramp time of 0 means disabled; otherwise it must be a multiple of 5 no greater
                // than 45, so 7 is rejected.
                parsedData.Add("RampTime", rampTime == 0 ? "Disabled" : rampTime.ToString(System.Globalization.CultureInfo.InvariantCulture));

                if (rampTime > MAX_RAMP_TIME || rampTime / RAMP_TIME_RESOLUTION * RAMP_TIME_RESOLUTION != rampTime)
                {
                    throw new UdfException("Bad Ramp Time Rx setting", UDFParserErrorType.BadRampTime, rampTime);
                }

                // The ramp start pressure is only meaningful when ramp is enabled, and not in AVAPS-AE mode
                if (rampTime != 0 && therapyMode != TherapyModes.BiLevelPositiveAirwayPressureAutoPatientCircuit)
                {
                    // The returned pressure is not used; only the dictionary entry and the range
                    // check matter.
                    this.ParseSinglePressureValue(eventEnumerator, parsedData, "RampStartPressure", MIN_RAMP_START_PRESSURE, MAX_RAMP_START_PRESSURE, UDFParserErrorType.BadEPAPSetting);
                }
                else
                {
                    eventEnumerator.TryMove(2);
                }
            }

            return parsedData;
        }

        /// <summary>
        /// Parses the humidifier settings.
        /// </summary>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <param name="ignore">Whether to ignore changes indicated by this parsing step.</param>
        /// <param name="session">The session being parsed.</param>
        /// <param name="summaryBuilder">The active session summary.</param>
        /// <returns>A list of named and typed EncoreProperty values.</returns>
        /// <exception cref="UdfException">If Humidifier has a bad value.</exception>
        private static Dictionary<string, string> ParseHumidifierSettings(bool ignore, DataEnumerator eventEnumerator, TherapySession session, VentFamilyMerlinSummaryBuilder summaryBuilder)
        {
            var parsedData = new Dictionary<string, string>();

            if (ignore)
            {
                eventEnumerator.TryMove(1);
            }
            else
            {
                byte udfHumidifierSetting = eventEnumerator.TryGetNext();

                // Unpack information about the humidifier
                bool humidifierPresent;
                bool bypassSystemOne;
                byte udfSetting;
                byte encoreSetting;
                UnpackHumidifierSetting(udfHumidifierSetting, out humidifierPresent, out bypassSystemOne, out udfSetting, out encoreSetting);

                // Add the settings to the parsed data.
                parsedData.Add("Humidifier Present", humidifierPresent.ToString(System.Globalization.CultureInfo.InvariantCulture));

                if (humidifierPresent)
                {
                    parsedData.Add("Bypass System One Humidification", bypassSystemOne.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    parsedData.Add("Humidifier Setting", udfSetting.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                
                // Validate the humidifier range.
                if (humidifierPresent && udfSetting > MAX_HUMIDIFIER_SETTING)
                {
                    throw new UdfException("Bad Humidifier Setting Rx setting", UDFParserErrorType.BadHumidifierSetting, udfSetting);
                }

                // Record the humidifier setting in Encore.
                if (session != null && summaryBuilder != null)
                {
                    // The humidifier setting is recorded at the session start, using the mapped
                    // value in which 0 becomes 7.
                    session.AddEvent(new SettingsChangeEvent(SettingsChangeEventType.HumidifierSettingChange, TimeSpan.Zero, encoreSetting));
                    summaryBuilder.RecordSetting(CounterTypes.ClassicHumidifierPostScheduledSettingMinimum, (uint)encoreSetting);
                }
            }

            return parsedData;
        }

        /// <summary>
        /// Parses the alarm settings.
        /// </summary>
        /// <param name="ignore">Whether to ignore changes indicated by this parsing step.</param>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <param name="therapyMode">The therapy mode.</param>
        /// <returns>A list of named and typed EncoreProperty values.</returns>
        /// <exception cref="UdfException">If one of the alarm settings is out of its known range.</exception>
        private static Dictionary<string, string> ParseAlarmSettings(bool ignore, DataEnumerator eventEnumerator, TherapyModes therapyMode)
        {
            var parsedData = new Dictionary<string, string>();

            if (ignore)
            {
                eventEnumerator.TryMove(5);
            }
            else
            {
                // Patient Disconnect Alarm
                byte patientDisconnectAlarmSetting = eventEnumerator.TryGetNext();
                // The patient disconnect alarm accepts only 0 (OFF), 15 or 60.
                parsedData.Add("PatientDisconnectAlarm", patientDisconnectAlarmSetting == 0 ? "OFF" : patientDisconnectAlarmSetting.ToString(System.Globalization.CultureInfo.InvariantCulture));

                if (patientDisconnectAlarmSetting != 0 &&
                    patientDisconnectAlarmSetting != 15 &&
                    patientDisconnectAlarmSetting != 60)
                {
                    throw new UdfException("Bad Patient Disconnect Alarm Rx setting", UDFParserErrorType.BadPatientDisconnectAlarmSetting, patientDisconnectAlarmSetting);
                }

                // Apnea Alarm
                byte apneaAlarmSetting = eventEnumerator.TryGetNext();
                parsedData.Add("ApneaAlarm", apneaAlarmSetting == 0 ? "OFF" : apneaAlarmSetting.ToString(System.Globalization.CultureInfo.InvariantCulture));

                // Ensure the apnea alarm range is valid.
                switch (apneaAlarmSetting)
                {
                    // The apnea alarm accepts only 0, 10, 20 or 30.
                    case 0:
                    case 10:
                    case 20:
                    case 30:
                        break;

                    default:
                        throw new UdfException("Bad Apnea Alarm Rx setting", UDFParserErrorType.BadApneaAlarmSetting, apneaAlarmSetting);
                }

                // Low Minute Ventilation Alarm
                byte lowMinuteVentilationAlarmSetting = eventEnumerator.TryGetNext();
                parsedData.Add("LowMinuteVentilationAlarm", lowMinuteVentilationAlarmSetting == 0 ? "OFF" : lowMinuteVentilationAlarmSetting.ToString(System.Globalization.CultureInfo.InvariantCulture));

                if (lowMinuteVentilationAlarmSetting > MAX_LOW_MINUTE_VENT_ALARM)
                {
                    throw new UdfException("Bad Low Minute Ventilation Alarm Rx setting", UDFParserErrorType.BadLowMinuteVentilationAlarmSetting, lowMinuteVentilationAlarmSetting);
                }

                // High Respiratory Rate Alarm
                byte highRespiratoryRateAlarmSetting = eventEnumerator.TryGetNext();
                parsedData.Add("HighRespiratoryRateAlarm", highRespiratoryRateAlarmSetting == 0 ? "OFF" : highRespiratoryRateAlarmSetting.ToString(System.Globalization.CultureInfo.InvariantCulture));

                // 0 turns the alarm off; any other value must lie from 4 to 60.
                if (highRespiratoryRateAlarmSetting != 0)
                {
                    if (highRespiratoryRateAlarmSetting < MIN_HIGH_RESPIRATORY_RATE_ALARM ||
                        highRespiratoryRateAlarmSetting > MAX_HIGH_RESPIRATORY_RATE_ALARM)
                    {
                        throw new UdfException("Bad High Respiratory Rate Alarm Rx setting", UDFParserErrorType.BadHighRespiratoryRateAlarmSetting, highRespiratoryRateAlarmSetting);
                    }
                }

                // Low Tidal Volume Alarm
                byte lowTidalVolumeAlarmSetting = eventEnumerator.TryGetNext();

                if (TherapyModeUtilities.IsAVAPSMode(therapyMode))
                {
                    parsedData.Add("LowTidalVolumeAlarm", lowTidalVolumeAlarmSetting == 0 ? "OFF" : "ON");
                }
            }

            return parsedData;
        }

        /// <summary>
        /// Parses the mask resistance settings. These settings are only available as of UDFv2.
        /// </summary>
        /// <param name="ignore">Whether to ignore changes indicated by this parsing step.</param>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <param name="fcv">The fcv version.</param>
        /// <param name="therapyMode">Current therapy mode.</param>
        /// <returns>A list of named and typed EncoreProperty values.</returns>
        private static Dictionary<string, string> ParseMaskResistanceSettings(bool ignore, DataEnumerator eventEnumerator, uint fcv, TherapyModes therapyMode)
        {
            var parsedData = new Dictionary<string, string>();

            if (ignore)
            {
                eventEnumerator.TryMove(2);
            }
            else
            {
                // lock value for mask resistance
                byte maskResistanceLock = eventEnumerator.TryGetNext();
                parsedData.Add("SystemOneMaskResistanceLock", (maskResistanceLock == 1).ToString(System.Globalization.CultureInfo.InvariantCulture).ToLowerInvariant());

                // get mask resistance setting value
                byte maskResistanceSetting = eventEnumerator.TryGetNext();
                parsedData.Add("SystemOneMaskResistance", maskResistanceSetting.ToString(System.Globalization.CultureInfo.InvariantCulture));
                
                // check mask resistance 
                int maxMaskResistance = MAX_SYSTEM_ONE_MASK_RESISTANCE_FCV1;

                // The maximum value of setting has increased in FCV 2.
                if ((fcv == 2 || fcv == 4) && therapyMode != TherapyModes.BiLevelPositiveAirwayPressureAutoPatientCircuit)
                {
                    maxMaskResistance = MAX_SYSTEM_ONE_MASK_RESISTANCE_FCV2;
                }

                if (maskResistanceSetting > maxMaskResistance)
                {
                    throw new UdfException("Bad System One Mask Resistance Rx setting", UDFParserErrorType.BadSystemOneMaskResistanceSetting, maskResistanceSetting);
                }
            }

            return parsedData;
        }

        /// <summary>
        /// Parses the extracted tubing type settings. 
        /// </summary>
        /// <param name="ignore">Whether to ignore changes indicated by this parsing step.</param>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <returns>
        /// A list of named and typed parsing results.
        /// </returns>
        /// <exception cref="UdfException">If the received UDF structure contains bad settings.</exception>
        private static Dictionary<string, string> ParseTubingTypeSettings(bool ignore, DataEnumerator eventEnumerator) 
        {
            var parsedData = new Dictionary<string, string>();

            if (ignore)
            {
                eventEnumerator.TryMove(2);
            }
            else
            {
                // lock value for tubing type
                byte tubingTypeLock = eventEnumerator.TryGetNext();
                parsedData.Add("TubingTypeLock", (tubingTypeLock == 1).ToString(System.Globalization.CultureInfo.InvariantCulture).ToLowerInvariant());

                // get tubing type setting value
                byte tubingTypeSetting = eventEnumerator.TryGetNext();
                parsedData.Add("TubingType", tubingTypeSetting.ToString(System.Globalization.CultureInfo.InvariantCulture));

                // Only tubing types 15 and 22 are accepted.
                if (tubingTypeSetting != 15 && tubingTypeSetting != 22)
                {
                    throw new UdfException("Bad Tubing Type Rx setting", UDFParserErrorType.BadTubingTypeSetting, tubingTypeSetting);
                }
            }

            return parsedData;
        }

        /// <summary>
        /// Create an encore therapy mode from the UDFv2Phoenix therapy mode code and mode attribute code.
        /// Throw exceptions for invalid combinations, even though they can't exist at this point in the
        /// code.
        /// </summary>
        /// <param name="therapyModeCode">Therapy mode code.</param>
        /// <param name="modeAttribute">Mode attribute code.</param>
        /// <returns>An encore therapy mode.</returns>
        private static TherapyModes ComposeEncoreTherapyMode(MerlinTherapyModeCodes therapyModeCode, MerlinBilevelModeAttributeCodes modeAttribute)
        {
            // The default cases throw, so Unknown is never returned.
            TherapyModes returnMode = TherapyModes.Unknown; // Set to a known invalid mode.

            switch (therapyModeCode)
            {
                case MerlinTherapyModeCodes.BILEVEL_OPTIONS_OBSOLETE:
                    switch (modeAttribute)
                    {
                        case MerlinBilevelModeAttributeCodes.BASIC:
                            returnMode = TherapyModes.BiLevelOptionsObsolete;
                            break;
                        case MerlinBilevelModeAttributeCodes.TIMED:
                            returnMode = TherapyModes.BiLevelTimedObsolete;
                            break;
                        case MerlinBilevelModeAttributeCodes.AVAPS:
                            returnMode = TherapyModes.BiLevelAutoVariablePositiveAirwayPressure;
                            break;

                        default:
                            throw new UdfException("Bad Mode Attribute Rx value", UDFParserErrorType.BadModeAttribute, modeAttribute);
                    }
                    break;

                case MerlinTherapyModeCodes.BILEVEL_HEIGHT:
                    switch (modeAttribute)
                    {
                        case MerlinBilevelModeAttributeCodes.BASIC:
                            returnMode = TherapyModes.BiLevelSpontaneousMode;
                            break;
                        case MerlinBilevelModeAttributeCodes.TIMED:
                            returnMode = TherapyModes.BiLevelSpontaneousTimedMode;
                            break;
                        case MerlinBilevelModeAttributeCodes.AVAPS:
                            returnMode = TherapyModes.BiLevelHeightMode;
                            break;

                        default:
                            throw new UdfException("Bad Mode Attribute Rx value", UDFParserErrorType.BadModeAttribute, modeAttribute);
                    }
                    break;

                case MerlinTherapyModeCodes.BILEVEL_SPONT_OBSOLETE:
                    switch (modeAttribute)
                    {
                        case MerlinBilevelModeAttributeCodes.BASIC:
                            returnMode = TherapyModes.BiLevelSpontaneousObsolete;
                            break;
                        case MerlinBilevelModeAttributeCodes.TIMED:
                            returnMode = TherapyModes.BiLevelSpontaneousTimedObsolete;
                            break;
                        case MerlinBilevelModeAttributeCodes.AVAPS:
                            returnMode = TherapyModes.BiLevelSpontaneousAutoVariablePositiveAirwayPressure;
                            break;

                        default:
                            throw new UdfException("Bad Mode Attribute Rx value", UDFParserErrorType.BadModeAttribute, modeAttribute);
                    }
                    break;

                case MerlinTherapyModeCodes.BILEVEL_VAPS:
                    switch (modeAttribute)
                    {
                        case MerlinBilevelModeAttributeCodes.BASIC:
                            returnMode = TherapyModes.BiLevelVariablePressureSupportVariableTiMode;
                            break;
                        case MerlinBilevelModeAttributeCodes.TIMED:
                            returnMode = TherapyModes.BiLevelVariablePressureSupportFixedTiMode;
                            break;
                        case MerlinBilevelModeAttributeCodes.AVAPS:
                            returnMode = TherapyModes.BiLevelTargetMode;
                            break;

                        default:
                            throw new UdfException("Bad Mode Attribute Rx value", UDFParserErrorType.BadModeAttribute, modeAttribute);
                    }
                    break;

                default:
                    throw new UdfException("Bad Therapy Mode Rx value", UDFParserErrorType.BadModePrescription, therapyModeCode);
            }

            return returnMode;
        }

        /// <summary>
        /// Unpacks the humidifier setting, and populates parameter values as appropriate.
        /// </summary>
        /// <param name="humidifierRawByte">The humidifier raw byte.</param>
        /// <param name="humidifierPresent">The humidifier present.</param>
        /// <param name="bypassSystemOne">The bypass system one.</param>
        /// <param name="udfHumidifierSetting">The UDF humidifier setting.</param>
        /// <param name="encoreHumidifierSetting">The encore humidifier setting.</param>
        private static void UnpackHumidifierSetting(byte humidifierRawByte, out bool humidifierPresent, out bool bypassSystemOne, out byte udfHumidifierSetting, out byte encoreHumidifierSetting)                                  
        {
            // Bit 7 marks a humidifier as present, bit 6 marks bypass, and bits 0 to 5 hold the
            // setting; 0xC3 gives present, bypass, setting 3.
            humidifierPresent = ((humidifierRawByte & 0x80) != 0);
            bypassSystemOne = ((humidifierRawByte & 0x40) != 0);
            udfHumidifierSetting = (byte)(humidifierRawByte & 0x3F);

            // No humidifier present, just set the value
            if (!humidifierPresent)
            {
                // With no humidifier present, the mapped value is 0 whatever the low bits hold.
                encoreHumidifierSetting = 0;
            }
            else if (udfHumidifierSetting == 0)
            {
                // Override so that Settings Barchart components can work
                encoreHumidifierSetting = 7;
            }
            else
            {
                encoreHumidifierSetting = udfHumidifierSetting;
            }
        }

        /// <summary>
        /// This function processes the packet out of a supercompliance details event in order to fill the 
        /// pressure and leak waveforms. Unlike other parsing events in vent devices, there is a variable 
        /// number of settings in the packet. Averages in Minute Ventilation, Breath Rate, Tidal Volume, Leak, 
        /// EPAP, IPAP, PI Flow, etc. are calculated over a period of 1 to 15 seconds, according to the 
        /// "secondsPerDataRecord" parameter in the summary block.
        /// </summary>
        /// <param name="packet">The supercompliance details packet.</param>
        /// <param name="session">The session it belongs to</param>
        /// <exception cref="UdfException">If the packet indicates a mismatch with the active session. This is caused by
        /// out of order sessions.</exception>
        /// <exception cref="UdfException">If the packet indicates a bad summary entry.</exception>
        public void ParseSuperComplianceDetailsPacket(UDFv2PeriodicPacket packet, TherapySession session)
        {
            // Detail packets accept the same family content versions as event packets (1, 2 and
            // 4); others are rejected before validation.
            uint currentCompliancePacketFCV = packet.FamilyContentVersion;

            if (currentCompliancePacketFCV != 1 &&
                currentCompliancePacketFCV != 2 &&
                currentCompliancePacketFCV != 4)
            {
                throw new UdfException("Unexpected Vent family content version:  " + currentCompliancePacketFCV.ToString(), UDFParserErrorType.UDFUnhandledException);
            }

            //Verify that packet is properly formatted
            if (currentCompliancePacketFCV == 1)
            {
                // Multiplicities for UDFv2 phoenix
                uint[] periodicPacketMultiplicities =
                {
                    2, // Date/Time Packet Date Time Stamp
                    2, // Date/Time Packet Time Zone
                    2, // Mode Minute Ventilation
                    2, // Mode Breath Rate
                    2, // Mode Tidal Volume
                    2, // Mode Leak
                    2, // Mode Peak Inspiratory Flow
                    2, // Mode EPAP
                    2, // Mode IPAP
                    2, // Mode % of Spontanous Breaths
                    2, // Mode % of T-I:Total
                    1, // Mode Ventilator State 
                    1, // Mode ChecksumByte
                    1  // Mode NullTokenByte
                };

                // Version 1 records have 14 fields; later versions add a fifteenth field for the
                // reported unintended leak.
                UDFv2ParsingSupport.ValidatePeriodicPacket(
                    packet,
                    session,
                    true,
                    1,
                    14,
                    periodicPacketMultiplicities);
            }
            else
            {
                // Multiplicities for UDFv2 phoenix
                uint[] periodicPacketMultiplicities =
                {
                    2, // Date/Time Packet Date Time Stamp
                    2, // Date/Time Packet Time Zone
                    2, // Mode Minute Ventilation
                    2, // Mode Breath Rate
                    2, // Mode Tidal Volume
                    2, // Mode Leak
                    2, // Mode Peak Inspiratory Flow
                    2, // Mode EPAP
                    2, // Mode IPAP
                    2, // Mode % of Spontanous Breaths
                    2, // Mode % of T-I:Total
                    1, // Mode Ventilator State 
                    1, // Mode ChecksumByte
                    1, // Mode NullTokenByte
                    2  // Unintended leak
                };

                UDFv2ParsingSupport.ValidatePeriodicPacket(
                    packet,
                    session,
                    true,
                    1,
                    15,
                    periodicPacketMultiplicities);
            }

            if (packet.NumberOfDataRecords > 0)
            {
                var enumerator = new DataEnumerator(packet.RawUDFData, packet.PayloadStart, packet.PayloadLength);

                var detailsByteManipulator = new ByteManipulator(true);

                // Create an array of events for processing later
                var events = new List<DeviceEvent>();


                // Detailed data corresponding events are stored relative to the start of the session.
                DateTime packetStartTime = Conversions.CtimeStructureToDateTime(packet.TimeStamp);
                // Sample timestamps are kept relative to the session start, so the offset of the
                // packet from the session start is used as the base.
                TimeSpan eventTimeOffset = packetStartTime - session.SessionStartTime;

                // Find the connection spanning the start of the packet
                PatientConnection patientConnection = session.PatientConnections.Find(x => ((x.ConnectionStart - packetStartTime).TotalSeconds <= 1)
                                                                                        && ((x.ConnectionStart - packetStartTime).TotalSeconds >= -1));

                if (patientConnection == null)
                {
                    string message = string.Format(
                        "Could not find patient connection matching periodic packet connect time for Session : {0}, PacketStartTime : {1} ",
                        session.SessionID.ToString(),
                        packetStartTime);

                    throw new UdfException(message, UDFParserErrorType.UnmatchedPeriodicPacket, packetStartTime);
                }

                // Calculate the number of seconds of data that remains in the packet
                uint secondsRemaining = (uint)patientConnection.ConnectionDuration.TotalSeconds;

                // Packets are equispaced over the span of the connection - this should be either 1 second, or packet.SecondsPerDataRecord.
                uint updateSampleSpan = packet.SecondsPerDataRecord;

                // The summary builder will be updated in parallel to the event stream as the event stream is built
                VentFamilyMerlinSummaryBuilder summaryBuilder = new VentFamilyMerlinSummaryBuilder(session);

                for (int details = 0; details < packet.NumberOfDataRecords; details++)
                {
                    RawEvent rawEvent = new RawEvent("Profile Sample " + details);

                    // If less than a full record span of the connection remains, only the remaining seconds are counted.
                    if (secondsRemaining < packet.SecondsPerDataRecord)
                    {
                        // Once the span shrinks it stays that way for later samples too; with 0
                        // seconds left, those samples carry no weight.
                        updateSampleSpan = secondsRemaining;
                    }

                    // Subtract the consumed span from the remaining uptime.
                    secondsRemaining -= updateSampleSpan;
                    
                    // Calculate the offset from the session start to the TimeZero parameter of the supercompliance
                    // data records for this supercompliance details packet.
                    TimeSpan timeStamp = eventTimeOffset + TimeSpan.FromSeconds(updateSampleSpan);                    

                    rawEvent.Data.Add("TimeOffsetFromSessionStart", timeStamp.ToString());
                    rawEvent.Data.Add("AbsoluteTime", (session.SessionStartTime + timeStamp).ToString());

                    // Figure out the location relatve to the session on this sample
                    EventLocationWithinSession location = EventLocationWithinSession.MiddleEvent;

                    if (details == 0)
                    {
                        location = EventLocationWithinSession.BeginningEvent;
                    }
                    else if (details >= (packet.NumberOfDataRecords - 1))
                    {
                        location = EventLocationWithinSession.EndingEvent;
                    }

                    // Grab the remaining data
                    float ePressure = 0;
                    float avgPressureSupport = 0;

                    // Both layouts take 12 bytes. Single pressure reads the first 3 and skips 8
                    // (plus 1 before), while bilevel skips 2, then reads four 3-byte pressures
                    // minus overlap.
                    if (TherapyModeUtilities.IsSinglePressureMode(session.TherapyMode))
                    {
                        // Pressures are in hundredths of a cmH2O, rounded to one decimal; a raw
                        // 1250 gives 12.5.
                        ePressure = this.ParseSinglePressureValue(enumerator, rawEvent.Data, "Average CPAP", 0, 6000, UDFParserErrorType.BadAverageAttainedCpap);

                        // "Average Pressure"
                        events.Add(new PressurePointEvent(PressurePointEventType.Mean, eventTimeOffset, ePressure, location));

                        summaryBuilder.AvgCpapAccumulator += (ePressure * (float)updateSampleSpan);

                        // Move past "Average Attained IPAP", "Minimum IPAP", "Maximum IPAP" & SettingsCode
                        enumerator.TryMove(8);
                    }
                    else
                    {
                        enumerator.TryMove(2);

                        avgPressureSupport = this.ParseSinglePressureValue(enumerator, rawEvent.Data, "Average Attained IPAP", 0, 6000, UDFParserErrorType.BadAverageAttainedIPAP);

                        // "Average Pressure"
                        events.Add(new PressurePointEvent(PressurePointEventType.Inspiratory, eventTimeOffset, avgPressureSupport, location));

                        summaryBuilder.AvgIpapAccumulator += (avgPressureSupport * (float)updateSampleSpan);

                        // "Minimum IPAP"
                        var iMin = this.ParseSinglePressureValue(enumerator, rawEvent.Data, "Minimum IPAP", 0, 6000, UDFParserErrorType.BadAverageAttainedIPAP);
                        events.Add(new PressurePointEvent(PressurePointEventType.Minimum, eventTimeOffset, iMin, location));

                        // "Maximum IPAP"
                        var iMax = this.ParseSinglePressureValue(enumerator, rawEvent.Data, "Maximum IPAP", 0, 6000, UDFParserErrorType.BadAverageAttainedIPAP);
                        events.Add(new PressurePointEvent(PressurePointEventType.Maximum, eventTimeOffset, iMax, location));

                        var ePressureMean = this.ParseSinglePressureValue(enumerator, rawEvent.Data, "Average Attained EPAP", 0, 6000, UDFParserErrorType.BadAverageAttainedIPAP);

                        // "Average Pressure"
                        events.Add(new PressurePointEvent(PressurePointEventType.Expiratory, eventTimeOffset, ePressureMean, location));

                        summaryBuilder.AvgEpapAccumulator += (ePressureMean * (float)updateSampleSpan);
                        // Pressure support is IPAP minus EPAP weighted by the span; 15.0 and 5.0
                        // over 60 s add 600.
                        summaryBuilder.AvgPressureSupportAccumulator += ((avgPressureSupport - ePressureMean) * (float)updateSampleSpan);
                    }
               
                    enumerator.TryMoveNext(); // Parse
                    uint avgTV = detailsByteManipulator.TryTwoByte(enumerator);
                    rawEvent.Data.Add("Average Exhaled Tidal Volume", avgTV.ToString());
                    events.Add(new FlowEvent(FlowEventType.ExhaledTidalVolume, eventTimeOffset, avgTV));

                    summaryBuilder.AvgExhaledTidalVolumeAccumulator += (float)(avgTV * updateSampleSpan);
                    
                    enumerator.TryMoveNext(); // Min
                    uint minTV = detailsByteManipulator.TryTwoByte(enumerator);
                    rawEvent.Data.Add("Minimum Exhaled Tidal Volume", minTV.ToString());
                    summaryBuilder.RecordMinExhaledTidalVolumeSample(minTV);

                    enumerator.TryMoveNext(); // Max
                    uint maxTV = detailsByteManipulator.TryTwoByte(enumerator);
                    rawEvent.Data.Add("Maximum Exhaled Tidal Volume", maxTV.ToString());
                    summaryBuilder.RecordMaxExhaledTidalVolumeSample(maxTV);

                    enumerator.TryMoveNext(); // Leak
                    uint totLeakInt = detailsByteManipulator.TryTwoByte(enumerator);
                    // The leak is stored in tenths of L/min; a raw 325 gives 32.5.
                    var totLeak = (float)Math.Round((float)totLeakInt * LEAK_SCALE, 1);
                    rawEvent.Data.Add("Average Total Leak", totLeak.ToString());
                    events.Add(new FlowEvent(FlowEventType.TotalLeak, eventTimeOffset, totLeak));

                    summaryBuilder.AvgTotalLeakAccumulator += (totLeak * updateSampleSpan);

                    // For FCV 1, unintentional leak is a calculated value.
                    if (currentCompliancePacketFCV == 1)
                    {
                        // Version 1 does not report unintended leak, so it is estimated as total
                        // leak minus the intended leak at the average pressure, with a floor of 0.
                        var intentleak = CalveLin.TherapyDataContainers.Utilities.IntendedLeakTable.GetIntendedLeakAtPressure(TherapyModeUtilities.IsSinglePressureMode(session.TherapyMode) ? ePressure : avgPressureSupport);
                        var estimatedUnintLeak = Math.Max(totLeak - intentleak, 0f);

                        events.Add(new FlowEvent(FlowEventType.UnintentionalLeak, eventTimeOffset, estimatedUnintLeak));

                        summaryBuilder.AvgUnintendedLeakAccumulator += (estimatedUnintLeak * updateSampleSpan);
                    }
                   
                    enumerator.TryMoveNext(); // PIF
                    uint pifInt = detailsByteManipulator.TryTwoByte(enumerator);
                    var pif = (float)Math.Round((float)pifInt * PEAK_INSPIRATORY_FLOW_SCALE, 1);

                    rawEvent.Data.Add("Average Peak Inspiratory Flow", pif.ToString());
                    events.Add(new FlowEvent(FlowEventType.PeakInspiratoryFlow, eventTimeOffset, pif));

                    summaryBuilder.AvgPeakInspiratoryPatientFlowAccumulator += (pif * updateSampleSpan);

                    enumerator.TryMoveNext(); // Minute Vent
                    uint minVentInt = detailsByteManipulator.TryTwoByte(enumerator);
                    var minVent = (float)Math.Round((float)minVentInt * MINUTE_VENTILATION_SCALE, 1);  

                    rawEvent.Data.Add("Average Minute Ventilation", minVent.ToString());
                    events.Add(new FlowEvent(FlowEventType.FlowRate, eventTimeOffset, minVent));

                    summaryBuilder.AvgMinuteVentilationAccumulator += (minVent * updateSampleSpan);

                    byte breathRate = enumerator.TryGetNext();
                    rawEvent.Data.Add("Average Breath Rate", breathRate.ToString());
                    events.Add(new FlowEvent(FlowEventType.BreathRate, eventTimeOffset, breathRate));

                    summaryBuilder.AvgBreathRateAccumulator += (breathRate * updateSampleSpan);

                    byte spontPercent = enumerator.TryGetNext();
                    rawEvent.Data.Add("Average Pct of Triggered Breaths", spontPercent.ToString());
                    events.Add(new FlowEvent(FlowEventType.PercentOfPatientTriggeredBreaths, eventTimeOffset, spontPercent));

                    summaryBuilder.AvgPercentOfPatientTriggeredBreathsAccumulator += (spontPercent * updateSampleSpan);

                    byte tiTotPercent = enumerator.TryGetNext();
                    rawEvent.Data.Add("Average Pct of TiTot", tiTotPercent.ToString());
                    events.Add(new FlowEvent(FlowEventType.PercentTiTot, eventTimeOffset, tiTotPercent));

                    summaryBuilder.AvgPercentTiTotAccumulator += (tiTotPercent * updateSampleSpan);

                    // Average unintentional leak is a reported value in FCV 2 and 4.
                    if (currentCompliancePacketFCV == 2 || currentCompliancePacketFCV == 4)
                    {
                        enumerator.TryMoveNext();

                        // The reported unintended leak is signed; negative values are clamped to 0
                        // before scaling.
                        int estimatedUnintLeakInt = detailsByteManipulator.TryTwoByteSigned(enumerator);

                        // A few cents of error is OK if we call this a negative leak -- negative leak just don't happen
                        if (estimatedUnintLeakInt < 0)
                        {
                            estimatedUnintLeakInt = 0;
                        }

                        var estimatedUnintLeak = (float)Math.Round((float)estimatedUnintLeakInt * LEAK_SCALE, 1);
                        
                        rawEvent.Data.Add("Average Unintentional Leak", estimatedUnintLeak.ToString());
                        events.Add(new FlowEvent(FlowEventType.UnintentionalLeak, eventTimeOffset, estimatedUnintLeak));

                        summaryBuilder.AvgUnintendedLeakAccumulator += (estimatedUnintLeak * updateSampleSpan);
                    }

                    if (rawEvent != null)
                    {
                        packet.RawEvents.Add(rawEvent);
                    }

                    // The event offset always moves by a full record span, even when the last
                    // sample's weighted span was shorter.
                    eventTimeOffset += TimeSpan.FromSeconds(packet.SecondsPerDataRecord);

                    summaryBuilder.TimeWeightedSampleCounter += updateSampleSpan;

                }

                VentFamilyMerlinSummaryBuilder summaryBuilder2 = null;
                // The merge needs a builder that an earlier event packet registered for this
                // session ID; without one, the packet is rejected.
                this.summaryBuilders.TryGetValue(session.SessionID, out summaryBuilder2);

                if (summaryBuilder2 == null)
                {
                    throw new UdfException("Could not find summary builder for session " + session.SessionID.ToString(), UDFParserErrorType.UDFUnhandledException);
                }

                // Merge the partial summary we've built into the active summary builder for this session
                summaryBuilder2.Merge(summaryBuilder);

                // Push the events into the session log.
                session.EventLog.AddRange(events);

                // Set settings in the Therapy Session telling us whether the session contains supercompliance.
                MerlinTherapyData deviceSpecificData = session.DeviceSpecificTherapySessionData as MerlinTherapyData;
                // Sessions are only flagged here; a packet with no records never reaches this
                // line.
                deviceSpecificData.ContainsSuperComplianceDetailsContent |= packet.NumberOfDataRecords != 0;
            }    
        }

        /// <summary>
        /// This method handles the parsing of SuperCompliance settings packets.
        /// </summary>
        /// <param name="packet">The packet returned from the device.</param>
        /// <exception cref="UdfException">If the packet contains unexpected content.</exception>
        public void ParseSetConfigRequestPacket(UDFPacket packet)
        {
            // Configuration requests accept the same family content versions (1, 2 and 4) as the
            // session and detail packets.
            uint currentCompliancePacketFCV = packet.FamilyContentVersion;

            if (currentCompliancePacketFCV != 1 &&
                currentCompliancePacketFCV != 2 &&
                currentCompliancePacketFCV != 4)
            {
                throw new UdfException("Unexpected Vent family content version:  " + currentCompliancePacketFCV.ToString(), UDFParserErrorType.UDFUnhandledException);
            }

            var setRsp = packet as UDFv2SetConfigRequestPacket;

            // Parse block contents into the correct buckets
            var enumerator = new DataEnumerator(setRsp.RawUDFData, UDFv2SetConfigRequestPacket.PayloadStart, setRsp.PayloadLength);

            // Get the Configuration parameter and dispatch on it to parse the packet.
            setRsp.ConfigurationParameter = enumerator.TryGetNext();

            var configurationParameter = (MerlinConfigurationParameters)(-1);
            
            // Parameters that are not defined leave -1 and are ignored by the default case.
            if (Enum.IsDefined(typeof(MerlinConfigurationParameters), setRsp.ConfigurationParameter))
            {
                configurationParameter = (MerlinConfigurationParameters)Enum.ToObject(typeof(MerlinConfigurationParameters), setRsp.ConfigurationParameter);
            }

            switch (configurationParameter)
            {
                case MerlinConfigurationParameters.UpdatePrescriptionSettings:
                    var rawEvent = new RawEvent("PrescriptionSettings");
                    setRsp.RawEvents.Add(rawEvent);

                    enumerator.TryMoveNext();

                    // No session or summary builder is updated for configuration requests.
                    var prescribedValues = this.ParsePrescriptionBlock(null, enumerator, null, currentCompliancePacketFCV, false);
                    Merge(prescribedValues, rawEvent.Data);
                    break;

                default:
                    // Unhandled parameter, nothing to parse.
                    break;
            }
        }

        /// <summary>
        /// Merges the settings, by adding a given dictionary to a given destination.
        /// </summary>
        /// <param name="source">Source for entries to add to the destination.</param>
        /// <param name="destination">Destination for parsed node data destination.</param>
        private static void Merge(Dictionary<string, string> source, Dictionary<string, string> destination)
        {
            // The first value wins: a key already in the destination is never overwritten.
            if (source != null && destination != null)
            {
                foreach (KeyValuePair<string, string> data in source)
                {
                    // Check for existing element first.
                    if (!destination.ContainsKey(data.Key))
                    {
                        destination.Add(data.Key, data.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Extracts the datafields type that represent the humidification method, humidified tubing settings (heated tube and humidity level),
        /// and actual humidifier setting.
        /// </summary>
        /// <param name="session"> The session</param>
        /// <param name="eventEnumerator">Input enumerator</param>
        /// <param name="summaryBuilder"> Summary builder for MMAP </param>
        /// <param name="readingRx"> Checks if it is rx or semi rx</param>
        /// <returns>List of data field consisting of humidification method and associated humidifier settings.</returns> /// <exception cref="UdfException">Out of Range Humidifier Setting encountered.</exception>
        public static Dictionary<string, string> ParseHeatedTubeHumidificationField(TherapySession session, DataEnumerator eventEnumerator, VentFamilyMerlinSummaryBuilder summaryBuilder, bool readingRx)
        {
            int heatedTubeSetting = 0; // Just initializing, would be set in parsing below
            int humidityLevelSetting = 0; // Just initializing, would be set in parsing below
            int humidifierSetting = 0; // Just initializing, would be set in parsing below

            var parsedRxData = new Dictionary<string, string>();

            if (readingRx)
            {
                HumidificationMethod humidificationMethod = (HumidificationMethod)(-1);

                UDFv2ParsingSupport.ExtractHeatedTubeHimidificationFieldForVent(eventEnumerator, out humidificationMethod, out heatedTubeSetting, out humidityLevelSetting, out humidifierSetting);

                // Reading the prescription starts a humidification period at time zero; this needs
                // a non-null summary builder and session.
                summaryBuilder.HumidificationPeriodStarts(TimeSpan.Zero, humidificationMethod, heatedTubeSetting, humidityLevelSetting, humidifierSetting);

                parsedRxData.Add(
                    "HumidificationMethod",
                    humidificationMethod.ToString());

                var therapyData = session.DeviceSpecificTherapySessionData as MerlinTherapyData;

                if (therapyData == null)
                {
                    throw new UdfException("Unexpected null value of MerlinTherapySession", UDFParserErrorType.UDFUnhandledException);
                }

                therapyData.HumidificationMethod = humidificationMethod;

                switch (humidificationMethod)
                {
                    case HumidificationMethod.SystemOneHumidifier:
                    case HumidificationMethod.ClassicHumidifier:
                        parsedRxData.Add(
                            "HumidifierSetting",
                            humidifierSetting.ToString());

                        therapyData.HumidifierSetting = humidifierSetting;
                        break;
                    case HumidificationMethod.SystemOneHeatedTube:
                        parsedRxData.Add(
                            "HeatedTubeSetting",
                            heatedTubeSetting.ToString());

                        parsedRxData.Add(
                            "HumidityLevelSetting",
                            humidityLevelSetting.ToString());

                        therapyData.HeatedTubeSetting = heatedTubeSetting;
                        therapyData.HumidityLevelSetting = humidityLevelSetting;
                        break;

                    default:
                        break;
                }
            }
            else
            {
                // This byte holds the humidity level and the humidifier setting
                byte humidifierByte = eventEnumerator.TryGetNext();

                // Parse out the humidifier settings
                byte humidificationSetting = eventEnumerator.TryGetNext();
                // Bit 7 clear means SystemOne, set means Classic.
                int classicOrSystemOneHumidifier = humidificationSetting & 0x80;

                parsedRxData.Add("HumidifierMode", classicOrSystemOneHumidifier == 0 ? "SystemOne" : "Classic");

                bool heatedTubeDisable = ((humidificationSetting & 0x40) != 0);
                parsedRxData.Add("HeatedTubeDisable", heatedTubeDisable.ToString().ToLower());

                // Parse out heated tube settings if we need to
                if (!heatedTubeDisable)
                {
                    // The heated tube setting is the low three bits of the second byte; values 6
                    // and 7 are rejected.
                    heatedTubeSetting = humidificationSetting & 0x07;
                    parsedRxData.Add("HeatedTubeSetting", heatedTubeSetting.ToString());

                    // Check the range
                    if (heatedTubeSetting > MAX_HEATED_TUBE_SETTING)
                    {
                        throw new UdfException("Bad Heated Tube setting", UDFParserErrorType.BadHumidificationRxValue_HeatedTubeSetting, heatedTubeSetting);
                    }

                    // A heated tube setting of 0 forces the humidity level to 0; otherwise it is
                    // taken from bits 5 to 7 of the first byte, so 0x83 gives 4, which is
                    // rejected.
                    if (heatedTubeSetting == 0)
                    {
                        humidityLevelSetting = 0;
                    }
                    else
                    {
                        humidityLevelSetting = (humidifierByte >> 5) & 0x07;
                    }

                    parsedRxData.Add("HumidityLevelSetting", humidityLevelSetting.ToString());

                    // Check the range
                    if (humidityLevelSetting > MAX_HUMIDITY_LEVEL_SETTING)
                    {
                        throw new UdfException("Bad Humidity Level setting", UDFParserErrorType.BadHumidificationRxValue_HumidityLevelSetting, humidityLevelSetting);
                    }
                }

                // The humidifier setting is always present
                humidifierSetting = humidifierByte & 0x07;
                parsedRxData.Add("HumidifierSetting", humidifierSetting.ToString());

                // Check the range
                if (humidifierSetting > MAX_HUMIDIFIER_SETTING)
                {
                    throw new UdfException("Bad Humidifier setting", UDFParserErrorType.BadHumidificationRxValue_HumidifierSetting, humidifierSetting);
                }
            }

            return parsedRxData;
        }

        /// <summary>
        /// Parses data from 'Humidification Change' events
        /// </summary>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <param name="summaryBuilder">The active summary builder.</param>
        /// <param name="timeSinceSessionStart">The timestamp of the event</param>
        /// <returns>
        /// A RawEvent containing the current humidification settings.
        /// </returns>
        private static RawEvent ParseHumidificationChange(DataEnumerator eventEnumerator, VentFamilyMerlinSummaryBuilder summaryBuilder, TimeSpan timeSinceSessionStart)
        {
            var rawEvent = new RawEvent(MerlinComplianceEventCodes.HumidificationPeriod.ToString());
            rawEvent.Data.Add("Relative Timestamp", timeSinceSessionStart.ToString());

            // A change closes the current humidification period and opens a new one at the same
            // offset with the new settings.
            summaryBuilder.HumidificationPeriodEnds(timeSinceSessionStart);

            // Create information to ferry humidifier settigns
            int heatedTubeSetting = 0; // Just initializing, would be set in parsing below
            int humidityLevelSetting = 0; // Just initializing, would be set in parsing below
            int humidifierSetting = 0; // Just initializing, would be set in parsing below

            HumidificationMethod humidificationMethod = (HumidificationMethod)(-1);

            UDFv2ParsingSupport.ExtractHeatedTubeHimidificationFieldForVent(eventEnumerator, out humidificationMethod, out heatedTubeSetting, out humidityLevelSetting, out humidifierSetting);

            // Add the settings
            rawEvent.Data.Add(
                "Humidification Method",
                humidificationMethod.ToString());

            // Only the settings that apply to the humidification method are logged.
            if (humidificationMethod == HumidificationMethod.SystemOneHeatedTube)
            {
                rawEvent.Data.Add(
                    "Heated Tube Setting",
                    heatedTubeSetting.ToString());

                rawEvent.Data.Add(
                    "Humidity Level Setting",
                     humidityLevelSetting.ToString());
            }
            else if (humidificationMethod == HumidificationMethod.SystemOneHumidifier || humidificationMethod == HumidificationMethod.ClassicHumidifier)
            {            
                rawEvent.Data.Add(
                    "Humidifier Setting",
                    humidifierSetting.ToString());
            }

            summaryBuilder.HumidificationPeriodStarts(timeSinceSessionStart, humidificationMethod, heatedTubeSetting, humidityLevelSetting, humidifierSetting);

            return rawEvent;
        }

        /// <summary>
        /// Parses the single pressure value.
        /// </summary>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <param name="settings">The settings.</param>
        /// <param name="settingName">Name of the setting.</param>
        /// <param name="minPressure">The lower bound of the pressure range.</param>
        /// <param name="maxPressure">The upper bound of the pressure range.</param>
        /// <param name="error">The error type to be used if the value falls outside the lower or upper bounds.</param>
        /// <returns>The parsed pressure value.</returns>
        private float ParseSinglePressureValue(DataEnumerator eventEnumerator, Dictionary<string, string> settings, string settingName, int minPressure, int maxPressure, UDFParserErrorType error)
        {
            // Move past setting type
            eventEnumerator.TryMoveNext();
            uint pressureInt = this.byteManipulator.TryTwoByte(eventEnumerator);

            // The value is rounded to one decimal; a raw 1234 gives 12.3.
            var pressure = (float)Math.Round((float)pressureInt * PRESSURE_SCALE, 1);      // One decimal position
            // The value is stored before the range check; a duplicate setting name throws from
            // Add.
            settings.Add(settingName,  pressure.ToString(System.Globalization.CultureInfo.InvariantCulture));

            // The bounds are checked on the raw hundredths; for a CPAP pressure of 4.0 to 20.0,
            // that is 400 to 2000.
            if (pressureInt < minPressure || pressureInt > maxPressure)
            {
                throw new UdfException("Bad Pressure value", error, pressure);
            }

            return pressure;
        }
    }
}
