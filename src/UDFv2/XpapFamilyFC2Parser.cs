/*
 * Decodes binary payloads from one airway-pressure device family into TherapySession objects,
 * event logs, summary statistics, pressure histograms, periodic flow channels and device
 * diagnostics. The compliance event packet is parsed first: it creates the session and sets its
 * prescription, therapy mode, patient connections, Duration and summary statistics. The
 * super-compliance details packet for the same session is parsed afterwards and depends on that
 * state, because its pressure points are classified against the connections and its timestamps are
 * checked against Duration. Periodic packets attach flow samples to a per-session channel, and
 * every sample must fall inside a connection. All parsers share one static ByteManipulator for
 * multi-byte fields, and each decoded event is recorded on the packet as a RawEvent of name-value
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CalveLin.TherapyDataContainers.DataParsing.Common;
using CalveLin.TherapyDataContainers.DataParsing.UDF;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyDataContainers.PTD.Events;
using CalveLin.TherapyDataContainers.PTD.Statistics;
using CalveLin.TherapyDataContainers.PTD.Statistics.Histogram;
using CalveLin.TherapyDataContainers.PTD.Statistics.SessionSummary;
using CalveLin.TherapyDataContainers.PTD.Periodic;
using Encore.Utilities;
using CalveLin.TherapyDataContainers;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv2
{
    /// <summary>
    /// Parses v2 UDF packets (typically in the form of an UDFv2BasePacket object)
    /// for an XPAP device in the FC 2 Family
    /// </summary>
    public static class XpapFamilyFC2Parser
    {
        #region Class Members

        /// <summary>
        /// One static instance is shared by every method here to assemble two- and four-byte fields
        /// and to turn a uint back into four bytes for diagnostics.
        /// </summary>
        private static readonly ByteManipulator byteManipulator = new ByteManipulator(true);

        /// <summary>
        /// Equals the byte count that ParsePrescriptionBlock consumes: 1 mode byte, 3 pressure
        /// bytes and 2 ramp bytes, then one byte each for comfort, humidifier, resistance,
        /// altitude, misc enables and time zone, so 1+3+2+1+1+1+1+1+1 = 12.
        /// </summary>
        private const int PRESCRIPTION_BLOCK_SIZE = 12;
        /// <summary>
        /// Equals the bytes ParseConnectionStatistics reads after a super-compliance disconnect:
        /// four pressure bytes, four two-byte apnea fields, eight more two-byte fields and three
        /// leak bytes, so 4+8+16+3 = 31.
        /// </summary>
        private const int CONNECTION_STATISTICS_BLOCK_SIZE = 31;
        /// <summary>
        /// Raw pressure bytes count tenths of a unit. A byte of 120 is scaled and rounded to one
        /// decimal, giving 12.0.
        /// </summary>
        private const float PRESSURE_SCALE = .1F;

        #endregion
        #region Class Methods

        #region UDFv2 Compliance Event Packets

        /// <summary>
        /// Reads the compliance payload one event code at a time and hands each event to a
        /// sub-handler that moves the shared enumerator past that event's data. When the payload
        /// ends, the whole sequence is validated. The caller gets a session with the packet's start
        /// time, its prescription, connection and state events, and one summary statistic for each
        /// SessionEnd; time-stamp-update and error-corrected events go only into deviceDiagnostics.
        /// With superCompliance set, extra fields are read at SessionBegin and after each
        /// PatientDisconnect, so a flag that does not match the packet format misaligns every later
        /// field.
        /// </summary>
        public static TherapySession ParseComplianceEventPacket(UDFv2EventPacket packet, bool superCompliance, out List<DeviceDiagnostic> deviceDiagnostics)
        {
            // One builder collects settings, connection times and connection statistics for the
            // whole packet. At SessionEnd, CompleteSummary turns what it has gathered into the
            // session's statistics.
            var summaryBuilder = new XpapFamilyFC2SummaryBuilder();

            deviceDiagnostics = new List<DeviceDiagnostic>();

            // The header timestamp becomes the absolute session start, and every relative time in
            // this packet and in the later details packet is an offset from it.
            var sessionStartTime = Conversions.CtimeStructureToDateTime(packet.TimeStamp);
            var session = new TherapySession(sessionStartTime);
            // Each sub-handler casts this to Q50SeriesTherapyData and throws if the cast fails, so
            // it has to be set before the loop starts.
            session.DeviceSpecificTherapySessionData = new Q50SeriesTherapyData();

            session.SessionID = packet.SessionID;

            // The enumerator covers only the payload bytes. At the top of each loop pass the
            // cursor sits on an event code.
            var eventEnumerator = new DataEnumerator(packet.RawUDFData, UDFv2EventPacket.PayloadStart, packet.PayloadLength);

            // -1 cannot come from a byte, so it marks "no valid code". An undefined byte keeps
            // this value and reaches the default branch, which throws.
            XpapFC2ComplianceEventCodes firstEventCode = (XpapFC2ComplianceEventCodes) (-1), lastEventCode = (XpapFC2ComplianceEventCodes)(-1);
            bool firstEvent = true;
            int eventCount = 0;
            // The final check uses these counts to require exactly one SessionBegin and one
            // SessionEnd in any packet that holds more than one event.
            int sessionBeginCount = 0, sessionEndCount = 0;
            // This is 1 while a patient connection is open and 0 otherwise. It forces Connect and
            // Disconnect to alternate, starting with Connect, and it must be back at 0 when the
            // packet ends.
            int openCloseConnectionStatus = 0;
            // True between SessionBegin and SessionEnd. A second Begin while a session is open
            // throws, and so does an End with no Begin before it.
            var processingSessionShift = false;

            while (eventEnumerator.MoveNext())
            {
                RawEvent rawEvent = null;

                // The raw code byte is kept as well, because the diagnostics below store it rather
                // than the enum value.
                byte curEvtByte = eventEnumerator.CurrentByte;
                XpapFC2ComplianceEventCodes eventCode = (XpapFC2ComplianceEventCodes)(-1);
                // The byte is widened to int before the enum lookup. A value with no declared
                // member leaves eventCode at the -1 marker.
                if (Enum.IsDefined(typeof(XpapFC2ComplianceEventCodes), (int)curEvtByte))
                {
                    eventCode = (XpapFC2ComplianceEventCodes)Enum.ToObject(typeof(XpapFC2ComplianceEventCodes), curEvtByte);  
                }

                // Only the first and last codes are kept. The final validation requires them to be
                // SessionBegin and SessionEnd unless the packet holds a single event.
                if (firstEvent)
                {
                    firstEventCode = eventCode;
                    firstEvent = false;
                }
                lastEventCode = eventCode;
                eventCount++;
                
                // Every event except the error-corrected marker carries data, so the cursor steps
                // onto that event's first data byte before the handler runs. The marker has no
                // data, so stepping here would swallow the next event code.
                if (eventCode != XpapFC2ComplianceEventCodes.ErrorCorrectedLogData)
                {
                    eventEnumerator.MoveNext();
                }

                switch (eventCode)
                {
                    case XpapFC2ComplianceEventCodes.SessionBegin:
                        if (processingSessionShift)
                            throw new UdfException("Malformed Compliance Packet", UDFParserErrorType.UDF_MALFORMED_COMPLIANCE_PACKET);
                        sessionBeginCount++;
                        // Handle Session Start
                        rawEvent = ParseSessionBegin(session, eventEnumerator, summaryBuilder, superCompliance);
                        processingSessionShift = true;
                        break;

                    case XpapFC2ComplianceEventCodes.SessionEnd:
                        if (!processingSessionShift)
                            throw new UdfException("Malformed Compliance Packet", UDFParserErrorType.UDF_MALFORMED_COMPLIANCE_PACKET);
                        sessionEndCount++;
                        // Reads the end event's fields and then calls CompleteSummary, which
                        // closes the statistics for the span that SessionBegin opened. The
                        // SessionEnd event must therefore come after all connection events it
                        // summarises.
                        rawEvent = ParseSessionEnd(session, eventEnumerator, summaryBuilder, superCompliance);
                        // Handle Session STOP
                        SessionStatisticData summary = summaryBuilder.CompleteSummary(superCompliance);
                        session.AddStatistics(summary);
                        processingSessionShift = false;
                        break;

                    case XpapFC2ComplianceEventCodes.PatientConnect:
                        if (openCloseConnectionStatus > 0)
                            throw new UdfException("Malformed Compliance Packet", UDFParserErrorType.UDF_MALFORMED_COMPLIANCE_PACKET);
                        // Connect and disconnect share one handler. In super-compliance logs, a
                        // disconnect is followed by the 31-byte connection statistics block.
                        rawEvent = ParsePatientConnectDisconnect(eventCode, session, eventEnumerator, summaryBuilder, superCompliance);
                        openCloseConnectionStatus = 1;
                        break;

                    case XpapFC2ComplianceEventCodes.PatientDisconnect:
                        if (openCloseConnectionStatus < 1)
                            throw new UdfException("Malformed Compliance Packet", UDFParserErrorType.UDF_MALFORMED_COMPLIANCE_PACKET);
                        rawEvent = ParsePatientConnectDisconnect(eventCode, session, eventEnumerator, summaryBuilder, superCompliance);
                        openCloseConnectionStatus = 0;
                        break;

                    case XpapFC2ComplianceEventCodes.RelativeTimeRollover:
                        // Moves the base time forward; later delta timestamps are added to that
                        // base.
                        rawEvent = ParseRollover(session, eventEnumerator);
                        break;

                    case XpapFC2ComplianceEventCodes.DeviceTimeStampUpdate:
                        // The payload is the four-byte device time from before the clock was
                        // changed. It becomes a diagnostic stamped with the session start, not an
                        // event in the session log.
                        rawEvent = new RawEvent(XpapFC2ComplianceEventCodes.DeviceTimeStampUpdate.ToString());
                        var timeBeforeUpdate = byteManipulator.TryFourByte(eventEnumerator);
                        rawEvent.Data.Add("Time before update", Conversions.CtimeStructureToDateTime(timeBeforeUpdate).ToString());
                        // The decoded value is converted back to four bytes, so the diagnostic
                        // carries the field in raw form.
                        var diag = new DeviceDiagnostic(DeviceDiagnosticCategory.ProcessingGeneratedEvent, curEvtByte, sessionStartTime, byteManipulator.UintToFourByte(timeBeforeUpdate));
                        deviceDiagnostics.Add(diag);
                        break;

                    case XpapFC2ComplianceEventCodes.ErrorCorrectedLogData:
                        rawEvent = new RawEvent(XpapFC2ComplianceEventCodes.ErrorCorrectedLogData.ToString());
                        byte[] data = new byte[0];  // This event has no data
                        var diagError = new DeviceDiagnostic(DeviceDiagnosticCategory.ProcessingGeneratedEvent, curEvtByte, sessionStartTime, data);
                        deviceDiagnostics.Add(diagError);
                        break;

                    default:
                        // A code with no declared member, or a declared code with no case above,
                        // stops parsing; the exception carries the offending code.
                        throw new UdfException("Unknown UDF v2 Event", UDFParserErrorType.UDF_UNKNOWN_UDFv2_EVENT, eventCode);
                }

                if (rawEvent != null)
                {
                    packet.RawEvents.Add(rawEvent);
                }
            }

            // After all events have been processed, if any, validate the events list to be non malformed (!)...
            if (eventCount == 1)  // Only one event
            {   // Only two valid types of log here: a device time stamp update and an error-corrected log
                // A packet with a single event is valid only as a standalone time-stamp update or
                // error-corrected marker. A lone SessionBegin, for example, throws here, and an
                // empty payload falls to the else branch and throws because sessionBeginCount is
                // not 1.
                if (firstEventCode != XpapFC2ComplianceEventCodes.DeviceTimeStampUpdate &&
                    firstEventCode != XpapFC2ComplianceEventCodes.ErrorCorrectedLogData)
                    throw new UdfException("Malformed Compliance Packet", UDFParserErrorType.UDF_MALFORMED_COMPLIANCE_PACKET);
            }
            else if (sessionBeginCount != 1 || sessionEndCount != 1 ||
                    openCloseConnectionStatus != 0 ||
                    firstEventCode != XpapFC2ComplianceEventCodes.SessionBegin ||
                    lastEventCode != XpapFC2ComplianceEventCodes.SessionEnd)
                throw new UdfException("Malformed Compliance Packet", UDFParserErrorType.UDF_MALFORMED_COMPLIANCE_PACKET);

            // The single-diagnostic packets accepted above log no session events, so they leave
            // Duration unchanged.
            if (session.EventLog.Count > 0)  // A valid Compliance packet must have at least one event...
            {
                // Duration is taken from the session's LastEventRelativeTime, the base the delta
                // timestamps were added to. ParseSuperComplianceDetailsEventPacket later throws
                // for any detail event whose offset is beyond it.
                session.Duration = session.LastEventRelativeTime;
            }
            return session;
        }

        #endregion
        #region UDFv2 Compliance event sub-handlers

        /// <summary>
        /// Decodes the condition byte at the cursor and logs the therapy-start state change at time
        /// zero. It then reads the 12-byte prescription block and, for super-compliance logs, two
        /// more pressure bytes. The therapy mode it sets on the session decides how every later
        /// pressure in the packet, and in the details packet, is interpreted.
        /// </summary>
        private static RawEvent ParseSessionBegin(TherapySession session, DataEnumerator eventEnumerator, XpapFamilyFC2SummaryBuilder summaryBuilder, bool superCompliance)
        {
            var rawEvent = new RawEvent(XpapFC2ComplianceEventCodes.SessionBegin.ToString());

            // The feature flags written into this object here are read later by
            // ParseConnectionStatistics, so SessionBegin has to be parsed before any disconnect
            // statistics.
            var qSessionData = session.DeviceSpecificTherapySessionData as Q50SeriesTherapyData;
            // Should never happen!
            if (qSessionData == null)
                throw new UdfException("Unexpected null value of QSeriesTherapySession", UDFParserErrorType.UDF_PARSING_ERROR);

            // extract Session-Begin start condition
            byte beginCondition = eventEnumerator.CurrentByte;
            // Layout of the condition byte: 0x80 is the flow sensor error, 0x40, 0x20 and 0x10 are
            // feature flags read only for super-compliance logs, and the low nibble is the start
            // cause. For example, 0x92 means a flow error, logging mechanism Logic2 when
            // super-compliance is set, and cause 2, SystemClock.
            qSessionData.FlowSensorErrorAtSessionStart = (beginCondition & 0x80) != 0;
            rawEvent.Data.Add("Flow Sensor Error", qSessionData.FlowSensorErrorAtSessionStart.ToString());
            if (superCompliance)  // Special Handling for Super-Compliance logs!
            {
                qSessionData.DeviceDifferentiatesObstructedAndClearAirwayApneas = (beginCondition & 0x40) != 0;
                rawEvent.Data.Add("Device Differentiates Obstructed And Clear Airway Apneas", qSessionData.DeviceDifferentiatesObstructedAndClearAirwayApneas.ToString());
                qSessionData.DeviceDetectsRERAs = (beginCondition & 0x20) != 0;
                rawEvent.Data.Add("Device Detects RERAs", qSessionData.DeviceDetectsRERAs.ToString());
                // A clear 0x10 bit stores the enum's zero value; a set bit stores Logic2.
                qSessionData.PressurePointLoggingMechanism = (beginCondition & 0x10) == 0 ? 0 : PressurePointLoggingMechanismType.Logic2;
                rawEvent.Data.Add("Pressure Point Logging Mechanism", qSessionData.PressurePointLoggingMechanism.ToString());
            }
            // Masking to the low nibble gives 0 to 15. MapStartCondition throws for any value
            // above 6.
            byte cause = (byte)(beginCondition & 0x0F);
            session.StartCondition = MapStartCondition(cause, superCompliance);
            rawEvent.Data.Add("Cause", session.StartCondition.ToString());

            // Therapy start sits at relative time zero, the origin for every later delta timestamp
            // in this session.
            session.AddEvent(new StateChangeEvent(StateChangeEventType.StartInspiratoryPositiveAirwayPressureSinglePressureTherapy, TimeSpan.Zero));
            
            // This has to run after the condition byte, because it reads from the byte after the
            // cursor. It also sets session.TherapyMode, which the super-compliance checks below
            // depend on.
            var precription = ParsePrescriptionBlock(session, eventEnumerator, summaryBuilder);
            session.Prescription = precription;
            // Merge keeps existing keys, so prescription entries are added without replacing the
            // flag and cause entries already on the begin event.
            Merge(precription, rawEvent.Data);

            // Special Handling for Super-Compliance logs!
            if (superCompliance)
            {
                // The device doesn't log what the values were from the previous prescription
                // so we don't know what they are to track what's added/subtracted
                byte amount = eventEnumerator.TryGetNext();
                // Same scaling as the prescription. For single-pressure modes the raw range is 40
                // to 200 (4.0 to 20.0); for other modes it is 40 to 250 (4.0 to 25.0).
                // Out-of-range values throw only after the value has been logged.
                var pressure = (float)Math.Round((amount * PRESSURE_SCALE), 1);
                if (TherapyModeUtilities.IsSinglePressureMode(session.TherapyMode))
                {
                    rawEvent.Data.Add("CPAP Pressure", pressure.ToString());
                    if ((amount < 40) || (amount > 200)) 
                        throw new UdfException("Bad CPAP Pressure value", UDFParserErrorType.UDF_BAD_CPAP_PRESSURE_SETTING, pressure);
                }
                else
                {
                    rawEvent.Data.Add("EPAP Pressure", pressure.ToString());
                    if ((amount < 40) || (amount > 250))
                        throw new UdfException("Bad Bi-PAP Pressure value", UDFParserErrorType.UDF_BAD_BILEVEL_PRESSURE_SETTING, pressure);
                }
                // The second byte is always consumed so the cursor stays aligned. It is validated
                // and logged as IPAP only for modes that are not single-pressure.
                amount = eventEnumerator.TryGetNext();
                pressure = (float)Math.Round((amount * PRESSURE_SCALE), 1);
                if (!TherapyModeUtilities.IsSinglePressureMode(session.TherapyMode))
                {
                    rawEvent.Data.Add("IPAP Pressure", pressure.ToString());
                    if ((amount < 40) || (amount > 250))
                        throw new UdfException("Bad Bi-PAP Pressure value", UDFParserErrorType.UDF_BAD_BILEVEL_PRESSURE_SETTING, pressure);
                }
            }

            return rawEvent;
        }

        /// <summary>
        /// Reads, in order, a two-byte delta timestamp, the stop cause, the ramp activation count
        /// and the humidifier status byte. It then logs the therapy suspension at the previous
        /// event time plus the delta.
        /// </summary>
        private static RawEvent ParseSessionEnd(TherapySession session, DataEnumerator eventEnumerator, XpapFamilyFC2SummaryBuilder summaryBuilder, bool superCompliance)
        {
            var rawEvent = new RawEvent(XpapFC2ComplianceEventCodes.SessionEnd.ToString());

            var qSessionData = session.DeviceSpecificTherapySessionData as Q50SeriesTherapyData;
            if (qSessionData == null)  // Should never happen!
                throw new UdfException("Unexpected null value of QSeriesTherapySession", UDFParserErrorType.UDF_PARSING_ERROR);
                    
            // The delta counts seconds since the previous logged event, not since session start.
            // The cumulative entry adds it to LastEventRelativeTime, so a delta of 100 after a
            // last event at 3600 s shows 01:01:40.
            uint relativeTimestamp = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Relative Timestamp", TimeSpan.FromSeconds((double)relativeTimestamp).ToString());
            rawEvent.Data.Add("Cumulative Relative Timestamp", session.LastEventRelativeTime.Add(TimeSpan.FromSeconds((double)relativeTimestamp)).ToString());
            // Stop codes 5 and above are handled by MapStopCondition, which accepts 5 only for
            // super-compliance logs.
            byte cause = eventEnumerator.TryGetNext();
            session.StopCondition = MapStopCondition(cause, superCompliance);
            rawEvent.Data.Add("Cause", session.StopCondition.ToString());

            // This is a single raw byte, so the count runs from 0 to 255.
            qSessionData.NumberOfRampActivations = eventEnumerator.TryGetNext();
            rawEvent.Data.Add("Num Ramp Activations", qSessionData.NumberOfRampActivations.ToString());

            // Humidifier Status

            byte humidifierRawStatus = eventEnumerator.TryGetNext();
            bool humidifierPresencePresent = false;
            bool humidifierNoChangeInTherapy = false;
            byte udfHumidifierSetting = 0x00;  // S&D says 0 = no change, 1-5 setting value
            byte encoreHumidifierSetting = 0x00; // Encore say 0=Off, 1-6 (no setting using 7)
            // For example, 0xC3 unpacks to a present humidifier with the no-change bit set and
            // setting 3.
            UnpackHumidifierSetting(humidifierRawStatus, out humidifierPresencePresent, out humidifierNoChangeInTherapy, out udfHumidifierSetting, out encoreHumidifierSetting);
            rawEvent.Data.Add("Humidifier Present", humidifierPresencePresent.ToString());
            rawEvent.Data.Add("Humidifier Setting", udfHumidifierSetting.ToString());
            // Only the low six bits form the setting, so values 6 to 63 throw. This check does not
            // look at the presence flag.
            if (udfHumidifierSetting > 5) 
                throw new UdfException("Bad Humidifier Status in Session End", UDFParserErrorType.UDF_BAD_HUMIDITY_STATUS, udfHumidifierSetting);

            // An absent humidifier reports 0 to the summary. A present humidifier with setting 0
            // reports 7, because UnpackHumidifierSetting remaps it.
            if (!humidifierPresencePresent)
            {
                summaryBuilder.SetHumidifierSetting(0);
            }
            else
            {
                summaryBuilder.SetHumidifierSetting(encoreHumidifierSetting);
            }

            // CalcRelativeTime combines the previous event time with this delta, the same way the
            // connect and disconnect handlers place their events.
            session.AddEvent(new StateChangeEvent(StateChangeEventType.InspiratoryPositiveAirwayPressureSuspended, DeviceEvent.CalcRelativeTime(session.LastEventRelativeTime, relativeTimestamp)));
            return rawEvent;
        }

        /// <summary>
        /// Handles both directions of a patient connection. Each logs a state change at the
        /// previous event time plus a two-byte delta. A connect opens the connection in the summary
        /// builder and on the session, and repeats the prescription pressures at the connect time.
        /// A disconnect closes both and, for super-compliance logs, parses the statistics block
        /// that follows in the stream.
        /// </summary>
        private static RawEvent ParsePatientConnectDisconnect(XpapFC2ComplianceEventCodes eventCode, TherapySession session, DataEnumerator eventEnumerator, XpapFamilyFC2SummaryBuilder summaryBuilder, bool superCompliance)
        {
            var rawEvent = new RawEvent(eventCode.ToString());

            uint relativeTimestamp = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Relative Timestamp", TimeSpan.FromSeconds((double)relativeTimestamp).ToString());
            rawEvent.Data.Add("Cumulative Relative Timestamp", session.LastEventRelativeTime.Add(TimeSpan.FromSeconds((double)relativeTimestamp)).ToString());

            // The caller passes only PatientConnect or PatientDisconnect, so anything that is not
            // a connect is treated as a disconnect.
            StateChangeEventType stateChangeType = eventCode == XpapFC2ComplianceEventCodes.PatientConnect 
                ? StateChangeEventType.PatientConnect : StateChangeEventType.PatientDisconnect;
            // For example, a previous event time of 00:30:00 and a delta of 90 place this event at
            // 00:31:30.
            TimeSpan secondsSinceSessionStart = DeviceEvent.CalcRelativeTime(session.LastEventRelativeTime, relativeTimestamp);
            StateChangeEvent statusChangeEvent = new StateChangeEvent(stateChangeType, secondsSinceSessionStart);
            session.AddEvent(statusChangeEvent);

            // Special Handling for Super-Compliance logs
            if (eventCode == XpapFC2ComplianceEventCodes.PatientConnect)
            {
                // The summary builder remembers the connect time, so SetConnectEnd can return the
                // connection's duration at the matching disconnect.
                summaryBuilder.SetConnectStart(statusChangeEvent.EventRelativeTime);

                // Now add SettingsChangeEvents from the current prescription (parsed when we processed the SessionBegin event)
                var qSessionData = session.DeviceSpecificTherapySessionData as Q50SeriesTherapyData;
                if (qSessionData != null && qSessionData.PressureSettings != null)
                {
                    // ParsePrescriptionBlock stored these settings at SessionBegin with time zero.
                    // Copies stamped with the connect time are added here, so the settings also
                    // appear at the start of each connection in the log.
                    foreach (var settingsChangeEvent in qSessionData.PressureSettings)
                    {
                        // [DT515158] - need to add these to the eventLog now that the connection has been established
                        session.AddEvent(new SettingsChangeEvent(settingsChangeEvent.Type, secondsSinceSessionStart, settingsChangeEvent.Value));
                    }
                }

                // start a connection tracking object in case we see SCD or SCDD packets.
                session.StartConnection(session.SessionStartTime + statusChangeEvent.EventRelativeTime);

            }
            // Special Handling for Super-Compliance logs
            else if (eventCode == XpapFC2ComplianceEventCodes.PatientDisconnect)
            {
                // The duration is measured from the connect time held by the builder. It closes
                // the session's connection record and serves as the weight for the per-connection
                // averages in the statistics block.
                TimeSpan connectionDuration = 
                    summaryBuilder.SetConnectEnd(statusChangeEvent.EventRelativeTime);
                session.EndConnection(connectionDuration);
                if (superCompliance)
                {
                    // The statistics block comes straight after the disconnect's timestamp bytes,
                    // so it must be read before the main loop looks for the next event code.
                    ParseConnectionStatistics(session, eventEnumerator, connectionDuration, summaryBuilder, rawEvent);
                }
            }
            return rawEvent;
        }

        /// <summary>
        /// Logs the two-byte delta and moves the session's last event time forward by it. Deltas of
        /// later events, including connection events in the details packet, then count from the
        /// rolled-over base.
        /// </summary>
        private static RawEvent ParseRollover(TherapySession session, DataEnumerator eventEnumerator)
        {
            var rawEvent = new RawEvent(XpapFC2ComplianceEventCodes.RelativeTimeRollover.ToString());

            uint relativeTimestamp = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Relative Timestamp", TimeSpan.FromSeconds((double)relativeTimestamp).ToString());
            rawEvent.Data.Add("Cumulative Relative Timestamp", session.LastEventRelativeTime.Add(TimeSpan.FromSeconds((double)relativeTimestamp)).ToString());

            // Since rollovers can happen in the midst of a spontaneous pair, we have to adjust the value of last event
            // time for all EFC2-SCD events...

            session.AdjustLastEventTimeBySeconds(relativeTimestamp);

            return rawEvent;
        }

        /// <summary>
        /// Maps the low nibble of the SessionBegin condition byte. Codes 0 to 6 map to named
        /// conditions, and 4 is accepted only in super-compliance logs. Codes 7 to 15 throw. Every
        /// accepted code assigns retVal, so the Normal default is never returned.
        /// </summary>
        private static SessionStartConditions MapStartCondition(byte cause, bool superCompliance)
        {
            // Set up the default return value...
            SessionStartConditions retVal = SessionStartConditions.Normal;
            switch (cause)
            {
                case 0:  // DID got cause 0 for device auto activation
                    retVal = SessionStartConditions.DeviceAutoStart;
                    break;
                case 1:
                    retVal = SessionStartConditions.PatientButton;
                    break;
                case 2:
                    retVal = SessionStartConditions.SystemClock;
                    break;
                case 3:
                    retVal = SessionStartConditions.RelayTriggered;
                    break;
                case 4:
                    retVal = SessionStartConditions.HardwareUnknown;
                    if (!superCompliance)  // We need to handle log files that may someday include these cause codes!
                        throw new UdfException("Invalid Session Start Condition", UDFParserErrorType.UDF_BAD_SESSION_START_CONDITION, cause);
                    break;
                case 5:
                    retVal = SessionStartConditions.DataCableConnected;
                    break;
                case 6:
                    retVal = SessionStartConditions.WirelessCommsActivated;
                    break;
                default:
                    retVal = SessionStartConditions.SessionStartConditionMax;
                    throw new UdfException("Invalid Session Start Condition", UDFParserErrorType.UDF_BAD_SESSION_START_CONDITION, cause);
            }
            return retVal;
        }

        /// <summary>
        /// Maps the stop cause byte. Codes 0 to 7 map to named conditions, and 5 is accepted only
        /// in super-compliance logs. Any other byte value throws. Every accepted code assigns
        /// retVal, so the Normal default is never returned.
        /// </summary>
        private static SessionStopConditions MapStopCondition(byte cause, bool superCompliance)
        {
            // Set up the default return value...
            SessionStopConditions retVal = SessionStopConditions.Normal;
            switch (cause)
            {
                case 0:
                    retVal = SessionStopConditions.DeviceAutoShutdown;
                    break;
                case 1:
                    retVal = SessionStopConditions.PatientButton;
                    break;
                case 2:
                    retVal = SessionStopConditions.SystemClock;
                    break;
                case 3:
                    retVal = SessionStopConditions.RelayTriggered;
                    break;
                case 4:
                    retVal = SessionStopConditions.HardwareUnknown;
                    break;
                case 5:
                    retVal = SessionStopConditions.WirelessCommsShutdown;
                    if (!superCompliance)  // We need to handle log files that may someday include these cause codes!
                        throw new UdfException("Invalid Session Stop Condition", UDFParserErrorType.UDF_BAD_SESSION_STOP_CONDITION, cause);
                    break;
                case 6:
                    retVal = SessionStopConditions.DataCableDisconnected;
                    break;
                case 7:
                    retVal = SessionStopConditions.WirelessCommsUnknown;
                    break;
                default:
                    retVal = SessionStopConditions.SessionStopConditionMax;
                    throw new UdfException("Invalid Session Stop Condition", UDFParserErrorType.UDF_BAD_SESSION_STOP_CONDITION, cause);
            }
            return retVal;
        }

        /// <summary>
        /// Reads the 31-byte statistics block that follows a super-compliance disconnect and passes
        /// each value to the summary builder; averaged pressures and leaks are weighted by
        /// connectionDuration. What the first four bytes mean depends on the therapy mode, and what
        /// the apnea fields mean depends on the SessionBegin flag, so both must be set before this
        /// runs.
        /// </summary>
        private static void ParseConnectionStatistics(TherapySession session, DataEnumerator eventEnumerator, 
            TimeSpan connectionDuration, XpapFamilyFC2SummaryBuilder summaryBuilder, RawEvent rawEvent)
        {
            var qSessionData = session.DeviceSpecificTherapySessionData as Q50SeriesTherapyData;
            if (qSessionData == null)  // Should never happen!
                throw new UdfException("Unexpected null value of QSeriesTherapySession", UDFParserErrorType.UDF_PARSING_ERROR);
                
            // All four bytes are read before the mode test, so the cursor moves past them even for
            // modes that take neither branch below.
            var connStats = new byte[4];
            for (int i = 0; i < connStats.Length; i++)
            {
                connStats[i] = eventEnumerator.TryGetNext();
            }

            float pressureTitrationData;
            if (TherapyModeUtilities.IsAutoCPAPMode(session.TherapyMode))
            {
                // Auto CPAP layout: minimum titrated, maximum titrated, ninety-percent and average
                // pressure, each raw byte scaled by 0.1, so 64 becomes 6.4. Min and max are
                // offered as candidates; the other two are combined using the connection duration.
                pressureTitrationData = (float)Math.Round(connStats[0] * PRESSURE_SCALE, 1);
                rawEvent.Data.Add("Minimum Titrated CPAP Pressure", pressureTitrationData.ToString());
                summaryBuilder.CandidateForMinTitratedCpap(pressureTitrationData);

                pressureTitrationData = (float)Math.Round(connStats[1] * PRESSURE_SCALE, 1);
                rawEvent.Data.Add("Maximum Titrated CPAP Pressure", pressureTitrationData.ToString());
                summaryBuilder.CandidateForMaxTitratedCpap(pressureTitrationData);

                pressureTitrationData = (float)Math.Round(connStats[2] * PRESSURE_SCALE, 1);
                rawEvent.Data.Add("Ninety percent Pressure", pressureTitrationData.ToString());
                summaryBuilder.AccumulateNinetyPctCPAPPressure(pressureTitrationData, connectionDuration);

                pressureTitrationData = (float)Math.Round(connStats[3] * PRESSURE_SCALE, 1);
                rawEvent.Data.Add("Average Pressure", pressureTitrationData.ToString());
                summaryBuilder.ComputeAveragePressure(pressureTitrationData, connectionDuration);
            }
            else if (TherapyModeUtilities.IsAutoBiPAPMode(session.TherapyMode))
            {
                float ninetyPercentEPAPPressure;
                float ninetyPercentIPAPPressure;
                // Auto bilevel layout: maximum titrated EPAP and IPAP, then ninety-percent EPAP
                // and IPAP. This layout has no average pressure field.
                pressureTitrationData = (float)Math.Round(connStats[0] * PRESSURE_SCALE, 1);
                rawEvent.Data.Add("Maximum Titrated EPAP Pressure", pressureTitrationData.ToString());
                summaryBuilder.CandidateForMaxTitratedEpap(pressureTitrationData);

                pressureTitrationData = (float)Math.Round(connStats[1] * PRESSURE_SCALE, 1);
                rawEvent.Data.Add("Maximum Titrated IPAP Pressure", pressureTitrationData.ToString());
                summaryBuilder.CandidateForMaxTitratedIpap(pressureTitrationData);

                ninetyPercentEPAPPressure = (float)Math.Round(connStats[2] * PRESSURE_SCALE, 1);
                rawEvent.Data.Add("Ninety percent EPAP Pressure", ninetyPercentEPAPPressure.ToString());
                summaryBuilder.AccumulateNinetyPctEPAPPressure(ninetyPercentEPAPPressure, connectionDuration);

                ninetyPercentIPAPPressure = (float)Math.Round(connStats[3] * PRESSURE_SCALE, 1);
                rawEvent.Data.Add("Ninety percent IPAP Pressure", ninetyPercentIPAPPressure.ToString());
                summaryBuilder.AccumulateNinetyPctIPAPPressure(ninetyPercentIPAPPressure, connectionDuration);
            }

            // These are four two-byte fields. TryMoveNext steps onto each field's first byte
            // before TryTwoByte reads it, and every two-byte field below follows the same
            // convention.
            var unioData = new uint[4];
            for (int i = 0; i < unioData.Length; i++)
            {
                eventEnumerator.TryMoveNext();
                unioData[i] = byteManipulator.TryTwoByte(eventEnumerator);
            }
            // Special Handling for QSeriesV2 Devices that DO differentiate between obstructed and clear airway apneas
            if (qSessionData.DeviceDifferentiatesObstructedAndClearAirwayApneas)
            {
                // The device holds the times in minutes rather than seconds...
                rawEvent.Data.Add("Measured Time Of Obstructed Airway Apnea", unioData[0].ToString());
                // Times arrive in minutes, so a raw 3 adds 00:03:00 of obstructed apnea time. The
                // counts are passed on unchanged.
                summaryBuilder.IncrementTimeInObstructedAirwayApnea(TimeSpan.FromMinutes((double)unioData[0]));
                rawEvent.Data.Add("Obstructed Airway Apnea Count", unioData[1].ToString());
                summaryBuilder.IncrementObstructedAirwayApneaCounter(unioData[1]);
                rawEvent.Data.Add("Measured Time Of Clear Airway Apnea", unioData[2].ToString());
                summaryBuilder.IncrementTimeInClearAirwayApnea(TimeSpan.FromMinutes((double)unioData[2]));
                rawEvent.Data.Add("Clear Airway Apnea Count", unioData[3].ToString());
                summaryBuilder.IncrementClearAirwayApneaCounter(unioData[3]);
            }
            // "Normal" Apnea handling.
            else
            {
                // The device holds the times in minutes rather than seconds...
                rawEvent.Data.Add("Measured Time Of Apnea", unioData[0].ToString());
                // Same unit here: a raw 12 adds twelve minutes of apnea time. The second and third
                // fields are the apnea count and the NRAH count.
                summaryBuilder.IncrementTimeInApnea(TimeSpan.FromMinutes((double)unioData[0]));
                rawEvent.Data.Add("Apnea Count", unioData[1].ToString());
                summaryBuilder.IncrementApneaCounter(unioData[1]);
                rawEvent.Data.Add("NRAH Count", unioData[2].ToString());
                summaryBuilder.IncrementNRAHCounter(unioData[2]);
            }

            eventEnumerator.TryMoveNext();
            // Variable breathing, large leak and periodic breathing times are also in minutes, so
            // each raw value goes through TimeSpan.FromMinutes.
            uint timeOfVariableBreathing = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Measured Time Of Variable Breathing", timeOfVariableBreathing.ToString());
            // The device holds the times in minutes rather than seconds...
            summaryBuilder.IncrementTimeOfVariableBreathing(TimeSpan.FromMinutes((double)timeOfVariableBreathing));

            eventEnumerator.TryMoveNext();
            uint timeOfLargeLeak = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Measured Time Of Large Leak", timeOfLargeLeak.ToString());
            // The device holds the times in minutes rather than seconds...
            summaryBuilder.IncrementTimeOfLargeLeak(TimeSpan.FromMinutes((double)timeOfLargeLeak));

            eventEnumerator.TryMoveNext();
            uint timeOfPeriodicBreathing = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Measured Time Of Periodic Breathing", timeOfPeriodicBreathing.ToString());
            // The device holds the times in minutes rather than seconds...
            summaryBuilder.IncrementTimeOfPeriodicBreathing(TimeSpan.FromMinutes((double)timeOfPeriodicBreathing));

            eventEnumerator.TryMoveNext();
            uint severeSnoreCount = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Severe Snore Count", severeSnoreCount.ToString());
            // The counts are narrowed to ushort for the builder, and a two-byte field fits in that
            // range.
            summaryBuilder.IncrementSevereSnoreCounter((ushort)severeSnoreCount);

            eventEnumerator.TryMoveNext();
            uint hypopneaCount = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Hypopnea Count", hypopneaCount.ToString());
            summaryBuilder.IncrementHypopneaCounter((ushort)hypopneaCount);

            eventEnumerator.TryMoveNext();
            // The large leak count is recorded only in the raw event. It is still read so that the
            // fields after it stay aligned.
            uint largeLeakAHCount = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Large Leak AH Count", largeLeakAHCount.ToString());

            eventEnumerator.TryMoveNext();
            uint reraCount = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("RERA Count", reraCount.ToString());
            // The RERA field is always consumed. It is added to the summary only when SessionBegin
            // flag 0x20 said the device detects RERAs.
            if (qSessionData.DeviceDetectsRERAs)
            {
                summaryBuilder.IncrementReraCounter((ushort) reraCount);
            }

            eventEnumerator.TryMoveNext();
            uint flowLimitation = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Flow Limitation", flowLimitation.ToString());
            summaryBuilder.IncrementFlowLimitationCounter((ushort) flowLimitation);

            // The last three leak bytes are used unscaled, unlike the pressure bytes. Like every
            // single-byte field here, they are read with TryGetNext and no separate move.
            byte leak = eventEnumerator.TryGetNext();
            rawEvent.Data.Add("Ninety percent Leak", leak.ToString());
            summaryBuilder.AccumulateNinetyPctLeak((float) leak, connectionDuration);

            leak = eventEnumerator.TryGetNext();
            rawEvent.Data.Add("Average Leak", leak.ToString());
            summaryBuilder.AccumulateAverageLeak((float)leak, connectionDuration);

            leak = eventEnumerator.TryGetNext();
            rawEvent.Data.Add("Maximum Leak", leak.ToString());
            summaryBuilder.CandidateForMaxLeak((float) leak);
        }

        #region Prescription parsing helper methods

        /// <summary>
        /// Used when parsing the prescription block as a part of a compliance event log.
        /// We are assuming being correct that this was upward compatible with older firmware
        /// from the QSeries for FC1. (particularly, that the Patient could set max ramp pressure...).
        /// May fail!
        /// </summary>
        /// <param name="session">The session that we've currently recognized as being processed out of the input reader or file
        /// against which we are currently working.  The TherapyMode value in the session will be set by this method, all other
        /// settings will be captured as SettingsChangeEvoents in the event log of the session.</param>
        /// <param name="eventEnumerator">For access to the binary data we are parsing.</param>
        /// <param name="summaryBuilder">For capturing event data as we parse it for compliance summary generation.</param>
        /// <returns>A dictionary with all the settings parsed, for later inclusion in an UDF compliance Event object.</returns>
        private static Dictionary<string, string> ParsePrescriptionBlock(TherapySession session, DataEnumerator eventEnumerator, 
            XpapFamilyFC2SummaryBuilder summaryBuilder)
        {
            // Fields are read strictly in block order, and each sub-parser consumes a fixed number
            // of bytes. Reordering the calls, or changing one parser's length, shifts every later
            // field.
            var retVal = new Dictionary<string, string>();  // For constructing a Dictionary of the Rx to return to caller...

            // The mode must be set before ParsePressureSettings, which picks the pressure layout
            // from it. It must also be set before ParseComfortFeatureSettings, which may replace
            // it with a comfort-feature variant and call SetMode again.
            session.TherapyMode = ParseTherapyModeSetting(eventEnumerator);
            summaryBuilder.SetMode(session);
            retVal.Add("Therapy Mode", session.TherapyMode.ToString());

            // This always consumes three bytes, whatever the mode, so the ramp settings start at
            // the same offset in every block.
            var pressureSettings = ParsePressureSettings(session.TherapyMode, eventEnumerator);
            var q50PlatformData = session.DeviceSpecificTherapySessionData as Q50SeriesTherapyData;
            if (q50PlatformData != null)
            {
                // Stored so ParsePatientConnectDisconnect can repeat these settings at each
                // connect time.
                q50PlatformData.PressureSettings = pressureSettings;
            }
            foreach (SettingsChangeEvent sce in pressureSettings)
            {
                // Each pressure setting goes to the matching builder setter. Max PS is accepted
                // but only logged, and any other type throws.
                switch (sce.Type)
                {
                    case SettingsChangeEventType.ConstantPressureTherapyEPAPIPAP:
                        summaryBuilder.SetCpapSetting(sce.Value);
                        break;
                    case SettingsChangeEventType.InspiratoryPositiveAirwayPressureBiLevelOrASV:
                        summaryBuilder.SetEpapSetting(sce.Value);
                        break;
                    case SettingsChangeEventType.InspiratoryPositiveAirwayPressureVariablePressureSupportASV:
                        summaryBuilder.SetIpapSetting(sce.Value);
                        break;
                    case SettingsChangeEventType.AutoSetMinimumPressure:
                        summaryBuilder.CandidateForMinCpapSetting(sce.Value);
                        break;
                    case SettingsChangeEventType.AutoSetMaximumPressure:
                        summaryBuilder.CandidateForMaxCpapSetting(sce.Value);
                        break;
                    case SettingsChangeEventType.AutoSetEPAPMinimumPressure:
                        summaryBuilder.CandidateForMinEpapSetting(sce.Value);
                        break;
                    case SettingsChangeEventType.AutoSetIPAPMaximumPressure:
                        summaryBuilder.CandidateForMaxIpapSetting(sce.Value);
                        break;
                    case SettingsChangeEventType.MaxPSPressureSupport:
                        break;
                    default:
                        throw new UdfException("Unknown pressure setting type", UDFParserErrorType.UDF_UNKNOWN_RX_SETTING_TYPE, sce);
                }
                // Each setting is logged at relative time zero. In the returned dictionary its key
                // is the type name plus "Setting", and its value uses invariant culture, so 12.5
                // never prints as 12,5.
                session.AddEvent(sce);
                retVal.Add(sce.Type + "Setting", sce.Value.ToString(CultureInfo.InvariantCulture));
            }

            var rampSettings = ParseRampSettings(eventEnumerator);
            // Merge keeps any key that is already present, so a later sub-parser cannot overwrite
            // an earlier one's entry.
            Merge(rampSettings, retVal);

            // This overload can change session.TherapyMode and log a Flex setting event, so it
            // must come after the pressure settings have been dispatched under the base mode.
            var comfortFeatureSettings = ParseComfortFeatureSettings(session, summaryBuilder, eventEnumerator);
            Merge(comfortFeatureSettings, retVal);

            // The humidifier overload that takes the session also logs a time-zero settings event
            // for the humidifier.
            var humidifierSetting = ParseHumidifierSetting(session, eventEnumerator);
            Merge(humidifierSetting, retVal);

            var resistanceSettings = ParseResistanceSettings(eventEnumerator);
            Merge(resistanceSettings, retVal);

            var altitudeSettings = ParseAltitudeSetting(eventEnumerator);
            Merge(altitudeSettings, retVal);

            var autoStartStop = ParseMiscEnableSettings(eventEnumerator);
            Merge(autoStartStop, retVal);

            var timeZoneOffsetSettings = ParseTimeZoneOffsetSettings(eventEnumerator);
            Merge(timeZoneOffsetSettings, retVal);

            return retVal;
        }

        /// <summary>
        /// Reads one byte: 0 is CPAP, 1 BiLevel, 2 Auto and 3 Seamless. Any other value throws with
        /// the raw byte attached.
        /// </summary>
        private static TherapyModes ParseTherapyModeSetting(DataEnumerator eventEnumerator)
        {
            byte modeValue = eventEnumerator.TryGetNext();
            TherapyModes therapyMode = TherapyModes.TherapyModeNotSpecified;
            switch (modeValue)
            {
                case 0x00:
                    therapyMode = TherapyModes.ConstantPositiveAirwayPressure;
                    break;
                case 0x01:
                    therapyMode = TherapyModes.BiLevel;
                    break;
                case 0x02:
                    therapyMode = TherapyModes.Auto;
                    break;
                case 0x03:
                    therapyMode = TherapyModes.Seamless;
                    break;
                default:
                    throw new UdfException("Bad Therapy Mode Rx value", UDFParserErrorType.UDF_BAD_THERAPY_MODE_RX_SETTING, modeValue);
            }
            return therapyMode;
        }

        /// <summary>
        /// A handy function that is used to parse the Rx settings that contain the prescription
        /// of pressure settings.
        /// </summary>
        /// <param name="therapyMode">Controls how many SettingsChangeEvents are created and added</param>
        /// <param name="eventEnumerator">Used for reading the parameter block data</param>
        /// <returns>A List of SettingsChangeEvents the caller can iterate to make changes to TherapyStatistics and logs.</returns>
        private static List<SettingsChangeEvent> ParsePressureSettings(TherapyModes therapyMode, DataEnumerator eventEnumerator)
        {
            // Each mode consumes exactly three bytes. CPAP reads one pressure and skips two,
            // BiLevel and Auto read two and skip one, and Seamless reads three. The settings are
            // returned in reading order, and each is stamped at time zero by
            // ParseSinglePressureSetting.
            var settings = new List<SettingsChangeEvent>();

            switch (therapyMode)
            {
                case TherapyModes.ConstantPositiveAirwayPressure:
                    settings.Add(ParseSinglePressureSetting(eventEnumerator, SettingsChangeEventType.ConstantPressureTherapyEPAPIPAP));
                    eventEnumerator.TryMove(2);
                    break;
                case TherapyModes.BiLevel:
                    settings.Add(ParseSinglePressureSetting(eventEnumerator, SettingsChangeEventType.InspiratoryPositiveAirwayPressureBiLevelOrASV));
                    settings.Add(ParseSinglePressureSetting(eventEnumerator, SettingsChangeEventType.InspiratoryPositiveAirwayPressureVariablePressureSupportASV));
                    eventEnumerator.TryMove(1);
                    break;
                case TherapyModes.Auto:
                    settings.Add(ParseSinglePressureSetting(eventEnumerator, SettingsChangeEventType.AutoSetMinimumPressure));
                    settings.Add(ParseSinglePressureSetting(eventEnumerator, SettingsChangeEventType.AutoSetMaximumPressure));
                    eventEnumerator.TryMove(1);
                    break;
                case TherapyModes.Seamless:
                    settings.Add(ParseSinglePressureSetting(eventEnumerator, SettingsChangeEventType.AutoSetEPAPMinimumPressure));
                    settings.Add(ParseSinglePressureSetting(eventEnumerator, SettingsChangeEventType.AutoSetIPAPMaximumPressure));
                    settings.Add(ParseSinglePressureSetting(eventEnumerator, SettingsChangeEventType.MaxPSPressureSupport));
                    break;
            }
            return settings;
        }

        /// <summary>
        /// Parses and validates the value of an individual pressure setting.  The caller is
        /// responsible for advancing eventEnumerator to the proper byte in the stream of bytes being accessed.
        /// </summary>
        /// <param name="eventEnumerator">The enumerator to manipulate</param>
        /// <param name="settingType">For determining which restricted ranges to apply</param>
        /// <returns></returns>
        private static SettingsChangeEvent ParseSinglePressureSetting(DataEnumerator eventEnumerator, SettingsChangeEventType settingType)
        {
            // Ranges are checked on the raw byte. CPAP and auto limits are 40 to 200 (4.0 to
            // 20.0), bilevel and auto bilevel 40 to 250 (4.0 to 25.0), and Max PS 30 to 80 (3.0 to
            // 8.0). So a Max PS byte of 35 gives 3.5 and passes, while 25 throws.
            byte amount = eventEnumerator.TryGetNext();
            var pressure = (float)Math.Round((amount * PRESSURE_SCALE), 1);
            switch (settingType)
            {
                case SettingsChangeEventType.AutoSetMinimumPressure:
                case SettingsChangeEventType.AutoSetMaximumPressure:
                case SettingsChangeEventType.ConstantPressureTherapyEPAPIPAP:
                    if ((amount < 40) || (amount > 200))
                        throw new UdfException("Bad CPAP Pressure Rx value", UDFParserErrorType.UDF_BAD_CPAP_PRESSURE_RX_SETTING, pressure);
                    break;
                case SettingsChangeEventType.AutoSetEPAPMinimumPressure:
                case SettingsChangeEventType.AutoSetIPAPMaximumPressure:
                case SettingsChangeEventType.InspiratoryPositiveAirwayPressureBiLevelOrASV:
                case SettingsChangeEventType.InspiratoryPositiveAirwayPressureVariablePressureSupportASV:
                    if ((amount < 40) || (amount > 250))
                        throw new UdfException("Bad Bi-PAP Pressure Rx value", UDFParserErrorType.UDF_BAD_BILEVEL_PRESSURE_RX_SETTING, pressure);
                    break;
                case SettingsChangeEventType.MaxPSPressureSupport:
                    if ((amount < 30) || (amount > 80))
                        throw new UdfException("Bad Max Pressure Support Rx value", UDFParserErrorType.UDF_BAD_MAX_PS_RX_SETTING, pressure);
                    break;
            }
            // Stamped at time zero. ParsePrescriptionBlock logs it as the session's initial
            // setting, and the connect handler later repeats it at each connect time.
            return new SettingsChangeEvent(settingType, TimeSpan.Zero, pressure);

        }

        /// <summary>
        /// Reads and validates the prescription settings that control Ramp activity.  Return them as 
        /// name-value pairs in a dictionary.  The caller is responsible for advancing eventEnumerator
        /// to the proper byte in the stream of data being accessed.
        /// </summary>
        /// <param name="eventEnumerator">Used for reading the parameter block data</param>
        /// <returns>Dictionary of name-value pairs.  Value entries are rendered as strings.</returns>
        private static Dictionary<string, string> ParseRampSettings(DataEnumerator eventEnumerator)
        {
            var retVal = new Dictionary<string, string>();
            uint minutes, pressure;

            // The ramp time must be a multiple of five no greater than 45, and integer division
            // tests this. For example, 17 gives (17/5)*5 = 15, which is not 17, so it throws. Zero
            // passes and reads as Disabled.
            minutes = eventEnumerator.TryGetNext();
            retVal.Add("Ramp Time", minutes == 0 ? "Disabled" : minutes.ToString(CultureInfo.InvariantCulture));
            if (minutes > 45 || (((minutes / 5) * 5) != minutes))
                throw new UdfException("Bad Ramp Time Rx value", UDFParserErrorType.UDF_BAD_RAMP_TIME_RX_SETTING, minutes);

            // The start pressure byte has no range check. 0 reads as Disabled, and 40 is scaled
            // and shown as 4.
            pressure = eventEnumerator.TryGetNext();
            var scaledPressure = (float)Math.Round((pressure * PRESSURE_SCALE), 1);
            retVal.Add("Ramp Start Pressure", pressure == 0 ? "Disabled" : scaledPressure.ToString(CultureInfo.InvariantCulture));
            return retVal;
        }

        /// <summary>
        /// This method is typically used during Session-Init writebacks.
        /// </summary>
        private static Dictionary<string, string> ParseComfortFeatureSettings(TherapySession session, XpapFamilyFC2SummaryBuilder summaryBuilder, DataEnumerator eventEnumerator)
        {
            // Decodes the byte with the overload that does not touch the session, then applies the
            // result to the session's mode and to the summary builder.
            bool comfortEnabled; XpapFC2ComfortTypeCodes comfortType; byte comfortSetting;
            var retVal = ParseComfortFeatureSettings(eventEnumerator, out comfortEnabled, out comfortType, out comfortSetting);
            
            // Only when the comfort algorithm is enabled to we need to alter the therapy mode, 
            // cause a settings change event, etc.
            if (comfortEnabled)
            {
                TherapyModes newTherapyMode = TherapyModes.TherapyModeNotSpecified;
                TherapyModes invalid = TherapyModes.TherapyModeNotSpecified;

                // Allowed combinations: CPAP and Auto accept Flex or AFlex, while BiLevel and
                // Seamless accept Flex or CFlex. Any other type for the mode throws, so an enabled
                // CFlex under CPAP fails here.
                switch (session.TherapyMode)
                {
                    case TherapyModes.ConstantPositiveAirwayPressure:
                        if (comfortType == XpapFC2ComfortTypeCodes.FlexType) 
                            newTherapyMode = TherapyModes.CpapPlusFlex;
                        else if (comfortType == XpapFC2ComfortTypeCodes.AFlex)
                            newTherapyMode = TherapyModes.CpapPlusAflex;
                        else
                            throw new UdfException("Comfort Type incompatible with Therapy Mode", UDFParserErrorType.UDF_COMFORT_INCOMPATIBLE_WITH_THERAPY_MODE, comfortType);
                        break;
                    case TherapyModes.BiLevel:
                        if (comfortType == XpapFC2ComfortTypeCodes.FlexType) 
                            newTherapyMode = TherapyModes.BiLevelPlusFlex;
                        else if (comfortType == XpapFC2ComfortTypeCodes.CFlex)
                            newTherapyMode = TherapyModes.BiLevelPlusCflex;
                        else 
                            throw new UdfException("Comfort Type incompatible with Therapy Mode", UDFParserErrorType.UDF_COMFORT_INCOMPATIBLE_WITH_THERAPY_MODE, comfortType);
                        break;
                    case TherapyModes.Auto:
                        if (comfortType == XpapFC2ComfortTypeCodes.FlexType)
                            newTherapyMode = TherapyModes.AutoCpapPlusFlex;
                        else if (comfortType == XpapFC2ComfortTypeCodes.AFlex)
                            newTherapyMode = TherapyModes.AutoCpapPlusAflex;
                        else 
                            throw new UdfException("Comfort Type incompatible with Therapy Mode", UDFParserErrorType.UDF_COMFORT_INCOMPATIBLE_WITH_THERAPY_MODE, comfortType);
                        break;
                    case TherapyModes.Seamless:
                        if (comfortType == XpapFC2ComfortTypeCodes.FlexType)
                            newTherapyMode = TherapyModes.AutoBiLevelPlusFlex;
                        else if (comfortType == XpapFC2ComfortTypeCodes.CFlex)
                            newTherapyMode = TherapyModes.AutoBiLevelPlusCflex;
                        else
                            throw new UdfException("Comfort Type incompatible with Therapy Mode", UDFParserErrorType.UDF_COMFORT_INCOMPATIBLE_WITH_THERAPY_MODE, comfortType);
                        break;
                }
                // newTherapyMode stays unspecified only when the current mode matched none of the
                // cases. In that case the mode and summary are left unchanged.
                if (newTherapyMode != invalid)
                {
                    // Update the context.
                    session.TherapyMode = newTherapyMode;
                    summaryBuilder.SetMode(session);
                }

                // Add the Flex Level setting change...  (if it is 'valid', i.e. '0' cannot be confused with no modification having been specified).
                // The UDF spec stares: "0  - No change" not "0 IS No change". (!)
                if (comfortSetting >= 1 && comfortSetting <= 3)  
                {
                    // Only levels 1 to 3 become a Flex event at time zero. Level 0 means no change
                    // and adds nothing.
                    session.AddEvent(new SettingsChangeEvent(SettingsChangeEventType.FlexSetting, TimeSpan.Zero, comfortSetting));
                    summaryBuilder.SetFlexSetting(comfortSetting);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Decodes the comfort byte without touching any session, so the set-config request path
        /// can reuse it. When bit 0x80 is clear, the other bits are ignored, comfortType stays at
        /// -1 and comfortSetting at 0.
        /// </summary>
        private static Dictionary<string, string> ParseComfortFeatureSettings(DataEnumerator eventEnumerator, out bool comfortEnable, 
            out XpapFC2ComfortTypeCodes comfortType, out byte comfortSetting)
        {
            var retVal = new Dictionary<string, string>();

            byte atomicStatus = eventEnumerator.TryGetNext();
            comfortEnable = (atomicStatus & 0x80) != 0;
            retVal.Add("Comfort Feature Enabled", comfortEnable.ToString(CultureInfo.InvariantCulture));
            comfortType = (XpapFC2ComfortTypeCodes) (-1);
            comfortSetting = 0;
            if (comfortEnable)
            {
                bool comfortLocked = (atomicStatus & 0x40) != 0;
                retVal.Add("Comfort Feature Locked", comfortLocked.ToString(CultureInfo.InvariantCulture));

                // Bits 5 to 3 hold the type and bits 2 to 0 the level. For example, 0x8A is
                // enabled, not locked, type 1 and setting 2. Types above 2 throw after they are
                // logged.
                comfortType = (XpapFC2ComfortTypeCodes)((atomicStatus >> 3) & 0x07);
                retVal.Add("Comfort Type", comfortType.ToString());  // This isn't exactly intuitive.  The bit-coded values really mean Setting=Type.
                if ((byte)comfortType > 2) 
                    throw new UdfException("Bad Comfort Type Rx value", UDFParserErrorType.UDF_BAD_COMFORT_TYPE_RX_SETTING, comfortType);

                // Note that this setting with a value of `0` means no change.  So it coexists without breaking any rule or apparent
                // convention that conflicts with how we expect the post-processors to handle the event values
                comfortSetting = (byte) (atomicStatus & 0x07);
                if (comfortSetting == 0)
                {
                    retVal.Add("Comfort Setting", "No Change");
                }
                else
                {
                    retVal.Add("Comfort Setting", comfortSetting.ToString(CultureInfo.InvariantCulture));
                    // Levels 4 to 7 throw after being recorded. Level 0 is reported as No Change
                    // and is never range-checked.
                    if (comfortSetting > 3)
                        throw new UdfException("Bad Comfort Setting Rx value", UDFParserErrorType.UDF_BAD_COMFORT_SETTING__RX_SETTING, comfortSetting);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Unpacks the humidifier setting byte.
        /// </summary>
        /// <param name="humidifierRawByte"></param>
        /// <param name="humidifierPresent"></param>
        /// <param name="humidifierNoChange"></param>
        /// <param name="udfHumidifierSetting"></param>
        /// <param name="encoreHumidifierSetting"></param>
        private static void UnpackHumidifierSetting(byte humidifierRawByte, out bool humidifierPresent,
            out bool humidifierNoChange, out byte udfHumidifierSetting, out byte encoreHumidifierSetting)
        {
            // Bit 0x80 is presence, bit 0x40 is no change, and the low six bits are the setting.
            // So 0x83 is a present humidifier with setting 3, and 0x03 is an absent one with
            // setting 3.
            humidifierPresent = (humidifierRawByte & 0x80) != 0;
            humidifierNoChange = (humidifierRawByte & 0x40) != 0;
            // Both outputs start from the same raw value. Only the encore value is remapped, and
            // only when a present humidifier has setting 0, which becomes 7.
            udfHumidifierSetting = encoreHumidifierSetting = (byte)(humidifierRawByte & 0x3F);
            // If the thing doesn't have the humidifier, no setting is true zero.  That is what encore expects if present is false.
            // A present humidifier with a setting of 0 is reported to Encore as 7.
            if (humidifierPresent && udfHumidifierSetting == 0) encoreHumidifierSetting = 7;
        }

        /// <summary>
        /// Logs the initial humidifier setting at time zero: the encore-encoded value when the
        /// humidifier is present, otherwise 0. A present humidifier with raw setting 0 is therefore
        /// logged as 7.
        /// </summary>
        private static Dictionary<string, string> ParseHumidifierSetting(TherapySession session, DataEnumerator eventEnumerator)
        {
            bool humidity; byte setting;
            var retVal = ParseHumidifierSetting(eventEnumerator, out humidity, out setting);
            session.AddEvent(new SettingsChangeEvent(SettingsChangeEventType.HumidifierSetting, TimeSpan.Zero, humidity ? setting : 0));
            return retVal;
        }

        /// <summary>
        /// Values 6 to 63 in the low six bits throw after the three entries are recorded. This
        /// range check does not look at the presence flag.
        /// </summary>
        private static Dictionary<string, string> ParseHumidifierSetting(DataEnumerator eventEnumerator, out bool humidifierPresent, out byte encoreHumidifierSetting)
        {
            var retVal = new Dictionary<string, string>();

            byte humidifierRawData = eventEnumerator.TryGetNext();
            humidifierPresent = false;
            bool humidifierNoChange = false;
            byte udfHumidifierSetting = 0x00;  // S&D says 0 = no change, 1-5 setting value
            encoreHumidifierSetting = 0x00; // Encore say 0=Off, 1-6 (no setting using 7)
            UnpackHumidifierSetting(humidifierRawData, out humidifierPresent, out humidifierNoChange, out udfHumidifierSetting, out encoreHumidifierSetting);
            retVal.Add("Humidifier Present", humidifierPresent.ToString(CultureInfo.InvariantCulture));
            retVal.Add("Humidifier No Change", humidifierNoChange.ToString(CultureInfo.InvariantCulture));
            retVal.Add("Humidifier Setting", udfHumidifierSetting.ToString(CultureInfo.InvariantCulture));
            if (udfHumidifierSetting > 5)
                throw new UdfException("Bad Humidifier Setting Rx value", UDFParserErrorType.UDF_BAD_HUMIDITY_RX_SETTING, udfHumidifierSetting);
            return retVal;
        }

        private static Dictionary<string, string> ParseResistanceSettings(DataEnumerator eventEnumerator)
        {
            var retVal = new Dictionary<string, string>();

            // Bits: 0x80 lock, 0x40 user view, 0x20 no change, and the low three bits the setting.
            // So 0xC4 is locked, viewable, setting 4, and settings 6 and 7 throw.
            byte resistanceStatus = eventEnumerator.TryGetNext();
            bool resistanceLock = (resistanceStatus & 0x80) != 0;
            retVal.Add("Resistance Feature Locked", resistanceLock.ToString(CultureInfo.InvariantCulture));
            bool resistanceUser = (resistanceStatus & 0x40) != 0;
            retVal.Add("Allow User View Resistance Setting Screen", resistanceUser.ToString(CultureInfo.InvariantCulture));
            bool resistanceNoChange = (resistanceStatus & 0x20) != 0;
            retVal.Add("Resistance Setting No Change", resistanceNoChange.ToString(CultureInfo.InvariantCulture));
            uint resistanceSetting = (uint)resistanceStatus & 0x07;
            retVal.Add("Resistance Setting", resistanceSetting.ToString(CultureInfo.InvariantCulture));
            if (resistanceSetting > 5)
                throw new UdfException("Bad Resistance Setting Rx value", UDFParserErrorType.UDF_BAD_RESISTANCE_RX_SETTING, resistanceSetting);
            return retVal;
        }

        private static Dictionary<string, string> ParseAltitudeSetting(DataEnumerator eventEnumerator)
        {
            var retVal = new Dictionary<string, string>();

            // Values 0 to 3 are accepted, with 0 meaning No Change. Any higher byte throws after
            // it is recorded.
            uint altitudeSetting = eventEnumerator.TryGetNext();
            retVal.Add("Altitude", altitudeSetting == 0 ? "No Change" : altitudeSetting.ToString(CultureInfo.InvariantCulture));
            if (altitudeSetting > 3)
                throw new UdfException("Bad Altitude Setting Rx value", UDFParserErrorType.UDF_BAD_ALTITUDE_RX_SETTING, altitudeSetting);
            return retVal;
        }

        private static Dictionary<string, string> ParseMiscEnableSettings(DataEnumerator eventEnumerator)
        {
            var retVal = new Dictionary<string, string>();

            // Three two-bit fields, from the top: auto on, auto off and mask alert. Each is 0
            // Disable, 1 Enable or 2 No Change, and 3 throws. Bit 0x2 is the optional-screens
            // flag. For example, 0x62 is auto on Enable, auto off No Change, mask alert Disable,
            // with screens allowed.
            byte miscSettings = eventEnumerator.TryGetNext();
            byte autoOnCode = (byte)((miscSettings >> 6) & 0x3);
            switch (autoOnCode)
            {
                case 0:
                    retVal.Add("Auto On", "Disable");
                    break;
                case 1:
                    retVal.Add("Auto On", "Enable");
                    break;
                case 2:
                    retVal.Add("Auto On", "No Change");
                    break;
                default:
                    throw new UdfException("Bad Auto On Rx value", UDFParserErrorType.UDF_BAD_AUTO_ON_RX_SETTING, autoOnCode);
            }

            byte autoOffCode = (byte)((miscSettings >> 4) & 0x3);
            switch (autoOffCode)
            {
                case 0:
                    retVal.Add("Auto Off", "Disable");
                    break;
                case 1:
                    retVal.Add("Auto Off", "Enable");
                    break;
                case 2:
                    retVal.Add("Auto Off", "No Change");
                    break;
                default:
                    throw new UdfException("Bad Auto Off Rx value", UDFParserErrorType.UDF_BAD_AUTO_OFF_RX_SETTING, autoOffCode);
            }

            byte maskAlertCode = (byte)((miscSettings >> 2) & 0x3);
            switch (maskAlertCode)
            {
                case 0:
                    retVal.Add("Mask Alert", "Disable");
                    break;
                case 1:
                    retVal.Add("Mask Alert", "Enable");
                    break;
                case 2:
                    retVal.Add("Mask Alert", "No Change");
                    break;
                default:
                    throw new UdfException("Bad Mask Alert Rx value", UDFParserErrorType.UDF_BAD_MASK_RX_SETTING, maskAlertCode);
            }

            bool userViewOptionalScreens = (miscSettings & 0x2) != 0;
            retVal.Add("Allow User View Optional Screens", userViewOptionalScreens.ToString(CultureInfo.InvariantCulture));
            return retVal;
        }

        private static Dictionary<string, string> ParseTimeZoneOffsetSettings(DataEnumerator eventEnumerator)
        {
            var retVal = new Dictionary<string, string>();

            // Read as signed, so a raw 0xFB is -5. Values outside -24 to 24 throw after they are
            // recorded.
            sbyte timeZoneOffset = (sbyte)eventEnumerator.TryGetNext();
            retVal.Add("Time Zone Offset", timeZoneOffset.ToString(CultureInfo.InvariantCulture));
            if (timeZoneOffset < -24 || timeZoneOffset > 24)
                throw new UdfException("Bad Time Zone Rx value", UDFParserErrorType.UDF_BAD_TIMEZONE_RX_SETTING, timeZoneOffset);
            return retVal;
        }

        #endregion
        #endregion
        #region UDFv2 Super-Compliance Detail Event Packets

        /// <summary>
        /// Adds the details packet to a session already built from its compliance packet. It
        /// depends on that packet's connections, therapy mode, device data and Duration. Timed
        /// events go into a separate list, which is merged into the log and sorted only after the
        /// whole payload parses, so a throw leaves the event log as it was. Afterwards it builds
        /// the pressure histogram for auto modes and moves leak timestamps to interval starts.
        /// </summary>
        public static void ParseSuperComplianceDetailsEventPacket(UDFv2EventPacket packet, TherapySession session)
        {
            // The compliance parser creates this device data. Without it there are no feature
            // flags and no pressure point sequence counter to continue.
            var platformData = session.DeviceSpecificTherapySessionData as Q50SeriesTherapyData;
            if (platformData == null)
            {
                throw new UdfException("Missing device-specific portion of the TherapySession object", UDFParserErrorType.UDF_PARSING_ERROR);
            }

            // The flag is set at the very end, so a second details packet for the same session
            // throws here.
            if (platformData.ContainsSuperComplianceDetailsContent)
                throw new UdfException("Multiple SCD packets with same session ID", UDFParserErrorType.UDF_PACKET_SEQUENCE_PARSING_ERROR, session.SessionID);
           
            // One counter per pressure type. SnoringAtPressure events fill them, and
            // ConstructSessionHistogram uses them.
            var snoreCounters = new Dictionary<PressureType, SnoreCounter>();
            // Holds every event created from this packet until the loop finishes, so the log is
            // only ever extended with a fully parsed set.
            var secondaryEvents = new List<DeviceEvent>();  // primary event log list processing is done when we're complete...
            
            // Set up histogram variables.
            var timeOffset = TimeSpan.Zero;
            // The last pressure point of each kind within the current connection, used to
            // interpolate between consecutive points. Each is reset to null at a disconnection, so
            // no line is drawn across the gap between connections.
            PressurePointEvent sessionCPAPOrEpapPressureTracker = null, sessionIpapPressureTracker = null, sessionCPAPForAPAPPressureTracker = null;
            TimeSpan timeOfPreviousPressureChange = TimeSpan.Zero;
            // -1 means no CPAP pressure has been seen yet, so the first point adds nothing to the
            // weighted average.
            float previousPressure = -1;
            
            // A new 'current' summary object isn't created when the connection closes..
            // So we have to track our own average pressure stats in figuring out the current session's avg. pressure...
            float numeratorForAvgPressure = 0;  // Temp for Pj/Tj variable used in the numerator in the tradition weighted average calc. for average pressure = sum(Pj*Tj)/sum(Tj)
            // Holds the summed interval lengths in seconds. While it is zero, the average written
            // to the summary is 0.
            float denumeratorForAvgPressure = 0;  // Temp for Tj variable used in both the numerator and denum. in the tradition weighted average calc. for average pressure = sum(Pj*Tj)/sum(Tj)

            var eventEnumerator = new DataEnumerator(packet.RawUDFData, UDFv2EventPacket.PayloadStart, packet.PayloadLength);
            // At the top of each pass the cursor is on an event code. The byte is cast directly to
            // the enum, and any code without a case below throws in the default branch.
            while (eventEnumerator.MoveNext())
            {
                var eventCode = (XpapFC2SuperComplianceDetailsEventCodes) eventEnumerator.CurrentByte;
                var rawEvent = new RawEvent(eventCode.ToString());
                if (eventCode != XpapFC2SuperComplianceDetailsEventCodes.SnoringAtPressure)
                {
                    eventEnumerator.TryMoveNext();
                    // Every event except SnoringAtPressure carries a two-byte delta in seconds,
                    // which is added to timeOffset. For example, deltas of 30, 45 and 5 put the
                    // third event at 00:01:20.
                    var relativeTimestamp = TimeSpan.FromSeconds(byteManipulator.TryTwoByte(eventEnumerator));
                    rawEvent.Data.Add("Relative Timestamp", relativeTimestamp.ToString());
                    timeOffset += relativeTimestamp;
                    rawEvent.Data.Add("Cumulative Relative Timestamp", timeOffset.ToString());

                }
                switch (eventCode)
                {
                    #region XpapFC2SuperComplianceDetailsEventCodes.StartOfConnectedTherapyChangeBlock
                    case XpapFC2SuperComplianceDetailsEventCodes.StartOfConnectedTherapyChangeBlock:
                        // Only the humidifier byte follows. Its setting is validated only when the
                        // humidifier is present, and it is logged as 0 when absent or as the
                        // encore value otherwise, which is 7 for a present humidifier at setting
                        // 0.
                        byte humidifierRawStatus = eventEnumerator.TryGetNext();
                        bool humidifierPresent = false;
                        bool humidifierNoChange = false;
                        byte humidifierUdfEncoding = 0x00;  // S&D says 0 = no change, 1-5 setting value
                        byte humidifierEncoreEncoding = 0x00; // Encore says 0=Off, 1-6 (no way to handle '7' value)...
                        UnpackHumidifierSetting(humidifierRawStatus, out humidifierPresent, out humidifierNoChange, out humidifierUdfEncoding, out humidifierEncoreEncoding);
                        rawEvent.Data.Add("Humidifier Present", humidifierPresent.ToString());
                        rawEvent.Data.Add("Humidifier Setting", humidifierUdfEncoding.ToString());
                        if (humidifierPresent && humidifierUdfEncoding > 5)
                            throw new UdfException("Bad Humidifier Setting",
                                                              UDFParserErrorType.UDF_BAD_HUMIDITY_SETTING, humidifierUdfEncoding);
                        if (!humidifierPresent)
                            secondaryEvents.Add(new SettingsChangeEvent(SettingsChangeEventType.HumidifierSetting, timeOffset, 0));
                        else
                            secondaryEvents.Add(new SettingsChangeEvent(SettingsChangeEventType.HumidifierSetting, timeOffset, humidifierEncoreEncoding));
                        break;
                    #endregion
                    #region XpapFC2SuperComplianceDetailsEventCodes.StartOfEpapOnlyBlock
                    // Carries only the timestamp, which still advances timeOffset and is still
                    // checked against Duration.
                    case XpapFC2SuperComplianceDetailsEventCodes.StartOfEpapOnlyBlock:
                        break;
                    #endregion
                    #region XpapFC2SuperComplianceDetailsEventCodes.BiLevelCpapTherapyChange
                    case XpapFC2SuperComplianceDetailsEventCodes.BiLevelCpapTherapyChange:
                        byte pressureRaw = eventEnumerator.TryGetNext();
                        var pressure = (float)Math.Round(pressureRaw * PRESSURE_SCALE, 1);
                        rawEvent.Data.Add(SettingsChangeEventType.ConstantPressureTherapyEPAPIPAP.ToString(), pressure.ToString());
                        // The raw value must be 40 to 200 (4.0 to 20.0), and the event is only
                        // valid when the session is in a single-pressure mode.
                        if ((pressureRaw < 40) || (pressureRaw > 200)) 
                            throw new UdfException("Bad CPAP Pressure value", UDFParserErrorType.UDF_BAD_CPAP_PRESSURE_SETTING, pressure);

                        if (!TherapyModeUtilities.IsSinglePressureMode(session.TherapyMode))
                            throw new UdfException("Bad Pressure type", UDFParserErrorType.UDF_BAD_PRESSURE_TYPE);

                        // Added for the histogram...
                        var pressurePointStatus = FindConnectionStatus(timeOffset, session);
                        if (pressurePointStatus != EventLocationWithinSession.ConnectionDisconnection && 
                            pressurePointStatus != EventLocationWithinSession.NoConnectionConnection)
                        {
                            // The shared sequence counter continues from the compliance parse and
                            // also numbers interpolated points, so every point gets its own
                            // number.
                            var pressurePoint = new PressurePointEvent(PressurePointEventType.CpapOrEpap, timeOffset, pressure, pressurePointStatus, platformData.PressurePointSequenceCounter++);
                            secondaryEvents.Add(pressurePoint);

                            // Weighted average sum(Pj*Tj)/sum(Tj): each new point closes the
                            // interval of the previous pressure, except when the new point is a
                            // connection start, so time between connections is not counted. For
                            // example, 8.0 at 0 s followed by 10.0 at 600 s adds 4800 to the
                            // numerator and 600 to the denominator.
                            if (TherapyModeUtilities.IsCPAPMode(session.TherapyMode, session.TherapyModeVariant))
                            {
                                // Compute session-summary-wide average pressure
                                if (pressurePointStatus != EventLocationWithinSession.Connection && previousPressure != -1)
                                {
                                    var pressureChangeDuration = (float) (timeOffset - timeOfPreviousPressureChange).TotalSeconds;
                                    numeratorForAvgPressure += previousPressure * pressureChangeDuration;
                                    denumeratorForAvgPressure += pressureChangeDuration;
                                }
                                previousPressure = pressure;
                                timeOfPreviousPressureChange = timeOffset;
                            }

                            // Fills in half-unit steps between the previous point and this one
                            // when the change is large and slow enough (see
                            // GenerateExtraPressurePointsIfNeeded).
                            if (sessionCPAPOrEpapPressureTracker != null)
                                GenerateExtraPressurePointsIfNeeded(sessionCPAPOrEpapPressureTracker, pressurePoint, platformData, secondaryEvents);

                            // A point at a disconnection ends the chain, so the next connection's
                            // first point is not interpolated from it.
                            sessionCPAPOrEpapPressureTracker = pressurePointStatus == EventLocationWithinSession.Disconnection ? null : pressurePoint;
                        }
                        break;
                    #endregion
                    #region XpapFC2SuperComplianceDetailsEventCodes.BiLevelTherapyChange 
                    case XpapFC2SuperComplianceDetailsEventCodes.BiLevelTherapyChange:
                        // The mode is checked before any byte is read. Both bytes must be 40 to
                        // 250 raw; the first becomes the EPAP point and the second the IPAP point,
                        // each with its own sequence number.
                        if (!TherapyModeUtilities.IsBiLevelMode(session.TherapyMode))
                            throw new UdfException("Bad Pressure type", UDFParserErrorType.UDF_BAD_PRESSURE_TYPE);

                        pressureRaw = eventEnumerator.TryGetNext();
                        pressure = (float)Math.Round(pressureRaw * PRESSURE_SCALE, 1);
                        rawEvent.Data.Add(SettingsChangeEventType.InspiratoryPositiveAirwayPressureBiLevelOrASV.ToString(), pressure.ToString());
                        if ((pressureRaw < 40) || (pressureRaw > 250))
                            throw new UdfException("Bad Bi-PAP Pressure value", UDFParserErrorType.UDF_BAD_BILEVEL_PRESSURE_SETTING, pressure);

                        var pressureRaw2 = eventEnumerator.TryGetNext();
                        var pressure2 = (float)Math.Round(pressureRaw2 * PRESSURE_SCALE, 1);
                        rawEvent.Data.Add(SettingsChangeEventType.InspiratoryPositiveAirwayPressureVariablePressureSupportASV.ToString(), pressure2.ToString());
                        if ((pressureRaw2 < 40) || (pressureRaw2 > 250))
                            throw new UdfException("Bad Bi-PAP Pressure value", UDFParserErrorType.UDF_BAD_BILEVEL_PRESSURE_SETTING, pressure2);
                        
                        pressurePointStatus = FindConnectionStatus(timeOffset, session);
                        if (pressurePointStatus != EventLocationWithinSession.ConnectionDisconnection && 
                            pressurePointStatus != EventLocationWithinSession.NoConnectionConnection)
                        {
                            var pressurePoint = new PressurePointEvent(PressurePointEventType.EPap, timeOffset, pressure, pressurePointStatus, platformData.PressurePointSequenceCounter++);
                            secondaryEvents.Add(pressurePoint);

                            // sessionIpapPressureTracker follows the EPAP points and
                            // sessionCPAPForAPAPPressureTracker follows the IPAP points. Each is
                            // cleared at a disconnection.
                            if (sessionIpapPressureTracker != null)
                                GenerateExtraPressurePointsIfNeeded(sessionIpapPressureTracker, pressurePoint, platformData, secondaryEvents);

                            sessionIpapPressureTracker = pressurePointStatus == EventLocationWithinSession.Disconnection ? null : pressurePoint;
                            
                            var pressurePoint2 = new PressurePointEvent(PressurePointEventType.IPap, timeOffset, pressure2, pressurePointStatus, platformData.PressurePointSequenceCounter++);
                            secondaryEvents.Add(pressurePoint2);

                            if (sessionCPAPForAPAPPressureTracker != null)
                                GenerateExtraPressurePointsIfNeeded(sessionCPAPForAPAPPressureTracker, pressurePoint2, platformData, secondaryEvents);

                            sessionCPAPForAPAPPressureTracker = pressurePointStatus == EventLocationWithinSession.Disconnection ? null : pressurePoint2;
                        }
                        break;
                    #endregion
                    #region XpapFC2SuperComplianceDetailsEventCodes.ExhalationPressureRelief
                    case XpapFC2SuperComplianceDetailsEventCodes.ExhalationPressureRelief:
                        byte reliefDuration = eventEnumerator.TryGetNext();
                        rawEvent.Data.Add("Duration", reliefDuration.ToString());
                        // The duration byte is in tenths of a second and is rounded to whole
                        // seconds, so 27 becomes 3 s. The relief event is placed so that it ends
                        // at the current offset.
                        var reliefTime = TimeSpan.FromSeconds ((byte)(Math.Round(reliefDuration * 0.1)));
                        secondaryEvents.Add(new DurationBasedTherapyEvent(DurationBasedTherapyEventType.Relief, timeOffset - reliefTime, reliefTime));
                        break;
                    #endregion
                    #region XpapFC2SuperComplianceDetailsEventCodes.ClearAirwayRERA
                    case XpapFC2SuperComplianceDetailsEventCodes.ClearAirwayRERA:
                        var pastEndOffset = TimeSpan.FromSeconds(eventEnumerator.TryGetNext());
                        rawEvent.Data.Add("Seconds Since Event Began", pastEndOffset.ToString());
                        // The byte counts seconds back from the timestamp to the event's start. So
                        // 12 at offset 00:10:00 logs the RERA at 00:09:48, and the same placement
                        // applies to the other one-byte RERA and apnea events below.
                        secondaryEvents.Add(new TherapyEvent(TherapyEventType.ClearAirwayRERA, timeOffset - pastEndOffset)); 
                        break;
                    #endregion
                    #region XpapFC2SuperComplianceDetailsEventCodes.ObstructedAirwayRERA
                    case XpapFC2SuperComplianceDetailsEventCodes.ObstructedAirwayRERA:
                        pastEndOffset = TimeSpan.FromSeconds(eventEnumerator.TryGetNext());
                        rawEvent.Data.Add("Seconds Since Event Began", pastEndOffset.ToString());
                        secondaryEvents.Add(new TherapyEvent(TherapyEventType.ObstructedAirwayRERA, timeOffset - pastEndOffset)); 
                        break;
                    #endregion
                    #region XpapFC2SuperComplianceDetailsEventCodes.VariableBreatheRERA
                    case XpapFC2SuperComplianceDetailsEventCodes.VariableBreatheRERA:
                        pastEndOffset = TimeSpan.FromSeconds(eventEnumerator.TryGetNext());
                        rawEvent.Data.Add("Seconds Since Event Began", pastEndOffset.ToString());
                        secondaryEvents.Add(new TherapyEvent(TherapyEventType.VariableBreatheRERA, timeOffset - pastEndOffset)); 
                        break;
                    #endregion
                    #region XpapFC2SuperComplianceDetailsEventCodes.ClearAirwayApnea
                    case XpapFC2SuperComplianceDetailsEventCodes.ClearAirwayApnea:
                        pastEndOffset = TimeSpan.FromSeconds(eventEnumerator.TryGetNext());
                        rawEvent.Data.Add("Seconds Since Event Began", pastEndOffset.ToString());
                        secondaryEvents.Add(new TherapyEvent(TherapyEventType.ClearAirwayApnea, timeOffset - pastEndOffset)); 
                        break;
                    #endregion
                    #region XpapFC2SuperComplianceDetailsEventCodes.NacederAirwayHardening
                    case XpapFC2SuperComplianceDetailsEventCodes.NacederAirwayHardening:
                        // No extra bytes follow. The event is logged at the timestamp itself.
                        secondaryEvents.Add(new TherapyEvent(TherapyEventType.NacederAirwayHardening, timeOffset)); 
                        break;
                    #endregion
                    #region XpapFC2SuperComplianceDetailsEventCodes.ObstructedAirwayApnea
                    case XpapFC2SuperComplianceDetailsEventCodes.ObstructedAirwayApnea:
                        pastEndOffset = TimeSpan.FromSeconds(eventEnumerator.TryGetNext());
                        rawEvent.Data.Add("Seconds Since Event Began", pastEndOffset.ToString());
                        secondaryEvents.Add(new TherapyEvent(TherapyEventType.ObstructedAirwayApnea, timeOffset - pastEndOffset)); 
                        break;
                    #endregion
                    #region XpapFC2SuperComplianceDetailsEventCodes.Apnea
                    case XpapFC2SuperComplianceDetailsEventCodes.Apnea:
                        var apneaDuration = TimeSpan.FromSeconds(eventEnumerator.TryGetNext());
                        rawEvent.Data.Add("Duration", apneaDuration.ToString());
                        pastEndOffset = TimeSpan.FromSeconds(eventEnumerator.TryGetNext());
                        rawEvent.Data.Add("Seconds Since Event Began", pastEndOffset.ToString());
                        break;
                    #endregion
                    #region XpapFC2SuperComplianceDetailsEventCodes.VariableBreatheApneaOrHypopnea
                    case XpapFC2SuperComplianceDetailsEventCodes.VariableBreatheApneaOrHypopnea:
                        pastEndOffset = TimeSpan.FromSeconds(eventEnumerator.TryGetNext());
                        rawEvent.Data.Add("Seconds Since Event Ended", pastEndOffset.ToString());
                        // The byte is labelled as seconds since the event ended, but it is
                        // subtracted from the timestamp in the same way as the start offsets
                        // above.
                        secondaryEvents.Add(new TherapyEvent(TherapyEventType.VariableBreatheApnea, timeOffset - pastEndOffset)); 
                        break;
                    #endregion
                    #region XpapFC2SuperComplianceDetailsEventCodes.FlowLimitation
                    case XpapFC2SuperComplianceDetailsEventCodes.FlowLimitation:
                        secondaryEvents.Add(new TherapyEvent(TherapyEventType.FlowLimitation, timeOffset));
                        break;
                    #endregion
                    #region XpapFC2SuperComplianceDetailsEventCodes.VariableBreathing
                    case XpapFC2SuperComplianceDetailsEventCodes.VariableBreathing:
                        eventEnumerator.TryMoveNext();
                        var eventDuration = TimeSpan.FromSeconds(byteManipulator.TryTwoByte(eventEnumerator));
                        rawEvent.Data.Add("Duration", eventDuration.ToString());
                        pastEndOffset = TimeSpan.FromSeconds(eventEnumerator.TryGetNext());
                        rawEvent.Data.Add("Seconds Since Event Ended", pastEndOffset.ToString());
                        // A two-byte duration is followed by one byte of seconds since the end,
                        // and the start is the offset minus both. For example, offset 1000 s,
                        // duration 120 and 10 give a start at 870 s lasting 120 s. Large leak and
                        // periodic breathing use the same layout.
                        secondaryEvents.Add(new DurationBasedTherapyEvent(DurationBasedTherapyEventType.VariableBreathing, timeOffset - eventDuration - pastEndOffset, eventDuration));
                        break;
                    #endregion
                    #region XpapFC2SuperComplianceDetailsEventCodes.LargeLeak
                    case XpapFC2SuperComplianceDetailsEventCodes.LargeLeak:
                        eventEnumerator.TryMoveNext();
                        eventDuration = TimeSpan.FromSeconds(byteManipulator.TryTwoByte(eventEnumerator));
                        rawEvent.Data.Add("Duration", eventDuration.ToString());
                        pastEndOffset = TimeSpan.FromSeconds(eventEnumerator.TryGetNext());
                        rawEvent.Data.Add("Seconds Since Event Ended", pastEndOffset.ToString());
                        secondaryEvents.Add(new DurationBasedTherapyEvent(DurationBasedTherapyEventType.LargeLeak, timeOffset - eventDuration - pastEndOffset, eventDuration));
                        break;
                    #endregion
                    #region XpapFC2SuperComplianceDetailsEventCodes.PeriodicBreathing
                    case XpapFC2SuperComplianceDetailsEventCodes.PeriodicBreathing:
                        eventEnumerator.TryMoveNext();
                        eventDuration = TimeSpan.FromSeconds(byteManipulator.TryTwoByte(eventEnumerator));
                        rawEvent.Data.Add("Duration", eventDuration.ToString());
                        pastEndOffset = TimeSpan.FromSeconds(eventEnumerator.TryGetNext());
                        rawEvent.Data.Add("Seconds Since Event Ended", pastEndOffset.ToString());
                        secondaryEvents.Add(new DurationBasedTherapyEvent(DurationBasedTherapyEventType.PeriodicBreathing, timeOffset - eventDuration - pastEndOffset, eventDuration));
                        break;
                    #endregion
                    #region XpapFC2SuperComplianceDetailsEventCodes.TotalLeak
                    case XpapFC2SuperComplianceDetailsEventCodes.TotalLeak:
                        byte leak = eventEnumerator.TryGetNext();
                        rawEvent.Data.Add("Average Total Leak", leak.ToString());
                        var leakEvent = new FlowEvent(FlowEventType.Leak, timeOffset, leak);
                        // The average leak byte is unscaled and is used as the value and as both
                        // ends of the range. AssignTimestampsOfLeakEvents later moves it to the
                        // start of the interval it covers.
                        leakEvent.UDFLeakRangeMin = leakEvent.UDFLeakRangeMax = leak;
                        secondaryEvents.Add(leakEvent);

                        // The next byte is a snore count, logged as FrequentSnore at the same time
                        // only when it is non-zero.
                        byte numberOfSnores = eventEnumerator.TryGetNext();
                        if (numberOfSnores != 0)
                            secondaryEvents.Add(new TherapyEvent(TherapyEventType.FrequentSnore, timeOffset, numberOfSnores));
                        rawEvent.Data.Add("Snore Count", numberOfSnores.ToString());

                        break;
                    #endregion
                    #region XpapFC2SuperComplianceDetailsEventCodes.SnoringAtPressure
                    case XpapFC2SuperComplianceDetailsEventCodes.SnoringAtPressure:
                        // No timestamp precedes this event, so timeOffset does not change. Type 0
                        // is single pressure, 1 is EPAP and 2 is IPAP; values above 2 throw, and
                        // the type must agree with the session's mode.
                        byte pressureTypeRaw = eventEnumerator.TryGetNext();
                        rawEvent.Data.Add("Pressure Type", pressureTypeRaw.ToString());
                        if (pressureTypeRaw > 2)
                            throw new UdfException("Unknown UDF v2 Event", UDFParserErrorType.UDF_UNKNOWN_RX_SETTING_TYPE, pressureTypeRaw);
                        PressureType pressureType;
                        switch (pressureTypeRaw)
                        {
                            case 0:
                                pressureType = PressureType.SinglePressureTherapy;
                                break;
                            case 1:
                                pressureType = PressureType.BiLevelTherapyEPap;
                                break;
                            default:
                                pressureType = PressureType.BiLevelTherapyIPap;
                                break;
                        }
                        if (pressureType == PressureType.SinglePressureTherapy && !TherapyModeUtilities.IsSinglePressureMode(session.TherapyMode))
                            throw new UdfException("Bad Pressure type", UDFParserErrorType.UDF_BAD_PRESSURE_TYPE);
                        if ((pressureType == PressureType.BiLevelTherapyIPap || pressureType == PressureType.BiLevelTherapyEPap) &&
                            !TherapyModeUtilities.IsBiLevelMode(session.TherapyMode))
                            throw new UdfException("Bad Pressure type", UDFParserErrorType.UDF_BAD_PRESSURE_TYPE);

                        SnoreCounter snoreCounter = null;
                        // The first event of a pressure type creates its counter. Later events of
                        // the same type add to it.
                        if (!snoreCounters.TryGetValue(pressureType, out snoreCounter))
                        {
                            snoreCounter = new SnoreCounter(pressureType);
                            snoreCounters.Add(pressureType, snoreCounter);
                        }

                        pressureRaw = eventEnumerator.TryGetNext();
                        float encoreEncoding = (float)Math.Round(pressureRaw * PRESSURE_SCALE, 1);
                        rawEvent.Data.Add("Pressure Value", encoreEncoding.ToString());
                        // The pressure is rounded to a whole number to key the counter, so raw 87
                        // becomes 8.7 and counts at 9.
                        uint udfEnumCode = (uint)Math.Round(encoreEncoding);
                        eventEnumerator.TryMoveNext();
                        // The snore count is a two-byte field, hence the move just before it.
                        uint snoreAtPressureCount = byteManipulator.TryTwoByte(eventEnumerator);
                        rawEvent.Data.Add("Number of Snores", snoreAtPressureCount.ToString());

                        snoreCounter.AddSnoreAtPresure(udfEnumCode, snoreAtPressureCount);

                        break;
                    #endregion
                    #region Default
                    default:
                        throw new UdfException("Unknown UDF v2 Event", UDFParserErrorType.UDF_UNKNOWN_UDFv2_EVENT, eventCode);
                    #endregion
                }
                #region End of For... obligatory in SCDs, really...

                var platformSummaryData = session.TherapyDeviceSummary;
                if (platformSummaryData != null)
                {
                    // Rewritten after every event, so the summary always holds the average over
                    // the intervals closed so far, or 0 if none has closed.
                    if (TherapyModeUtilities.IsCPAPMode(session.TherapyMode, session.TherapyModeVariant)) 
                        platformSummaryData.SetStatistic(MMAPTypes.AvgPressure, denumeratorForAvgPressure == 0 ? 0 : numeratorForAvgPressure/denumeratorForAvgPressure);
                }
                if (rawEvent != null)
                {
                    packet.RawEvents.Add(rawEvent);
                }
                // Timed events must not lie beyond the session Duration set by the compliance
                // packet. Snore-at-pressure events carry no time and are exempt.
                if (eventCode != XpapFC2SuperComplianceDetailsEventCodes.SnoringAtPressure && timeOffset > session.Duration)
                {
                    throw new UdfException("Event's timestamp puts it outside the session", UDFParserErrorType.UDF_TIMESTAMP_OUTSIDE_OF_SESSION_BOUNDARIES, eventCode);
                }
                #endregion
            }

            // Merged only after the whole payload parses, then sorted with Utility.StableSort. The
            // histogram and leak passes below walk the log in this order.
            session.EventLog.AddRange(secondaryEvents);
            Utility.StableSort(session.EventLog);
       
            // Generate the histogram for the auto therapy modes...
            if (TherapyModeUtilities.IsAutoMode(session.TherapyMode, session.TherapyModeVariant))
            {
                // Needs the merged, sorted log, because it pairs consecutive pressure points and
                // disconnects by time.
                ConstructSessionHistogram(session, snoreCounters);
            }

            // This could go where the details of the Connect and Disconnect events are generated.
            AssignTimestampsOfLeakEvents(session);

            // Set only after everything above has succeeded. This flag is what makes a second
            // details packet for the session throw.
            platformData.ContainsSuperComplianceDetailsContent = true;
        }

        /// <summary>
        /// Gives every histogram entry a Time counter in whole seconds, taken from the duration map
        /// for its pressure type at its pressure. Entries with no recorded time get 0, and
        /// fractions are truncated, so 299.7 s records 299.
        /// </summary>
        private static void RecordSecondsAtPressureIntoHistogram(PressureHistogram histogram, IDictionary<int, TimeSpan> cpapPressureDurations, IDictionary<int, TimeSpan> epapPressureDurations, IDictionary<int, TimeSpan> ipapPressureDurations)
        {
            foreach (HistogramCountersAtPressure pressure in histogram)
            {
                uint durationInSeconds = 0;
                switch (pressure.HistogramPressureType)
                {
                    case PressureType.SinglePressureTherapy:
                        if (cpapPressureDurations.ContainsKey(pressure.Pressure))
                        {
                            TimeSpan pressureDuration = cpapPressureDurations[pressure.Pressure];
                            durationInSeconds = (uint)pressureDuration.TotalSeconds;
                        }
                        break;
                    case PressureType.BiLevelTherapyEPap:
                        if (epapPressureDurations.ContainsKey(pressure.Pressure))
                        {
                            TimeSpan pressureDuration = epapPressureDurations[pressure.Pressure];
                            durationInSeconds = (uint)pressureDuration.TotalSeconds;
                        }
                        break;
                    case PressureType.BiLevelTherapyIPap:
                        if (ipapPressureDurations.ContainsKey(pressure.Pressure))
                        {
                            durationInSeconds = (uint)ipapPressureDurations[pressure.Pressure].TotalSeconds;
                        }
                        break;
                }
                HistogramCounterStatistic statistic = new HistogramCounterStatistic(HistogramCounterTypes.Time, durationInSeconds);
                pressure.Add(statistic);
            }
        }

        /// <summary>
        /// Classifies an offset against the session's connections by absolute time. Exactly at a
        /// start is Connection, exactly at an end is Disconnection, and strictly inside is Control.
        /// The first connection that matches wins, and no match or a null connection list gives
        /// NoConnectionConnection.
        /// </summary>
        private static EventLocationWithinSession FindConnectionStatus(TimeSpan offsetIntoSession, TherapySession session)
        {
            var retVal = EventLocationWithinSession.NoConnectionConnection;
            if (session.PatientConnections != null)
            {
                DateTime dateTimeForThisTherapyMainEvent = session.SessionStartTime + offsetIntoSession;

                // find out where the event lies relative to a connection
                foreach (PatientConnection connection in session.PatientConnections)
                {
                    if (dateTimeForThisTherapyMainEvent == connection.ConnectionStart)
                    {
                        retVal = EventLocationWithinSession.Connection;
                        break;
                    }
                    else if (dateTimeForThisTherapyMainEvent == connection.ConnectionStart + connection.ConnectionDuration)
                    {
                        retVal = EventLocationWithinSession.Disconnection;
                        break;
                    }
                    else if (dateTimeForThisTherapyMainEvent > connection.ConnectionStart &&
                             dateTimeForThisTherapyMainEvent < connection.ConnectionStart + connection.ConnectionDuration)
                    {
                        retVal = EventLocationWithinSession.Control;
                        break;
                    }
                }
            }
            return retVal;
        }

        #region Life cycle helper methods

        /// <summary>
        /// Adds duration to the running total for one rounded pressure, creating a zero entry first
        /// if the pressure has none.
        /// </summary>
        private static void UpdatePressureDuration(IDictionary<int, TimeSpan> list, int pressure, TimeSpan duration)
        {
            if (!list.ContainsKey(pressure))
            {
                list[pressure] = TimeSpan.Zero;
            }
            list[pressure] = list[pressure] + duration;
        }

        #endregion Life cycle helper methods

        /// <summary>
        /// Rebuilds time at pressure from the sorted event log. Each pressure point closes the
        /// interval since the previous point of the same kind and credits it to that earlier
        /// pressure rounded to a whole number, and a PatientDisconnect closes all open intervals.
        /// Therapy events of listed kinds add one to the matching counter. Finally the snore counts
        /// are attached and the histogram is added to the session statistics.
        /// </summary>
        private static void ConstructSessionHistogram(TherapySession session, Dictionary<PressureType, SnoreCounter> snoreCounters)
        {
            // CPAP snores cannot be combined with EPAP or IPAP snores in one histogram.
            if (snoreCounters.Count > 1 && snoreCounters.ContainsKey(PressureType.SinglePressureTherapy))
            {
                throw new UdfException("Incompatible Pressures Combined in Snores-At-Pressure events", UDFParserErrorType.UDF_SNORE_AT_PRESSURE_PROCESSING_EXCEPTION);
            }

            UDFHistogramBuilder histogramBuilder = new XpapFamilyQSeriesAndNirvanaHistogramBuilder(session.SessionStartTime, session.TherapyMode);
            PressurePointEvent cpapOrEpapPressureTracker = null, ipapPressureTracker = null, cpapForAPAPPressureTracker = null;

            // Sorted by rounded pressure, one map per pressure kind, filled while walking the log
            // and read by RecordSecondsAtPressureIntoHistogram.
            var cpapPressureDurations = new SortedList<int, TimeSpan>();
            var epapPressureDurations = new SortedList<int, TimeSpan>();
            var ipapPressureDurations = new SortedList<int, TimeSpan>();
            foreach (var ev in session.EventLog)
            {
                // Points logged outside any connection are skipped. Interpolated points, whose
                // location is Extrapolated, take part like any other point.
                if (ev is PressurePointEvent && ev.LocationLogged != EventLocationWithinSession.NoConnectionConnection)
                {
                    var pressurePoint = (PressurePointEvent)ev;
                    switch (pressurePoint.Type)
                    {
                        case PressurePointEventType.CpapOrEpap:
                            if (cpapOrEpapPressureTracker != null)
                            {
                                // For example, CPAP 8.4 at 0 s with the next CPAP point at 300 s
                                // credits 300 s to pressure 8. A point logged at a Disconnection
                                // clears the tracker, so the gap to the next connection is not
                                // counted.
                                UpdatePressureDuration(cpapPressureDurations, (int)Math.Round(cpapOrEpapPressureTracker.Pressure), (ev.EventRelativeTime - cpapOrEpapPressureTracker.EventRelativeTime));
                            }
                            cpapOrEpapPressureTracker = pressurePoint.LocationLogged == EventLocationWithinSession.Disconnection ? null : pressurePoint;
                            histogramBuilder.CpapPressure = (int)Math.Round(pressurePoint.Pressure);
                            break;
                        case PressurePointEventType.EPap:
                            if (ipapPressureTracker != null)
                            {
                                UpdatePressureDuration(epapPressureDurations, (int)Math.Round(ipapPressureTracker.Pressure), (ev.EventRelativeTime - ipapPressureTracker.EventRelativeTime));
                            }
                            ipapPressureTracker = pressurePoint.LocationLogged == EventLocationWithinSession.Disconnection ? null : pressurePoint;
                            histogramBuilder.EpapPressure = (int)Math.Round(pressurePoint.Pressure);
                            break;
                        case PressurePointEventType.IPap:
                            if (cpapForAPAPPressureTracker != null)
                            {
                                UpdatePressureDuration(ipapPressureDurations, (int)Math.Round(cpapForAPAPPressureTracker.Pressure), (ev.EventRelativeTime - cpapForAPAPPressureTracker.EventRelativeTime));
                            }
                            cpapForAPAPPressureTracker = pressurePoint.LocationLogged == EventLocationWithinSession.Disconnection ? null : pressurePoint;
                            histogramBuilder.IpapPressure = (int)Math.Round(pressurePoint.Pressure);
                            break;
                    }
                }
                else if (ev is TherapyEvent)
                {
                    var therapyEvent = (TherapyEvent)ev;
                    switch (therapyEvent.Type)
                    {
                        // Big leak events are skipped on purpose, and apnea events likewise add no
                        // counter here.
                        case TherapyEventType.BigLeak:
                            // overlooking this because it can't be converted to a histogram correctly from
                            // non-qseries  XPAP events because only it records the sample rate to work off of,
                            // otherwise we can't do this histogram correctly in Encore.
                            break;
                        case TherapyEventType.Apnea:
                            break;
                        case TherapyEventType.ClearAirwayApnea:
                            histogramBuilder.IncrementCounter(HistogramCounterTypes.AhiCountClearAirway, 1);
                            break;
                        case TherapyEventType.NacederAirwayHardening:
                            histogramBuilder.IncrementCounter(HistogramCounterTypes.AhiCountNaederAirwayHardening, 1);
                            break;
                        case TherapyEventType.ObstructedAirwayApnea:
                            histogramBuilder.IncrementCounter(HistogramCounterTypes.AhiCountObstructive, 1);
                            break;
                        case TherapyEventType.VariableBreatheApnea:
                            histogramBuilder.IncrementCounter(HistogramCounterTypes.AhiCountVariableBreathing, 1);
                            break;
                        case TherapyEventType.ClearAirwayRERA:
                            histogramBuilder.IncrementCounter(HistogramCounterTypes.RdiCountClearAirway, 1);
                            break;
                        case TherapyEventType.ObstructedAirwayRERA:
                            histogramBuilder.IncrementCounter(HistogramCounterTypes.RdiCountObstructive, 1);
                            break;
                        case TherapyEventType.VariableBreatheRERA:
                            histogramBuilder.IncrementCounter(HistogramCounterTypes.RdiCountVariableBreathing, 1);
                            break;
                    }
                }
                else if (ev is DurationBasedTherapyEvent)
                {
                    var durationBasedTherapyEvent = (DurationBasedTherapyEvent)ev;
                    switch (durationBasedTherapyEvent.Type)
                    {
                        case DurationBasedTherapyEventType.VariableBreathing:
                            // Counts occurrences, one per event, not seconds of variable
                            // breathing.
                            histogramBuilder.IncrementCounter(HistogramCounterTypes.TimeOfVariableBreathing, 1);
                            break;
                    }
                }
                else if (ev is StateChangeEvent)
                {
                    var stateChangeEvent = (StateChangeEvent)ev;
                    // Closes every open interval at the disconnect time and clears the trackers,
                    // so the next connection starts from its own first pressure point.
                    if (stateChangeEvent.Type == StateChangeEventType.PatientDisconnect)
                    {
                        // Record the seconds at pressure up to the disconnection
                        if (ipapPressureTracker != null)
                        {
                            UpdatePressureDuration(epapPressureDurations, (int)Math.Round(ipapPressureTracker.Pressure), (ev.EventRelativeTime - ipapPressureTracker.EventRelativeTime));
                            ipapPressureTracker = null;
                        }
                        if (cpapForAPAPPressureTracker != null)
                        {
                            UpdatePressureDuration(ipapPressureDurations, (int)Math.Round(cpapForAPAPPressureTracker.Pressure), (ev.EventRelativeTime - cpapForAPAPPressureTracker.EventRelativeTime));
                            cpapForAPAPPressureTracker = null;
                        }
                        if (cpapOrEpapPressureTracker != null)
                        {
                            UpdatePressureDuration(cpapPressureDurations, (int)Math.Round(cpapOrEpapPressureTracker.Pressure), (ev.EventRelativeTime - cpapOrEpapPressureTracker.EventRelativeTime));
                            cpapOrEpapPressureTracker = null;
                        }

                    }
                }
            }

            // Record the seconds at each pressure
            RecordSecondsAtPressureIntoHistogram(histogramBuilder.PressureHistogram, cpapPressureDurations, epapPressureDurations, ipapPressureDurations);

            // Add the snore counts at each pressure
            foreach (SnoreCounter snoreCounter in snoreCounters.Values)
            {
                foreach (SnoreCounter.SnoreAtPressure snores in snoreCounter.SnoreAtPressureList)
                {
                    // Snore counts go in under the counter's pressure type and the whole pressure
                    // stored by SnoringAtPressure.
                    histogramBuilder.FindAndUpdateCounter(HistogramCounterTypes.SnoreCount, snoreCounter.Type, (int)snores.Pressure, snores.SnoreCount);
                }
            }

            session.AddStatistics(histogramBuilder.PressureHistogram);
        }

        /// <summary>
        /// Inside each connection, moves every leak event back to the time of the previous leak, or
        /// to the connect time for the first leak, so each average is stamped at the start of the
        /// interval it covers. For example, a connect at 0 s with leaks at 120 s and 240 s becomes
        /// leaks at 0 s and 120 s. Leaks outside connections are left alone, and the log is sorted
        /// again afterwards.
        /// </summary>
        private static void AssignTimestampsOfLeakEvents(TherapySession session)
        {
            var lastLeakModificationBegin = TimeSpan.Zero;
            var weAreChangingLeakValues = false;
            foreach (var ev in session.EventLog)
            {
                if (ev is StateChangeEvent)
                {
                    var stateChangeEvent = (StateChangeEvent) ev;
                    if (stateChangeEvent.Type == StateChangeEventType.PatientConnect)
                    {
                        lastLeakModificationBegin = ev.EventRelativeTime;
                        weAreChangingLeakValues = true;
                    }
                    else if (stateChangeEvent.Type == StateChangeEventType.PatientDisconnect)
                    {
                        weAreChangingLeakValues = false;
                    }
                }
                else if (ev is FlowEvent)
                {
                    var flowEvent = (FlowEvent) ev;
                    if (flowEvent.Type == FlowEventType.Leak && weAreChangingLeakValues)
                    {
                        var currentTimeStamp = flowEvent.EventRelativeTime;
                        // The original time is kept first, because it becomes the start stamp for
                        // the next leak in the same connection.
                        flowEvent.EventRelativeTime = lastLeakModificationBegin;
                        lastLeakModificationBegin = currentTimeStamp;
                    }
                }
            }
            // Moving leaks earlier can break the time order, so the log is sorted again.
            Utility.StableSort(session.EventLog);
        }

        #endregion

        #region UDFv2 Periodic Data packets
        
        /// <summary>
        /// Adds one periodic flow packet to the session's channel in udfDownload.ChannelSets,
        /// creating the channel with the first packet. Each packet must have exactly one channel
        /// descriptor with type code 0 and must start inside a patient connection. It either
        /// extends a wavelet that ends exactly at its start time or starts a new wavelet after
        /// every existing one has ended.
        /// </summary>
        public static void ParsePeriodicPacket(UDFv2PeriodicPacket packet, TherapySession session, UDFDownload udfDownload)
        {
            if (packet.NumberOfChannels != 1)
            {
                throw new UdfException("Bad number of periodic channels", UDFParserErrorType.UDF_BAD_NUMBER_OF_PERIODIC_CHANNELS, packet.NumberOfChannels);
            }

            if (packet.ChannelDescriptors == null || packet.ChannelDescriptors.Count != 1)
            {
                throw new UdfException("Bad periodic packet channel descriptor", UDFParserErrorType.UDF_BAD_CHANNEL_COLLECTION);
            }

            var channelDescriptor = packet.ChannelDescriptors[0];
            if (channelDescriptor.ChannelTypeCode != 0)
            {
                throw new UdfException("Bad channel type code", UDFParserErrorType.UDF_BAD_CHANNEL_TYPE_CODE, packet.ChannelDescriptors[0].ChannelTypeCode);
            }

            //We have a valid channel at this point.
            PeriodicChannel periodicChannel = null;

            IDictionary<uint, List<Channel>> channelMap = udfDownload.ChannelSets;
            List<Channel> channels = null;
            // Channels are keyed by session ID, so all periodic packets of a session share the
            // channel created from the first one.
            if (channelMap.TryGetValue(session.SessionID, out channels))
            {
                periodicChannel = (PeriodicChannel)channels[0];
            }
            else
            {
                // Sample interval in milliseconds, computed from the first packet only; 1 second
                // over 3 samples gives 333 after integer division. Later packets reuse the
                // existing channel without recalculating it.
                uint timeInterval = (packet.SecondsPerDataRecord * 1000) / packet.ChannelDescriptors[0].SamplesPerDataRecord;
                var periodicChannelInfo = new PeriodicChannelInfo(timeInterval, PeriodicChannelTypes.FlowRate, sbyte.MinValue, sbyte.MaxValue);

                periodicChannel = new PeriodicChannel(periodicChannelInfo);
                List<Channel> channelList = new List<Channel>();
                channelList.Add(periodicChannel);
                channelMap.Add(session.SessionID, channelList);
            }
            var startTime = Conversions.CtimeStructureToDateTime(packet.TimeStamp);
            // The packet start must lie within one of the connections built by the compliance
            // packet. Otherwise the null result throws just below.
            var connection = session.FindConnection(startTime);

            // we may get an extra Periodic packet at the beginning of the session before the SD+/10.5+ log gets its connection start packet.
            // This is also handled in TherapySession.FindConnection(), but since some XPaps don't have connection events in the compliance packets(DT508750)
            // we need to keep this check in for now.
            if (connection == null)
            {
                throw new UdfException("Periodic packet outside of a patient connection", UDFParserErrorType.UDF_PERIODIC_OUTSIDE_OF_CONNECTION, null);
            }

            PeriodicWavelet existingWavelet = null;
            
            foreach (var p in periodicChannel.WaveLets.Values)
            {
                // A packet that starts exactly where a wavelet ends extends that wavelet. A packet
                // that starts before any wavelet's end throws as an overlap, and that includes a
                // packet earlier than an existing wavelet.
                if (startTime == p.Start + periodicChannel.DurationOfWavelet(p))
                {
                    existingWavelet = p;
                    break;
                }

                else if (startTime < (p.Start + periodicChannel.DurationOfWavelet(p)))
                {
                    throw new UdfException("Two periodic packets overlap in time", UDFParserErrorType.UDF_OVERLAPPING_PERIODIC_PACKETS, startTime);
                }
            }

            if (existingWavelet != null)
            {
                // Appending continues the earlier wavelet, so a record split across packets stays
                // one continuous sample run.
                existingWavelet.AddData(packet.RawUDFData, packet.PayloadStart, packet.PayloadLength, true);
            }
            else
            {
                try
                {
                    periodicChannel.Add(new PeriodicWavelet(startTime, packet.RawUDFData, packet.PayloadStart, packet.PayloadLength, true));
                }
                // If added a wavelet with the same timestamp.
                catch (ArgumentException)
                {
                    throw new UdfException("Two periodic packets with same timestamp", UDFParserErrorType.UDF_PACKET_PARSING_ERROR, startTime);
                }
            }
            //Flag that we have periodic data.
            session.HasPeriodicData = true;
        }

        /// <summary>
        /// Each record is nine bytes: the event code, a four-byte time and a four-byte code
        /// address. Each record becomes a device diagnostic carrying the address bytes and also a
        /// RawEvent on the packet.
        /// </summary>
        public static List<DeviceDiagnostic> ParseXpapErrorLogPacket(UDFv2EventPacket eventPacket)
        {
            var deviceDiagnostics = new List<DeviceDiagnostic>();
            var errorLogEnumerator = new DataEnumerator(eventPacket.RawUDFData, UDFv2EventPacket.PayloadStart, eventPacket.PayloadLength);

            while (errorLogEnumerator.MoveNext())
            {
                byte eventCode = errorLogEnumerator.CurrentByte;
                var rawEvent = new RawEvent("Event 0x" + eventCode.ToString("X2"));

                errorLogEnumerator.TryMoveNext();
                DateTime eventTimeStamp = Conversions.CtimeStructureToDateTime(byteManipulator.TryFourByte(errorLogEnumerator));
                rawEvent.Data.Add("Time Stamp", eventTimeStamp.ToString());

                errorLogEnumerator.TryMoveNext();
                uint codeAddress = byteManipulator.TryFourByte(errorLogEnumerator);
                // X2 sets a minimum of two hex digits, so 0x1A2B prints in full and 5 prints as
                // 0x05.
                rawEvent.Data.Add("Address", "0x" + codeAddress.ToString("X2"));

                var diag = new DeviceDiagnostic(DeviceDiagnosticCategory.DeviceGeneratedDiagnostic, eventCode, eventTimeStamp, byteManipulator.UintToFourByte(codeAddress));
                deviceDiagnostics.Add(diag);
                eventPacket.RawEvents.Add(rawEvent);
            }
            return deviceDiagnostics;
        }

        /// <summary>
        /// Decodes a set-config request for logging only. The first payload byte selects the
        /// parameter, and only the prescription block is decoded, with the same order and
        /// validation as ParsePrescriptionBlock. It goes into a RawEvent with no session or summary
        /// changes, and other parameters leave the packet without a raw event.
        /// </summary>
        public static void ParseSetConfigRequestPacket(UDFPacket udfPacket)
        {
            var packet = udfPacket as UDFv2SetConfigRequestPacket;
            var eventEnumerator = new DataEnumerator(packet.RawUDFData, UDFv2SetConfigRequestPacket.PayloadStart, packet.PayloadLength);
            packet.ConfigurationParameter = eventEnumerator.TryGetNext();
            // -1 marks a parameter byte with no declared member, which matches no case below.
            XpapFC2ConfigurationParameters configurationParameter = (XpapFC2ConfigurationParameters)(-1);
            if (Enum.IsDefined(typeof(XpapFC2ConfigurationParameters), packet.ConfigurationParameter))
            {
                configurationParameter = (XpapFC2ConfigurationParameters)Enum.ToObject(typeof(XpapFC2ConfigurationParameters), packet.ConfigurationParameter);
            }

            switch (configurationParameter)
            {
                case XpapFC2ConfigurationParameters.PrescriptionSettings:
                    // The output event is used to capture the firmware writebacks.
                    var paramsList = new Dictionary<string, string>();
                    var therapyMode = ParseTherapyModeSetting(eventEnumerator);
                    paramsList.Add("TherapyMode", therapyMode.ToString());
                    var pressureSettings = ParsePressureSettings(therapyMode, eventEnumerator);
                    foreach (SettingsChangeEvent sce in pressureSettings)
                    {
                        // Unlike ParsePrescriptionBlock, this formats the value with the current
                        // culture.
                        paramsList.Add(sce.Type.ToString() + "Setting", sce.Value.ToString());
                    }
                    var rampSettings = ParseRampSettings(eventEnumerator);
                    Merge(rampSettings, paramsList);
                    bool comfortEnabled; XpapFC2ComfortTypeCodes comfortType; byte comfortSettingSetting;
                    var comfortFeatureSettings = ParseComfortFeatureSettings(eventEnumerator, out comfortEnabled, out comfortType, out comfortSettingSetting);
                    Merge(comfortFeatureSettings, paramsList);
                    bool humidity; byte furnace;
                    var humidifierSetting = ParseHumidifierSetting(eventEnumerator, out humidity, out furnace);
                    Merge(humidifierSetting, paramsList);
                    var resistanceSettings = ParseResistanceSettings(eventEnumerator);
                    Merge(resistanceSettings, paramsList);
                    var altitudeSettings = ParseAltitudeSetting(eventEnumerator);
                    Merge(altitudeSettings, paramsList);
                    var autoStartStop = ParseMiscEnableSettings(eventEnumerator);
                    Merge(autoStartStop, paramsList);
                    var timeZoneOffsetSettings = ParseTimeZoneOffsetSettings(eventEnumerator);
                    Merge(timeZoneOffsetSettings, paramsList);
                    var rawEvent = new RawEvent("PrescriptionSettings");
                    packet.RawEvents.Add(rawEvent);
                    // The key order follows the block order, because each Merge only adds keys
                    // that are not yet present.
                    Merge(paramsList, rawEvent.Data);
                    break;
            }
        }

        public static void ParseGetConfigResponsePacket(UDFv2GetConfigResponsePacket packet, UDFDownload udfDownload)
        {
            if (packet.ConfigStatus != ConfigStatusType.Success)
            {
                // A non-success status is recorded as a Fail NAK in the download's config
                // payloads.
                var configNAK = new UDFGetConfigResponseNAK();
                configNAK.ConfigStatus = ConfigStatusType.Fail;
                udfDownload.ConfigPayloads.Add(configNAK);
            }
            else
            {
                throw new UdfException("GetConfigResponse for XPAP FC 2 Not implemented", UDFParserErrorType.UDF_PARSING_ERROR);
            }
        }
        #endregion

        #region Merge utility method

        /// <summary>
        /// Safely merge the contents of one dictionary into the data of a RawEvent just prior to 
        /// writing them out
        /// </summary>
        /// <param name="source">This object may be null.</param>
        /// <param name="destination">This object is expected to be non-null</param>
        static void Merge(Dictionary<string, string> source, Dictionary<string, string> destination)
        {
            // A null on either side does nothing. On a duplicate key the destination keeps its own
            // value, so the first writer wins.
            if (source != null && destination != null)
            {
                foreach (KeyValuePair<string, string> entry in source)
                {
                    if (!destination.ContainsKey(entry.Key))
                    {
                        destination.Add(entry.Key, entry.Value);
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Adds straight-line interpolated points every half unit between two consecutive points of
        /// the same kind, when the change spans more than 20 s and more than 0.5. For example, from
        /// 8.0 at 100 s to 10.0 at 140 s the slope is 0.05 and the intercept 3, giving points of
        /// 8.5 at 110 s, 9.0 at 120 s and 9.5 at 130 s; the end pressure itself is not added again.
        /// </summary>
        private static void GenerateExtraPressurePointsIfNeeded(PressurePointEvent firstPP, PressurePointEvent secondPP, Q50SeriesTherapyData qSessionData, IList<DeviceEvent> eventLog)
        {
            float pressureChangeStartTime = (float)firstPP.EventRelativeTime.TotalSeconds;
            float pressureChangeEndTime = (float)secondPP.EventRelativeTime.TotalSeconds;
            float pressureAtStart = firstPP.Pressure;
            float pressureAtEnd = secondPP.Pressure;

            float totalTime = (pressureChangeEndTime - pressureChangeStartTime);
            // Only a change that takes longer than twenty seconds gets interpolated pressure points
            // between the two pressures.
            if (totalTime > 20 && Math.Abs(pressureAtEnd - pressureAtStart) > .5)
            {
                // The line is expressed against absolute seconds into the session, so solving it
                // for a pressure gives that pressure's time directly.
                float slope = (pressureAtEnd - pressureAtStart) / (totalTime);
                float yIntercept = pressureAtStart - (pressureChangeStartTime * slope);
                float minPressure, maxPressure;
                if (pressureAtEnd > pressureAtStart)
                {
                    minPressure = pressureAtStart;
                    maxPressure = pressureAtEnd;
                }
                else
                {
                    minPressure = pressureAtEnd;
                    maxPressure = pressureAtStart;
                }

                // The loop always walks upward in pressure. A falling change therefore produces
                // its points in descending time order, which the later sort of the event log puts
                // right.
                for (float i = minPressure + .5f; i < maxPressure; i = i + .5f)
                {
                    // The time is rounded to whole seconds. Each new point gets the next value of
                    // the shared sequence counter and the Extrapolated location.
                    float fromPressure = (float)Math.Round((i - yIntercept) / (slope));
                    var intermediatePressurePoint = new PressurePointEvent(firstPP.Type,
                                                                                               TimeSpan.FromSeconds(fromPressure), i,
                                                                                               EventLocationWithinSession.Extrapolated,
                                                                                               qSessionData.PressurePointSequenceCounter++);
                    eventLog.Add(intermediatePressurePoint);
                }
            }
        }

        #endregion
    }

}
