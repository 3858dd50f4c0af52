/*
 * Decodes AutoSV family UDFv2 packets into therapy sessions, device diagnostics and raw event
 * records. ParseSuperComplianceEventPacket walks the event log byte by byte and hands each event
 * code to its own parser. Those parsers add state, settings and pressure events to one
 * TherapySession and feed a shared AutoSVFamilySummaryBuilder; the begin, connect, disconnect and
 * end shape is checked once the log has been read. ParseSuperComplianceDetailsEventPacket expects
 * a session carrying AutoSV4TherapyData, as the event parser creates it, then merges detail events
 * and prunes stray pressure points. The prescription sub-parsers are shared with
 * ParseSetConfigRequestPacket; with readingRx false they only fill a settings dictionary and never
 * touch a session or builder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Encore.Utilities;
using CalveLin.TherapyDataContainers;
using CalveLin.TherapyDataContainers.DataParsing.Common;
using CalveLin.TherapyDataContainers.DataParsing.UDF;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyDataContainers.PTD.Events;
using CalveLin.TherapyDataContainers.PTD.Periodic;
using CalveLin.TherapyDataContainers.PTD.Statistics;
using CalveLin.TherapyDataContainers.PTD.Statistics.SessionSummary;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv2.AutoSV
{
    /// <summary>
    /// I've centralized the parsing logic for the AutoSV4 device here because
    /// so much of it is family-level. We parse complex events by examining
    /// the first event code (CODE 00) and diverging as we see fit.
    /// An AutoSV4 SuperCompliance packet must have an event log in a certain order. We report
    /// that as event order but that seems to have been a misnomer. What we mean by event order
    /// is the order of the device-specific event codes in the packets. The following is the
    /// required order:
    /// 
    /// AUTOSV_COMPLIANCE_SESSION_BEGIN
    /// [0x00]
    /// AUTOSV_COMPLIANCE_PATIENT_CONNECT
    /// [0x02]
    /// 0 or more of:
    /// AUTOSV_COMPLIANCE_ROLLOVER
    /// [0x04]
    /// OR autosvIndex's 19 - 20 are non zero
    /// followed by AUTOSV_COMPLIANCE_HUMIDIFICATION_CHANGE
    /// [0x09]
    /// AUTOSV_COMPLIANCE_PATIENT_DISCONNECT
    /// [0x03]
    /// 0 or 1 of autosvIndex's 21(?)
    /// AUTOSV_COMPLIANCE_SESSION_END
    /// [0x01]
    /// 0 or 1 of autosvIndex's 21(?)
    /// </summary>
    public static class AutoSVFamilyParser
    {
        /// <summary>
        /// One instance serves every method here for the two- and four-byte reads and for
        /// UintToFourByte, so all multi-byte fields in this class go through the same byte
        /// conversion.
        /// </summary>
        private static readonly ByteManipulator byteManipulator =
            new ByteManipulator(true);

        /// <summary>
        /// Parses the UDFv2 event packet.
        /// </summary>
        /// <param name="packet">The event packet.</param>
        /// <param name="deviceDiagnostics">A container of logger events.</param>
        public static TherapySession ParseSuperComplianceEventPacket(UDFv2EventPacket packet, out List<DeviceDiagnostic> deviceDiagnostics)
        {
            // One summary builder gathers data across the whole packet. The connect, disconnect,
            // humidification and session-end parsers all write to it, and it becomes session
            // statistics only when SessionEnd is seen.
            var summaryBuilder = new AutoSVFamilySummaryBuilder();
            // Replaced with a fresh list on every call, so diagnostics from earlier packets are
            // never mixed into this one; only TimeChanged and Erased events add to it.
            deviceDiagnostics = new List<DeviceDiagnostic>();

            // The packet timestamp becomes the session's absolute start. Every event time below is
            // a TimeSpan relative to it, and the TimeChanged and Erased diagnostics are stamped
            // with this same start time.
            uint timeStamp = packet.TimeStamp;
            DateTime sessionStart = Encore.Utilities.Conversions.CtimeStructureToDateTime(timeStamp);
            TherapySession session = new TherapySession(sessionStart);

            // The device data object has to be in place before any event is parsed. The connect,
            // disconnect, session-end and statistics parsers look it up with an 'as' cast and
            // throw BadData if it is absent or of another type, and the Rx pressure parser writes
            // settings into it.
            session.DeviceSpecificTherapySessionData = new AutoSV4TherapyData();
            session.SessionID = packet.SessionID;

            // SuperCompliance data is always full
            byte fcv = packet.FamilyContentVersion;

            // Covers only the payload: PayloadLength bytes from PayloadStart. MoveNext in the loop
            // lands on an event code, and each parser must consume exactly its own fields so the
            // next MoveNext lands on the following code. A parser that reads one byte too few or
            // too many misaligns every later event.
            var eventEnumerator = new DataEnumerator(packet.RawUDFData, UDFv2EventPacket.PayloadStart, packet.PayloadLength);

            // -1 serves as an 'unmapped' marker. An unmapped code falls into the default case and
            // throws, so it never reaches the shape checks after the loop.
            var firstSeenEventCode = (AutosvComplianceEventCodes)(-1);
            var lastSeenEventCode = (AutosvComplianceEventCodes)(-1);
            // These values record the packet's shape for the checks after the loop: the first and
            // last codes, the total event count, how many begin and end codes appeared, and
            // whether a connection is still open.
            var firstLoopIteration = true;
            var eventCount = 0;
            var beginSeenCount = 0;
            var endSeenCount = 0;
            // connected also enforces strict alternation inside the loop: connect followed by
            // connect, or a disconnect with no open connection, throws at once.
            var connected = false;
            while (eventEnumerator.MoveNext())
            {
                RawEvent rawEvent = null;

                // The enumerator now sits on the event code itself; nothing of the event's payload
                // has been read yet.
                var eventCode = (Byte)eventEnumerator.CurrentByte;
                var mappedEventCode = (AutosvComplianceEventCodes)(-1);

                // A byte that is not a defined AutosvComplianceEventCodes member keeps the -1
                // marker and is rejected by the default case.
                if (Enum.IsDefined(typeof(AutosvComplianceEventCodes), (int)eventCode))
                {
                    mappedEventCode = (AutosvComplianceEventCodes)Enum.ToObject(typeof(AutosvComplianceEventCodes), eventCode);
                }

                // Only the first code is captured here. lastSeenEventCode is overwritten on every
                // pass, so after the loop it holds the final event's code.
                if (firstLoopIteration)
                {
                    firstSeenEventCode = mappedEventCode;
                    firstLoopIteration = false;
                }
                lastSeenEventCode = mappedEventCode;
                // Every recognised or unrecognised code counts, including Erased. The single-event
                // rule after the loop depends on this total.
                ++eventCount;

                if (mappedEventCode != AutosvComplianceEventCodes.Erased)
                {
                    // All parsers but erased need to move past the event code,
                    // so we do it here; erased carries no payload.
                    eventEnumerator.MoveNext();
                }

                // Each case reads its fields starting from the byte after the event code and
                // returns the RawEvent to record. A throw aborts the whole packet, but events
                // already added to the session and to packet.RawEvents stay there.
                switch (mappedEventCode)
                {
                    case AutosvComplianceEventCodes.SessionBegin:
                        // Occurrences are only counted here. A second SessionBegin is therefore
                        // rejected by the check after the loop rather than at this point.
                        ++beginSeenCount;
                        rawEvent = ParseSessionBegin(session, eventEnumerator, summaryBuilder, fcv);
                        break;

                    case AutosvComplianceEventCodes.SessionEnd:
                        ++endSeenCount;
                        // ParseSessionEnd runs first because it pushes the final ambient or
                        // humidifier values into the builder. CompleteSummary has to come after
                        // it, or those values would be absent from the statistics merged into the
                        // session.
                        rawEvent = ParseSessionEnd(session, eventEnumerator, summaryBuilder, fcv);

                        // Merge the summary for the session into the session
                        SessionStatisticData summaryStats =
                          summaryBuilder.CompleteSummary(fcv);
                        session.AddStatistics(summaryStats);

                        break;

                    case AutosvComplianceEventCodes.PatientConnect:
                        // A connect while already connected means no disconnect came between them,
                        // and the packet is rejected as a whole.
                        if (connected)
                        {
                            throw new UdfException("Malformed SuperCompliance Packet",
                              UDFParserErrorType.InvalidPacket);
                        }

                        rawEvent = ParsePatientConnect(session, eventEnumerator,
                          summaryBuilder, fcv);

                        connected = true;

                        break;

                    case AutosvComplianceEventCodes.PatientDisconnect:
                        // A disconnect with no open connection throws. Clearing connected
                        // afterwards lets a later connect open a new connection, so several
                        // connect and disconnect pairs may appear between begin and end.
                        if (!connected)
                        {
                            throw new UdfException("Malformed SuperCompliance Packet",
                              UDFParserErrorType.InvalidPacket);
                        }

                        rawEvent = ParsePatientDisconnect(session, eventEnumerator,
                          summaryBuilder, fcv);

                        connected = false;

                        break;

                    // Rollover carries only a time step. It logs no session event, but it advances
                    // the running last-event time that every later relative timestamp builds on.
                    case AutosvComplianceEventCodes.RollOver:
                        rawEvent = ParseRollover(session, eventEnumerator);
                        break;

                    // Time changes go to the diagnostics list, not to the session event log.
                    case AutosvComplianceEventCodes.TimeChanged:
                        rawEvent = ParseTimeOfDayChanged(eventEnumerator, deviceDiagnostics, eventCode, sessionStart);
                        break;

                    // The enumerator was not advanced for Erased, so ParseErased reads nothing and
                    // the loop's next MoveNext goes straight to the following code.
                    case AutosvComplianceEventCodes.Erased:
                        rawEvent = ParseErased(deviceDiagnostics, eventCode, sessionStart);
                        break;


                    // Both card codes share one parser; the mapped code is passed along so the raw
                    // event is named after the actual event.
                    case AutosvComplianceEventCodes.CardRead:
                    case AutosvComplianceEventCodes.CardWrite:
                        rawEvent = ParseCardEvents(mappedEventCode, session, eventEnumerator);
                        break;

                    case AutosvComplianceEventCodes.HumidificationChange:
                        // HumidificationChange only exists from fcv 1 on. In an fcv 0 packet it is
                        // reported exactly like an unknown code.
                        if (fcv == 0)
                        {
                            throw new UdfException("Unknown UDF v2 Event",
                              UDFParserErrorType.UnknownEventCode, mappedEventCode);
                        }
                        rawEvent = ParseHumidificationChange(session, eventEnumerator, summaryBuilder);
                        break;

                    default:
                        throw new UdfException("Unknown UDF v2 Event",
                          UDFParserErrorType.UnknownEventCode, mappedEventCode);
                }

                // Raw events are appended in the order their codes appear in the payload, giving a
                // record in byte order beside the session's own event log.
                if (rawEvent != null)
                {
                    packet.RawEvents.Add(rawEvent);
                }
            }

            // This packet is good because it either contains a singular event, which must be TimeChanged, Cardread, CardWrite, or Erased,
            // or it contains a single begin ... end pair, with the begin code first and the end code last. In particular in the latter case the event
            // ordering does not match the get_compliance() function on the device, but the begin code must be first and the
            // end code must be last or else the device is sending us bogus data.
            if (eventCount == 1)
            {
                // Single-event case. A packet holding only TimeChanged passes this test, while one
                // holding only SessionBegin throws here.
                if (firstSeenEventCode != AutosvComplianceEventCodes.TimeChanged &&
                    firstSeenEventCode != AutosvComplianceEventCodes.Erased &&
                    firstSeenEventCode != AutosvComplianceEventCodes.CardRead &&
                    firstSeenEventCode != AutosvComplianceEventCodes.CardWrite)
                {
                    throw new UdfException("Malformed SuperCompliance Packet", UDFParserErrorType.InvalidPacket);
                }
            }
            else
            {
                // Multi-event case: exactly one begin and one end, no connection left open, begin
                // first and end last. Begin, connect, disconnect, end passes; begin, connect, end
                // fails because connected is still true. An empty payload also lands here with
                // eventCount 0 and throws, because no begin was seen.
                if (beginSeenCount != 1 || endSeenCount != 1 || connected ||
                     firstSeenEventCode != AutosvComplianceEventCodes.SessionBegin ||
                    lastSeenEventCode != AutosvComplianceEventCodes.SessionEnd)
                {
                    throw new UdfException("Malformed SuperCompliance Packet", UDFParserErrorType.InvalidPacket);
                }
            }

            // None of the single-event kinds calls AddEvent, so for them this guard leaves
            // Duration unset. Any valid multi-event packet has at least logged the SessionBegin
            // state change.
            if (session.EventLog.Count > 0)
            {
                // the newly-modified session will have the cumulative last event time, so we just pick it up
                session.Duration = session.LastEventRelativeTime;
            }

            // Periodic, details and error-log packets for this session are parsed by the separate
            // public methods further down; this method returns after the event log alone.
            return session;
        }

        /// <summary>
        /// AutoSV4 SessionBegin
        /// ====================================================================================
        /// | 1 Byte   | 1 Byte    |  3 Bytes | Variable | 3 Bytes   | Variable   | Packet Size |
        /// |----------+-----------+----------+----------+-----------+------------+-------------|
        /// |Event code|StartCondit| Padding  | RxData   | Padding   |Alarm Params| 13 or 17    |
        /// |   0x00   |   ION     |          |          |           |            |             |
        /// ====================================================================================
        /// </summary>
        static RawEvent ParseSessionBegin(TherapySession session,
          DataEnumerator eventEnumerator,
          AutoSVFamilySummaryBuilder summaryBuilder,
          byte fcv)
        {
            // Reads, in order, the start-condition byte at the current position, then the
            // prescription block, then the alarm block, and merges all three into one raw event.
            // The call order matches the byte layout, so reordering these calls would misread
            // every field after the first.
            var startEvent = new RawEvent(AutosvComplianceEventCodes.SessionBegin.ToString());

            //StartCondition consumption
            //mask off extraneous bits
            byte cause = (byte)(eventEnumerator.CurrentByte & 0x0F);

            // Only the low nibble selects the condition. For example 0x23 masks to 3 and maps to
            // ExternalTrigger, while any nibble from 7 to 15 makes MapStartCondition throw.
            session.StartCondition = MapStartCondition(cause);

            startEvent.Data.Add("Cause", session.StartCondition.ToString());

            // SessionBegin is pinned at relative time zero, which is the packet timestamp.
            session.AddEvent(new StateChangeEvent(
                                 StateChangeEventType.SessionBegin, TimeSpan.Zero));

            // Parsed with readingRx true. This also sets the therapy mode, logs pressure and other
            // setting events at time zero, and stores the pressure settings that every later
            // PatientConnect logs again.
            Dictionary<string, string> rxSettings =
                ParsePrescriptionBlock(session, eventEnumerator, summaryBuilder, fcv);
            AutoSVHelpers.Merge(rxSettings, startEvent.Data);

            // PL03 thru PL09
            Dictionary<string, string> alarmSettings = ParsePatientAlarmsBlock(eventEnumerator);
            AutoSVHelpers.Merge(alarmSettings, startEvent.Data);

            // Added after the prescription block because the comfort feature in that block may
            // switch the mode from IntelligentVolAssured to CPAP or Bilevel.
            startEvent.Data.Add("Therapy Mode", session.TherapyMode.ToString());

            // The session's prescription is this combined key/value set: start cause, Rx settings,
            // alarm settings and mode.
            session.Prescription = startEvent.Data;

            return startEvent;
        }

        /// <summary>
        /// AutoSV4 SessionEnd
        /// ======================================================================
        /// | 1 Byte   | 2 Bytes   | 1 Byte    |  Variable  |Original Rx |Optional Data
        /// |----------+-----------+----------+----------- +------------+-------------|
        /// |Event code| RelativeTs|StopCondit|FlowGen     |Same as for |Humidifier Data 
        /// |   0x01   |           |ION       | +          |SessionBegin|for FCV>=1
        /// |          |           |          |HumidDisabled|return only|Set to 0xff if FCV=0
        /// ======================================================================
        /// </summary>
        static RawEvent ParseSessionEnd(TherapySession session,
          DataEnumerator eventEnumerator, AutoSVFamilySummaryBuilder summaryBuilder,
          byte fcv)
        {
            // Reads a two-byte relative timestamp and the stop-condition byte. It then reads
            // either one fcv 0 humidifier byte or four fcv 1+ ambient bytes, and finally logs the
            // SessionEnd state change at the cumulative time.
            var endEvent = new RawEvent(AutosvComplianceEventCodes.SessionEnd.ToString());

            //get the autoSV4Therapy data to fill with new data
            var autoSV4TherapyData =
              session.DeviceSpecificTherapySessionData as AutoSV4TherapyData;

            if (autoSV4TherapyData == null)
            {
                throw new UdfException("Unexpected null value of AutoSV4TherapyData",
                  UDFParserErrorType.BadData);
            }

            // Like every relative timestamp here, this counts seconds since the running last-event
            // time, not since session start. With LastEventRelativeTime at 07:59:00 and 60 seconds
            // read, the cumulative entry is 08:00:00.
            uint sessionEndTime = byteManipulator.TryTwoByte(eventEnumerator);
            endEvent.Data.Add("Relative Timestamp", TimeSpan.FromSeconds(sessionEndTime).ToString());
            endEvent.Data.Add("Cumulative Relative Timestamp", session.LastEventRelativeTime.
              Add(TimeSpan.FromSeconds(sessionEndTime)).ToString());

            //StopCondition consumption
            byte auto4stopCondition = eventEnumerator.TryGetNext();
            // Bit 7 flags a flow sensor error separately from the cause in bits 0-3. For example
            // 0x87 gives an error flag of true and cause 7, TherapyCompleteTrue; bits 4-6 are not
            // read.
            autoSV4TherapyData.FlowSensorErrorAtSessionEnd = ((auto4stopCondition & 0x80) != 0);
            endEvent.Data.Add("Flow Sensor Error",
              autoSV4TherapyData.FlowSensorErrorAtSessionEnd.ToString());

            byte cause = (byte)(auto4stopCondition & 0x0F);
            // Causes 8 to 15 make MapStopCondition throw after the flow-sensor flag has already
            // been stored on the device data.
            session.StopCondition = MapStopCondition(cause);
            endEvent.Data.Add("Cause", session.StopCondition.ToString());

            // In fcv 0 a single packed byte carries the humidifier state. It is unpacked by the
            // same helper that handles the fcv 0 Rx humidifier byte.
            if (fcv == 0)
            {
                //FCV0 Humidifier consumption
                byte humidSettings = eventEnumerator.TryGetNext();
                bool humidifierPresent = false;
                bool humidifierNoChange = false;
                bool humidifierBypassed = false;
                byte humidifierSetting = 0;
                byte humidifierSettingRx = 0;

                AutoSVHelpers.UnpackHumidifierSettingFCV0(humidSettings,
                  out humidifierPresent, out humidifierNoChange, out humidifierBypassed, out humidifierSetting, out humidifierSettingRx);

                // The setting and bypass entries are only reported when a humidifier is present;
                // otherwise the raw event shows presence alone.
                endEvent.Data.Add("Humidifier Present", humidifierPresent.ToString());
                if (humidifierPresent)
                {
                    endEvent.Data.Add("Bypass System One Humidification", humidifierBypassed.ToString());
                    endEvent.Data.Add("Humidifier Setting", humidifierSetting.ToString());
                }

                // The 0-5 range is only enforced when a humidifier is reported present; the
                // setting bits of an absent humidifier are ignored.
                if (humidifierPresent && (humidifierSetting > 5))
                {
                    throw new UdfException("Bad Humidifier Status in Session End",
                      UDFParserErrorType.InvalidHumidifierStatus, humidifierSetting);
                }

                if (!humidifierPresent)
                {
                    // We're doing this to trick the summary builder into thinking the humidifier rx is zero
                    summaryBuilder.SetLastHumidifierSetting(0);
                }
                else
                {
                    // Use the Rx for the session summary
                    summaryBuilder.SetLastHumidifierSetting(humidifierSettingRx);
                }
            }
            else if (fcv > 0)
            {
                //Temp settings
                var averageAmbientTemperature = eventEnumerator.TryGetNext();
                // From fcv 1 on, four single bytes follow: temperature average and standard
                // deviation, then humidity average and standard deviation. The temperatures are
                // stored without a range check, while a humidity value above MAX_AMBIENT_HUMIDITY
                // throws before it reaches the builder.
                endEvent.Data.Add("Ambient Temperature Average", averageAmbientTemperature.ToString());
                summaryBuilder.SetStatistic(CounterTypes.AmbientTempAverage, averageAmbientTemperature);

                var standardDeviationAmbientTemperature = eventEnumerator.TryGetNext();
                endEvent.Data.Add("Ambient Temperature Standard Deviation", standardDeviationAmbientTemperature.ToString());
                summaryBuilder.SetStatistic(CounterTypes.AmbientTempStdDev, standardDeviationAmbientTemperature);

                //Humidity settings
                var averageAmbientHumidityVal = eventEnumerator.TryGetNext();
                endEvent.Data.Add("Ambient Humidity Average", averageAmbientHumidityVal.ToString());
                if (averageAmbientHumidityVal > AutoSVGlobals.MAX_AMBIENT_HUMIDITY)
                {
                    throw new UdfException("Bad Ambient Humidity Average in Session End",
                        UDFParserErrorType.InvalidHumidity, averageAmbientHumidityVal);
                }
                summaryBuilder.SetStatistic(CounterTypes.AmbientHumidityAverage, averageAmbientHumidityVal);

                var standardDeviationAmbientHumidityVal = eventEnumerator.TryGetNext();
                endEvent.Data.Add("Ambient Humidity Standard Deviation", standardDeviationAmbientHumidityVal.ToString());
                if (standardDeviationAmbientHumidityVal > AutoSVGlobals.MAX_AMBIENT_HUMIDITY)
                {
                    throw new UdfException("Bad Ambient Humidity Standard Deviation in Session End",
                        UDFParserErrorType.InvalidHumidity, standardDeviationAmbientHumidityVal);
                }
                summaryBuilder.SetStatistic(CounterTypes.AmbientHumidityStdDev, standardDeviationAmbientHumidityVal);
            }

            // Add in a state change for sleep session ended. Because each of these products may have a different SessionEnd packet which
            // requires complex parsing, we handle it specially and manually.
            session.AddEvent(new StateChangeEvent(
                StateChangeEventType.SessionEnd,
                DeviceEvent.CalcRelativeTime(session.LastEventRelativeTime, sessionEndTime)));
            // No pressure or statistics bytes are read here; in this parser those belong to
            // PatientDisconnect.
            return endEvent;
        }

        /// <summary>
        /// Reads a two-byte relative time and one EPAP pressure byte, plus the heated tube
        /// humidification field when fcv is above 0. It logs the connect state change, logs the
        /// stored Rx pressure settings again at the connect time, and opens the session's
        /// connection. It also starts the summary builder's connect and humidification periods.
        /// </summary>
        static RawEvent ParsePatientConnect(TherapySession session,
          DataEnumerator eventEnumerator, AutoSVFamilySummaryBuilder summaryBuilder,
          byte fcv)
        {
            // Craft a raw event for the event log
            RawEvent rawEventClass = new
              RawEvent(AutosvComplianceEventCodes.PatientConnect.ToString());

            //get the autoSV4Therapy data to fill with new data
            var autoSV4TherapyData =
              session.DeviceSpecificTherapySessionData as AutoSV4TherapyData;

            if (autoSV4TherapyData == null)
            {
                throw new UdfException("Unexpected null value of AutoSV4TherapyData",
                  UDFParserErrorType.BadData);
            }

            // The patient disconnect will have the raw event, so we use our local var
            uint connectTime = byteManipulator.TryTwoByte(eventEnumerator);
            rawEventClass.Data.Add("Relative Timestamp", TimeSpan.FromSeconds(connectTime).ToString());
            rawEventClass.Data.Add("Cumulative Relative Timestamp", session.LastEventRelativeTime.
              Add(TimeSpan.FromSeconds(connectTime)).ToString());
            // CalcRelativeTime combines the running last-event time with the seconds just read.
            // The same stamp is reused for the state change, the repeated settings, the EPAP point
            // and the humidification period, so all of them share one instant.
            var connectStamp = DeviceEvent.CalcRelativeTime(session.LastEventRelativeTime,
              connectTime);
            var stateEvent = new StateChangeEvent(StateChangeEventType.PatientConnect, connectStamp);
            session.AddEvent(stateEvent);
            // The builder's connect period starts at the state event's own relative time, which
            // SetConnectEnd later pairs with the disconnect time.
            summaryBuilder.SetConnectStart(stateEvent.EventRelativeTime);

            //setting events
            if (autoSV4TherapyData.PressureSettings != null)
            {
                // PressureSettings was stored by the Rx pressure parser during SessionBegin.
                // Copying each entry with connectStamp records the active prescription at every
                // connection start. If no Rx block has been parsed, the list is null and nothing
                // is copied.
                foreach (SettingsChangeEvent therapySettingsChangeEvent in
                  autoSV4TherapyData.PressureSettings)
                {
                    session.AddEvent(new SettingsChangeEvent(
                      therapySettingsChangeEvent.Type, connectStamp, therapySettingsChangeEvent.Value));
                }
            }

            // We need to know when the connection began so we know whether to add events to the
            // event log or to the connection log as connection events.
            session.StartConnection(session.SessionStartTime + stateEvent.EventRelativeTime);

            // The pressure range and scale both depend on fcv, so the same raw byte can decode to
            // different pressures in different content versions.
            float maxPressure = AutoSVHelpers.MaxPressure(fcv);
            float pressureScale = AutoSVHelpers.PressureScale(fcv);

            // EPAP Pressure
            float pressure = AutoSVHelpers.ParseSinglePressureValue(eventEnumerator, AutoSVGlobals.MIN_PRESSURE, maxPressure, pressureScale, rawEventClass.Data, "EPAP Pressure");
            // This point is tagged OpenConnectionLog explicitly, so
            // DeletePressurePointsOutsideConnections later leaves it alone. The post-increment
            // gives each pressure point the next sequence number in parse order.
            session.AddEvent(new PressurePointEvent(PressurePointEventType.PacketDataPoint, connectStamp, pressure, EventLocationWithinSession.OpenConnectionLog, autoSV4TherapyData.PressurePointSequenceCounter++));

            // Only fcv 1+ connect events carry a humidification field. In fcv 0 no byte is read
            // here and no humidification period starts at connect.
            if (fcv > 0)
            {
                int heatedTubeSetting = 0;
                int humidityLevelSetting = 0;
                int humidifierSetting = 0;
                HumidificationMethod method = (HumidificationMethod)(-1);

                UDFv2ParsingSupport.ParseHeatedTubeHumidificationFieldForSleepAndASV4(eventEnumerator, rawEventClass, out method, out heatedTubeSetting, out humidityLevelSetting, out humidifierSetting);
                summaryBuilder.HumidificationPeriodStarts(connectStamp, method, heatedTubeSetting, humidityLevelSetting, humidifierSetting);
            }

            return rawEventClass;
        }

        /// <summary>
        /// Reads a two-byte relative time, four pressures (EPAP, then IPAP average, minimum and
        /// maximum) and the fcv-specific connection statistics block. It closes the humidification
        /// period and the connection before recording the pressures, all stamped at the disconnect
        /// time.
        /// </summary>
        static RawEvent ParsePatientDisconnect(TherapySession session,
          DataEnumerator eventEnumerator, AutoSVFamilySummaryBuilder summaryBuilder,
          byte fcv)
        {
            var autoSV4TherapyData = session.DeviceSpecificTherapySessionData as AutoSV4TherapyData;

            if (autoSV4TherapyData == null)
            {
                throw new UdfException("Unexpected null value of AutoSV4TherapyData",
                    UDFParserErrorType.BadData);
            }

            // The raw event takes its name from StateChangeEventType.PatientDisconnect, while the
            // other parsers here name theirs from AutosvComplianceEventCodes.
            var disconnectRawEvent = new RawEvent(StateChangeEventType.PatientDisconnect.ToString());

            uint disconnectTime = byteManipulator.TryTwoByte(eventEnumerator);

            disconnectRawEvent.Data.Add("Relative Timestamp", TimeSpan.FromSeconds(disconnectTime).ToString());
            disconnectRawEvent.Data.Add("Cumulative Relative Timestamp", session.LastEventRelativeTime.
                Add(TimeSpan.FromSeconds(disconnectTime)).ToString());

            // The disconnect time builds on the running last-event time, which the connect and any
            // rollovers in between have already advanced.
            var disonnectStamp = DeviceEvent.CalcRelativeTime(session.LastEventRelativeTime, disconnectTime);
            var stateEvent = new StateChangeEvent(StateChangeEventType.PatientDisconnect, disonnectStamp);
            session.AddEvent(stateEvent);

            // Note this must occur before we set our connection as ended as that involves games with summing
            // the accumulation of any running accumulators that must be folded into the connection summary statistics.
            summaryBuilder.HumidificationPeriodEnds(disonnectStamp);

            // The value SetConnectEnd returns is used twice: it ends the session's connection, and
            // it is passed further down as the connectionDuration that weights every averaged
            // connection statistic.
            var endConnectStamp = summaryBuilder.SetConnectEnd(stateEvent.EventRelativeTime);
            session.EndConnection(endConnectStamp);

            float maxPressure = AutoSVHelpers.MaxPressure(fcv);
            float pressureScale = AutoSVHelpers.PressureScale(fcv);

            // EPAP Pressure
            float epap = AutoSVHelpers.ParseSinglePressureValue(eventEnumerator, AutoSVGlobals.MIN_PRESSURE, maxPressure, pressureScale, disconnectRawEvent.Data, "EPAP Pressure");
            // All four disconnect pressures are tagged OpenConnectionStatistics and numbered one
            // after another, so one connect and disconnect pair advances
            // PressurePointSequenceCounter by five.
            session.AddEvent(new PressurePointEvent(PressurePointEventType.PacketDataPoint, disonnectStamp, epap, EventLocationWithinSession.OpenConnectionStatistics, autoSV4TherapyData.PressurePointSequenceCounter++));

            // IPAP Pressure
            float ipapAvg = AutoSVHelpers.ParseSinglePressureValue(eventEnumerator, AutoSVGlobals.MIN_PRESSURE, maxPressure, pressureScale, disconnectRawEvent.Data, "IPAP Average Pressure");
            session.AddEvent(new PressurePointEvent(PressurePointEventType.IPAPAvg, disonnectStamp, ipapAvg, EventLocationWithinSession.OpenConnectionStatistics, autoSV4TherapyData.PressurePointSequenceCounter++));

            float ipapMin = AutoSVHelpers.ParseSinglePressureValue(eventEnumerator, AutoSVGlobals.MIN_PRESSURE, maxPressure, pressureScale, disconnectRawEvent.Data, "IPAP Min Pressure");
            session.AddEvent(new PressurePointEvent(PressurePointEventType.IPAPMin, disonnectStamp, ipapMin, EventLocationWithinSession.OpenConnectionStatistics, autoSV4TherapyData.PressurePointSequenceCounter++));

            float ipapMax = AutoSVHelpers.ParseSinglePressureValue(eventEnumerator, AutoSVGlobals.MIN_PRESSURE, maxPressure, pressureScale, disconnectRawEvent.Data, "IPAP Max Pressure");
            session.AddEvent(new PressurePointEvent(PressurePointEventType.IPAPMax, disonnectStamp, ipapMax, EventLocationWithinSession.OpenConnectionStatistics, autoSV4TherapyData.PressurePointSequenceCounter++));

            // This has to come last, because the statistics bytes follow the four pressure bytes
            // in the payload.
            ParseConnectionStatistics(session, eventEnumerator, endConnectStamp, summaryBuilder,
                   disconnectRawEvent, fcv);

            return disconnectRawEvent;
        }

        /// <summary>
        /// Reads only a two-byte count of seconds and adds it to the running last-event time, so
        /// later relative timestamps build on the shifted base. No session event is logged. The
        /// cumulative entry is computed before the adjustment, as base plus step.
        /// </summary>
        static RawEvent ParseRollover(TherapySession session,
          DataEnumerator eventEnumerator)
        {
            var rollOverRawEvent = new RawEvent(AutosvComplianceEventCodes.RollOver.ToString());

            uint rollOverTime = byteManipulator.TryTwoByte(eventEnumerator);

            rollOverRawEvent.Data.Add("Relative Timestamp", TimeSpan.FromSeconds(rollOverTime).ToString());
            rollOverRawEvent.Data.Add("Cumulative Relative Timestamp", session.LastEventRelativeTime.
              Add(TimeSpan.FromSeconds(rollOverTime)).ToString());

            session.AdjustLastEventTimeBySeconds(rollOverTime);

            return rollOverRawEvent;
        }

        /// <summary>
        /// Reads the previous time of day as four bytes starting at the current position. It
        /// reports that time as a PresetChange diagnostic stamped with the session start, carrying
        /// the same value turned back into bytes by UintToFourByte. Nothing is added to the session
        /// or its running time.
        /// </summary>
        static RawEvent ParseTimeOfDayChanged(DataEnumerator eventEnumerator,
          List<DeviceDiagnostic> diagnostics, byte deviceEventCode, DateTime startTime)
        {
            var timeChangedRawEvent = new RawEvent(AutosvComplianceEventCodes.TimeChanged.ToString());

            uint oldTimeOfDay = byteManipulator.TryFourByte(eventEnumerator);
            timeChangedRawEvent.Data.Add("Time before update",
                Encore.Utilities.Conversions.CtimeStructureToDateTime(oldTimeOfDay).ToString());

            // Create the event
            byte[] adjustedByteData = byteManipulator.UintToFourByte(oldTimeOfDay);

            DeviceDiagnostic diagnostic = new DeviceDiagnostic(
              DeviceDiagnosticCategory.PresetChange, deviceEventCode,
              startTime, adjustedByteData);

            diagnostics.Add(diagnostic);

            return timeChangedRawEvent;
        }

        /// <summary>
        /// Erased has no payload, so the diagnostic carries an empty byte array. It shares the
        /// PresetChange category with TimeChanged and is told apart only by the event code.
        /// </summary>
        static RawEvent ParseErased(List<DeviceDiagnostic> diagnostics,
          byte deviceEventCode, DateTime startTime)
        {
            var erasedRawEvent = new RawEvent(AutosvComplianceEventCodes.Erased.ToString());

            // Create the event
            byte[] logData = new byte[0];
            DeviceDiagnostic diagnostic = new DeviceDiagnostic(
              DeviceDiagnosticCategory.PresetChange, deviceEventCode,
              startTime, logData);
            diagnostics.Add(diagnostic);

            return erasedRawEvent;
        }

        /// <summary>
        /// Unlike the other timed events, this parser advances the running time first and then
        /// reads LastEventRelativeTime for the cumulative entry, so that entry shows whatever
        /// AdjustLastEventTime produced.
        /// </summary>
        static RawEvent ParseCardEvents(AutosvComplianceEventCodes eventCode,
          TherapySession session, DataEnumerator eventEnumerator)
        {
            var cardEvent = new RawEvent(eventCode.ToString());

            uint cardEventTime = byteManipulator.TryTwoByte(eventEnumerator);

            cardEvent.Data.Add("Relative Timestamp", TimeSpan.FromSeconds(cardEventTime).ToString());

            session.AdjustLastEventTime(TimeSpan.FromSeconds(cardEventTime));
            cardEvent.Data.Add("Cumulative Relative Timestamp", session.LastEventRelativeTime.ToString());
            return cardEvent;
        }

        /// <summary>
        /// Closes the current humidification period and opens a new one at the same cumulative
        /// time, so the summary sees back-to-back periods with no gap. This is only reached for fcv
        /// 1+, because the main loop rejects this code in fcv 0.
        /// </summary>
        static RawEvent ParseHumidificationChange(TherapySession session,
          DataEnumerator eventEnumerator, AutoSVFamilySummaryBuilder summaryBuilder)
        {
            var humidificationChange = new RawEvent(AutosvComplianceEventCodes.HumidificationChange.ToString());

            uint humidificationChangeTime = byteManipulator.TryTwoByte(eventEnumerator);

            humidificationChange.Data.Add("Relative Timestamp",
                TimeSpan.FromSeconds(humidificationChangeTime).ToString());

            TimeSpan cumulativeEventTime = session.LastEventRelativeTime.
              Add(TimeSpan.FromSeconds(humidificationChangeTime));
            humidificationChange.Data.Add("Cumulative Relative Timestamp",
                cumulativeEventTime.ToString());

            // The running time is advanced here, while the humidification calls below use the
            // locally computed cumulativeEventTime, which is base plus step.
            session.AdjustLastEventTimeBySeconds(humidificationChangeTime);

            summaryBuilder.HumidificationPeriodEnds(cumulativeEventTime);

            int heatedTubeSetting = 0;
            int humidityLevelSetting = 0;
            int humidifierSetting = 0;
            HumidificationMethod method = (HumidificationMethod)(-1);

            // The heated tube field is decoded into this raw event and then used to open the next
            // humidification period.
            UDFv2ParsingSupport.ParseHeatedTubeHumidificationFieldForSleepAndASV4(eventEnumerator, humidificationChange, out method, out heatedTubeSetting, out humidityLevelSetting, out humidifierSetting);
            summaryBuilder.HumidificationPeriodStarts(cumulativeEventTime, method, heatedTubeSetting, humidityLevelSetting, humidifierSetting);

            return humidificationChange;
        }

        /// <summary>
        /// Maps the masked low nibble of the start byte. Codes 0 to 6 are accepted, and 7 to 15
        /// throw InvalidSetting with the value that was read.
        /// </summary>
        static SessionStartConditions MapStartCondition(byte cause)
        {
            switch (cause)
            {
                case 0x00:
                    return SessionStartConditions.Other;

                case 0x01:
                    return SessionStartConditions.StopPressed;

                case 0x02:
                    return SessionStartConditions.StartPressed;

                case 0x03:
                    return SessionStartConditions.ExternalTrigger;

                case 0x04:
                    return SessionStartConditions.Transition;

                case 0x05:
                    return SessionStartConditions.ClockTimeSwitch;

                case 0x06:
                    return SessionStartConditions.TherapyCompleteFalse;

                default:
                    throw new UdfException("Invalid Session Start Condition",
                      UDFParserErrorType.InvalidSetting, cause);
            }
        }

        /// <summary>
        /// Maps the low nibble of the stop byte. Codes 0 to 7 are accepted and 8 to 15 throw
        /// InvalidStopCondition; unlike the start codes, 7 is valid here.
        /// </summary>
        static SessionStopConditions MapStopCondition(byte cause)
        {
            switch (cause)
            {
                case 0x00:
                    return SessionStopConditions.Unknown;

                case 0x01:
                    return SessionStopConditions.StopButton;

                case 0x02:
                    return SessionStopConditions.DiabledCircuit;

                case 0x03:
                    return SessionStopConditions.ExternalTrigger;

                case 0x04:
                    return SessionStopConditions.SendDiagnostic;

                case 0x05:
                    return SessionStopConditions.Transition;

                case 0x06:
                    return SessionStopConditions.ClockTimeSwitch;

                case 0x07:
                    return SessionStopConditions.TherapyCompleteTrue;

                default:
                    throw new UdfException("Invalid Session Stop Condition",
                      UDFParserErrorType.InvalidStopCondition, cause);
            }
        }

        /// <summary>
        /// Checks that the device data exists, then picks the statistics layout by fcv: 2 uses the
        /// split hypopnea layout, and 0 and 1 share one parser. For any other fcv no statistics
        /// bytes are read, so the main loop resumes at the byte after the IPAP maximum.
        /// </summary>
        static void ParseConnectionStatistics(TherapySession session,
          DataEnumerator eventEnumerator,
          TimeSpan connectionDuration,
          AutoSVFamilySummaryBuilder summaryBuilder,
          RawEvent rawEvent,
          int fcv)
        {
            var autoSV4TherapyData =
              session.DeviceSpecificTherapySessionData as AutoSV4TherapyData;

            if (autoSV4TherapyData == null)
            {
                throw new UdfException("Unexpected null value of AutoSV4TherapyData",
                  UDFParserErrorType.BadData);
            }

            if (fcv == 2)
            {
                ParseConnectionStatisticsFCV2(eventEnumerator, connectionDuration, summaryBuilder, rawEvent, fcv);
            }
            else if (fcv == 0 || fcv == 1)
            {
                ParseConnectionStatisticsFCV0andFCV1(eventEnumerator, connectionDuration, summaryBuilder, rawEvent, fcv);
            }
        }

        /// <summary>
        /// Parse connection statistics. For general comments, see the
        /// build notes. FCV2 packets account for an extra set of data for
        /// the Unintended System Leak. The two sets of parsing logic are 
        /// completely separate to prevent whacking out the data parser. In the future,
        /// this will change as the spec changes since all new products will write FCV2
        /// packets.
        /// </summary>
        /// <param name="eventEnumerator"></param>
        /// <param name="connectionDuration"></param>
        /// <param name="summaryBuilder"></param>
        /// <param name="rawEvent"></param>
        /// <param name="fcv"></param>
        static void ParseConnectionStatisticsFCV0andFCV1(DataEnumerator eventEnumerator,
          TimeSpan connectionDuration,
          AutoSVFamilySummaryBuilder summaryBuilder,
          RawEvent rawEvent,
          int fcv)
        {
            // Each of the four pressure statistics is one byte times the fcv-specific scale,
            // rounded to one decimal place and weighted by connectionDuration in the builder.
            float pressureScale = AutoSVHelpers.PressureScale(fcv);

            // PL15
            float ninetyPctEPAP = (float)Math.Round((eventEnumerator.TryGetNext() * pressureScale), 1);
            rawEvent.Data.Add("Ninety percent EPAP", ninetyPctEPAP.ToString());
            summaryBuilder.AccumulateNinetyPctEPAP(ninetyPctEPAP, connectionDuration);

            // PL16
            float avgEPAP = (float)Math.Round((eventEnumerator.TryGetNext() * pressureScale), 1);
            rawEvent.Data.Add("Average EPAP", avgEPAP.ToString());
            summaryBuilder.AccumulateAverageEPAP(avgEPAP, connectionDuration);

            // PL17
            float ninetyPctPS = (float)Math.Round((eventEnumerator.TryGetNext() * pressureScale), 1);
            rawEvent.Data.Add("Ninety percent PS", ninetyPctPS.ToString());
            summaryBuilder.AccumulateNinetyPctPS(ninetyPctPS, connectionDuration);

            // PL18
            float avgPS = (float)Math.Round((eventEnumerator.TryGetNext() * pressureScale), 1);
            rawEvent.Data.Add("Average PS", avgPS.ToString());
            summaryBuilder.AccumulateAveragePS(avgPS, connectionDuration);

            // From here the counters are two bytes each. TryMoveNext steps onto the first byte and
            // TryTwoByte reads from there, while single-byte fields use TryGetNext, which advances
            // and reads in one call. Swapping one pattern for the other shifts every later field
            // by a byte.
            eventEnumerator.TryMoveNext();
            uint minutesOfLargeleak = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Minutes Of Large Leak", minutesOfLargeleak.ToString());
            // Large leak and periodic breathing arrive as whole minutes and are added to the
            // builder as TimeSpans; for example 90 becomes 01:30:00.
            summaryBuilder.IncrementTimeOfLargeLeak(TimeSpan.FromMinutes(minutesOfLargeleak));

            // PL20
            eventEnumerator.TryMoveNext();
            uint minutesOfPeriodicBreathing = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Minutes Of Periodic Breathing", minutesOfPeriodicBreathing.ToString());
            summaryBuilder.IncrementTimeOfPeriodicBreathing(TimeSpan.FromMinutes(minutesOfPeriodicBreathing));

            // PL21
            eventEnumerator.TryMoveNext();
            uint snoreCount = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Snore Count", snoreCount.ToString());
            // Counts are added to the builder's running totals as they are, not weighted by
            // connection duration the way the averages are.
            summaryBuilder.IncrementSevereSnoreCounter(snoreCount);

            // PL22
            eventEnumerator.TryMoveNext();
            uint obstrApneaCount = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Obstructed Airway Apnea Count", obstrApneaCount.ToString());
            summaryBuilder.IncrementObstructedAirwayApneaCounter(obstrApneaCount);

            // PL23
            eventEnumerator.TryMoveNext();
            uint clearApneaCount = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Clear Airway Apnea Count", clearApneaCount.ToString());
            summaryBuilder.IncrementClearAirwayApneaCounter(clearApneaCount);

            // PL24, PL25
            eventEnumerator.TryMoveNext();
            // fcv 0 and 1 carry one combined hypopnea count, which goes to
            // IncrementHypopneaCounter; fcv 2 splits it into obstructed and clear counts.
            uint hypopneaCount = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Hypopnea Count", hypopneaCount.ToString());
            summaryBuilder.IncrementHypopneaCounter(hypopneaCount);

            // PL26
            eventEnumerator.TryMoveNext();
            // In this layout the LLAH count is recorded in the raw event only and goes to no
            // builder counter, whereas the fcv 2 parser passes it to IncrementLLAHCounter.
            uint LLAHCount = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("LLAH Count", LLAHCount.ToString());

            // PL27
            eventEnumerator.TryMoveNext();
            uint flowLimitCount = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Flow Limitation", flowLimitCount.ToString());
            summaryBuilder.IncrementFlowLimitationCounter(flowLimitCount);

            // Continue on becuase we can re-use these statistic counters for FCV1
            // PL28
            uint avgTotalLeak = eventEnumerator.TryGetNext();
            // From here the single-byte averages are weighted by connectionDuration, like the
            // pressure statistics at the top.
            rawEvent.Data.Add("Average Total System Leak", avgTotalLeak.ToString());
            summaryBuilder.AccumulateAverageTotalLeak(avgTotalLeak, connectionDuration);

            // PL29
            uint pctPatientTriggeredBreaths = eventEnumerator.TryGetNext();
            rawEvent.Data.Add("Pct Patient Triggered Breaths", pctPatientTriggeredBreaths.ToString());
            summaryBuilder.AccumulatePctPatientTriggeredBreaths(pctPatientTriggeredBreaths, connectionDuration);

            // PL30
            uint breathRate = eventEnumerator.TryGetNext();
            rawEvent.Data.Add("Breath Rate", breathRate.ToString());
            summaryBuilder.AccumulateBreathRate(breathRate, connectionDuration);

            // PL31
            uint minuteVentilation = eventEnumerator.TryGetNext();
            rawEvent.Data.Add("Minute Ventilation", minuteVentilation.ToString());
            summaryBuilder.AccumulateMinuteVentilation(minuteVentilation, connectionDuration);

            // PL32
            uint tidalVolume = eventEnumerator.TryGetNext() *
              AutoSVGlobals.TIDAL_VOLUME_SCALE;
            // The tidal volume reported and accumulated is the raw byte times TIDAL_VOLUME_SCALE,
            // an unsigned integer product with no fractional part.
            rawEvent.Data.Add("Tidal Volume", tidalVolume.ToString());
            summaryBuilder.AccumulateTidalVolume(tidalVolume, connectionDuration);

            // PL33 FCV>=1
            if (fcv > 0)
            {
                // Present only from fcv 1. An fcv 0 statistics block ends after tidal volume and
                // is one byte shorter.
                uint avgUnintendedSystemLeak = eventEnumerator.TryGetNext();
                rawEvent.Data.Add("Average Unintended System Leak",
                  avgUnintendedSystemLeak.ToString());
                summaryBuilder.AccumulateAverageUnintendedLeak(avgUnintendedSystemLeak, connectionDuration);
            }
        }


        /// <summary>
        /// Keeps the same field order as the fcv 0 and 1 parser up to PL23, then reads two hypopnea
        /// counts instead of one. It also feeds the LLAH count to the builder and always reads the
        /// unintended-leak byte. It is called only for fcv 2, and the guard throws ParsingException
        /// for anything else.
        /// </summary>
        static void ParseConnectionStatisticsFCV2(DataEnumerator eventEnumerator,
          TimeSpan connectionDuration,
          AutoSVFamilySummaryBuilder summaryBuilder,
          RawEvent rawEvent,
          int fcv)
        {
            if (fcv != 2)
            {
                throw new ParsingException("Attempting to parse non FCV2 connection stats as FCV2");
            }

            float pressureScale = AutoSVHelpers.PressureScale(fcv);

            // PL15
            float ninetyPctEPAP = (float)Math.Round((eventEnumerator.TryGetNext() * pressureScale), 1);
            rawEvent.Data.Add("Ninety percent EPAP", ninetyPctEPAP.ToString());
            summaryBuilder.AccumulateNinetyPctEPAP(ninetyPctEPAP, connectionDuration);

            // PL16
            float avgEPAP = (float)Math.Round((eventEnumerator.TryGetNext() * pressureScale), 1);
            rawEvent.Data.Add("Average EPAP", avgEPAP.ToString());
            summaryBuilder.AccumulateAverageEPAP(avgEPAP, connectionDuration);

            // PL17
            float ninetyPctPS = (float)Math.Round((eventEnumerator.TryGetNext() * pressureScale), 1);
            rawEvent.Data.Add("Ninety percent PS", ninetyPctPS.ToString());
            summaryBuilder.AccumulateNinetyPctPS(ninetyPctPS, connectionDuration);

            // PL18
            float avgPS = (float)Math.Round((eventEnumerator.TryGetNext() * pressureScale), 1);
            rawEvent.Data.Add("Average PS", avgPS.ToString());
            summaryBuilder.AccumulateAveragePS(avgPS, connectionDuration);

            eventEnumerator.TryMoveNext();
            uint minutesOfLargeleak = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Minutes Of Large Leak", minutesOfLargeleak.ToString());
            summaryBuilder.IncrementTimeOfLargeLeak(TimeSpan.FromMinutes(minutesOfLargeleak));

            // PL20
            eventEnumerator.TryMoveNext();
            uint minutesOfPeriodicBreathing = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Minutes Of Periodic Breathing", minutesOfPeriodicBreathing.ToString());
            summaryBuilder.IncrementTimeOfPeriodicBreathing(TimeSpan.FromMinutes(minutesOfPeriodicBreathing));

            // PL21
            eventEnumerator.TryMoveNext();
            uint snoreCount = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Snore Count", snoreCount.ToString());
            summaryBuilder.IncrementSevereSnoreCounter(snoreCount);

            // PL22
            eventEnumerator.TryMoveNext();
            uint obstrApneaCount = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Obstructed Airway Apnea Count", obstrApneaCount.ToString());
            summaryBuilder.IncrementObstructedAirwayApneaCounter(obstrApneaCount);

            // PL23
            eventEnumerator.TryMoveNext();
            uint clearApneaCount = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Clear Airway Apnea Count", clearApneaCount.ToString());
            summaryBuilder.IncrementClearAirwayApneaCounter(clearApneaCount);

            // PL24: Hypopnea Type 0 (OAH)
            eventEnumerator.TryMoveNext();
            // The obstructed and clear hypopnea counts take two bytes each, so this counter
            // section is two bytes longer than in the fcv 0 and 1 layout.
            uint obstructedHypopneaCount = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Obstructed Airway Hypopnea Count", obstructedHypopneaCount.ToString());
            summaryBuilder.IncrementObstructedAirwayHypopneaCounter(obstructedHypopneaCount);

            // PL25: Hypopnea Type 1 (CAH)
            eventEnumerator.TryMoveNext();
            uint clearHypopneaCount = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Clear Airway Hypopnea Count", clearHypopneaCount.ToString());
            summaryBuilder.IncrementClearAirwayHypopneaCounter(clearHypopneaCount);

            // PL26
            eventEnumerator.TryMoveNext();
            uint LLAHCount = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("LLAH Count", LLAHCount.ToString());
            // Unlike the fcv 0 and 1 layout, this count reaches the summary builder.
            summaryBuilder.IncrementLLAHCounter(LLAHCount);

            // PL27
            eventEnumerator.TryMoveNext();
            uint flowLimitCount = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Flow Limitation", flowLimitCount.ToString());
            summaryBuilder.IncrementFlowLimitationCounter(flowLimitCount);

            // Continue on becuase we can re-use these statistic counters for FCV1
            // PL28
            uint avgTotalLeak = eventEnumerator.TryGetNext();
            rawEvent.Data.Add("Average Total System Leak", avgTotalLeak.ToString());
            summaryBuilder.AccumulateAverageTotalLeak(avgTotalLeak, connectionDuration);

            // PL29
            uint pctPatientTriggeredBreaths = eventEnumerator.TryGetNext();
            rawEvent.Data.Add("Pct Patient Triggered Breaths", pctPatientTriggeredBreaths.ToString());
            summaryBuilder.AccumulatePctPatientTriggeredBreaths(pctPatientTriggeredBreaths, connectionDuration);

            // PL30
            uint breathRate = eventEnumerator.TryGetNext();
            rawEvent.Data.Add("Breath Rate", breathRate.ToString());
            summaryBuilder.AccumulateBreathRate(breathRate, connectionDuration);

            // PL31
            uint minuteVentilation = eventEnumerator.TryGetNext();
            rawEvent.Data.Add("Minute Ventilation", minuteVentilation.ToString());
            summaryBuilder.AccumulateMinuteVentilation(minuteVentilation, connectionDuration);

            // PL32
            uint tidalVolume = eventEnumerator.TryGetNext() *
              AutoSVGlobals.TIDAL_VOLUME_SCALE;
            rawEvent.Data.Add("Tidal Volume", tidalVolume.ToString());
            summaryBuilder.AccumulateTidalVolume(tidalVolume, connectionDuration);

            // PL33: FCV == 2
            uint avgUnintendedSystemLeak = eventEnumerator.TryGetNext();
            // Always present in this layout, since fcv is 2 here.
            rawEvent.Data.Add("Average Unintended System Leak",
              avgUnintendedSystemLeak.ToString());
            summaryBuilder.AccumulateAverageUnintendedLeak(avgUnintendedSystemLeak, connectionDuration);
        }

        /// <summary>
        /// Reads the Rx settings in payload order: pressures and backup breath, ramp, comfort,
        /// humidifier, resistance, then misc enables. All of them run with readingRx true, so the
        /// session and builder are updated. The settings come back as display strings for the
        /// SessionBegin raw event.
        /// </summary>
        static Dictionary<string, string> ParsePrescriptionBlock(TherapySession session,
          DataEnumerator eventEnumerator, AutoSVFamilySummaryBuilder summaryBuilder,
          byte fcv)
        {
            var prescriptionData = new Dictionary<string, string>();

            // Mode defaults to AutoSV (we parse it out later if it's comfort)
            // We are nice enough to give FlowGen the same mode as IVAPS since the late
            // 50's device is almost 1:1 with IVAPS in every single way.
            session.TherapyMode = TherapyModes.IntelligentVolAssured;
            // The mode is set and passed to the builder before the sub-parsers run, because
            // ParseComfortFeatureSettings may override it and call SetMode again.
            summaryBuilder.SetMode(session);

            ParseAutoSVPrescriptionSettings(session, summaryBuilder, eventEnumerator, prescriptionData, true, fcv);

            ParseRampSettings(eventEnumerator, prescriptionData, true, fcv);

            ParseComfortFeatureSettings(session, summaryBuilder, eventEnumerator, prescriptionData, true, fcv);

            ParseHumidifierSettings(session, summaryBuilder, eventEnumerator, prescriptionData, true, fcv);

            ParseResistanceSettings(eventEnumerator, prescriptionData, true, fcv);

            // Misc
            ParseMiscEnableSettings(eventEnumerator, prescriptionData);

            return prescriptionData;
        }

        /// <summary>
        /// Reads the five pressure settings, then the backup breath byte and the two bytes after
        /// it. Those two bytes are always consumed: skipped for Off and Auto, or decoded as timed
        /// rate and inspiratory time for Fixed, so the next field stays aligned. session and
        /// summaryBuilder may be null only when readingRx is false.
        /// </summary>
        static void ParseAutoSVPrescriptionSettings(TherapySession session,
          AutoSVFamilySummaryBuilder summaryBuilder, DataEnumerator eventEnumerator,
          Dictionary<string, string> settings, bool readingRx, int fcv)
        {
            // Min EPAP, Max EPAP, Min PS, Max PS
            AutoSVHelpers.Merge(ParsePressureSettings(session, summaryBuilder, eventEnumerator, readingRx, fcv), settings);

            // PL14
            byte backupBreath = eventEnumerator.TryGetNext();
            // The display string is added before the value is checked, so a code of 3 or more is
            // stored as its number and then rejected by the switch below.
            if (backupBreath == 0)
            {
                settings.Add("BackupBreathSetting", "Off");
            }
            else if (backupBreath == 1)
            {
                settings.Add("BackupBreathSetting", "Auto");
            }
            else if (backupBreath == 2)
            {
                settings.Add("BackupBreathSetting", "Fixed");
            }
            else
            {
                settings.Add("BackupBreathSetting", backupBreath.ToString(CultureInfo.InvariantCulture));
            }

            switch (backupBreath)
            {
                // Off and Auto are recorded as a BackupType setting at time zero, with the raw
                // code 0 or 1 as the value.
                case 0:
                case 1:
                    // These are valid
                    if (readingRx)
                    {
                        session.AddEvent(new SettingsChangeEvent(
                                                     SettingsChangeEventType.BackupType,
                                                     TimeSpan.Zero, backupBreath));
                        summaryBuilder.SetStatistic(MMAPTypes.SetBackupRateType,
                          backupBreath);
                    }

                    // Skip next 2 bytes
                    // PL16
                    eventEnumerator.TryMove(2);

                    break;

                case 2:
                    // PL15
                    byte timedBreathRate = eventEnumerator.TryGetNext();
                    settings.Add("TimedBreathRateSetting",
                        timedBreathRate.ToString(CultureInfo.InvariantCulture));

                    // The timed rate must lie between 4 and 30. For Fixed, the rate itself becomes
                    // the BackupType event value and the SetBackupRateType statistic, rather than
                    // the code 2.
                    if (timedBreathRate < 4 || timedBreathRate > 30)
                    {
                        throw new UdfException("Bad Timed Breath Rate Rx value",
                          UDFParserErrorType.InvalidTimedBreathRateSetting, timedBreathRate);
                    }

                    if (readingRx)
                    {
                        session.AddEvent(new SettingsChangeEvent(
                                                     SettingsChangeEventType.BackupType,
                                                     TimeSpan.Zero, timedBreathRate));
                        summaryBuilder.SetStatistic(MMAPTypes.SetBackupRateType,
                          timedBreathRate);
                    }

                    // PL16
                    byte timedBackupIPapTime = eventEnumerator.TryGetNext();
                    float timedBackupIPapTimeDbl =
                      (float)Math.Round((timedBackupIPapTime * AutoSVGlobals.INSPIRATORY_TIME_SCALE), 1);
                    settings.Add("InspiratoryTimeSetting",
                        timedBackupIPapTimeDbl.ToString(CultureInfo.InvariantCulture));

                    // Inspiratory time has a raw range of 5 to 30 and a scaled limit of 30.0
                    // divided by the rate. At 20 breaths the scaled time must not exceed 1.5; at
                    // 10 it may reach 3.0. The rate is at least 4 by this point, so the division
                    // never divides by zero.
                    if ((timedBackupIPapTime < 5) ||
                      (timedBackupIPapTime > 30) ||
                      (timedBackupIPapTimeDbl > (30.0 / timedBreathRate)))
                    {
                        throw new UdfException("Bad Inspiratory Time Rx value",
                          UDFParserErrorType.InvalidInspiratoryTimeSetting, timedBackupIPapTime);
                    }

                    break;

                default:
                    // Codes 3 to 255 are rejected after their numeric string has been stored.
                    throw new UdfException("Bad Backup Breath Rx value",
                      UDFParserErrorType.InvalidBackupBreath, backupBreath);
            }
        }

        /// <summary>
        /// Reads five pressure bytes in the order max pressure, min EPAP, max EPAP, min PS, max PS,
        /// each with bounds built from earlier values. For example, a max pressure of 25 with EPAP
        /// from 5 to 10 allows min PS up to 15 and max PS up to 20.
        /// </summary>
        static Dictionary<string, string> ParsePressureSettings(TherapySession session,
            AutoSVFamilySummaryBuilder summaryBuilder, DataEnumerator eventEnumerator, bool readingRx, int fcv)
        {

            AutoSV4TherapyData autoSV4TherapyData = null;
            // The device data is looked up only for Rx reads. With readingRx false it stays null
            // and every use of it below is skipped.
            if (readingRx)
            {
                autoSV4TherapyData =
                    session.DeviceSpecificTherapySessionData as AutoSV4TherapyData;
            }

            var retSettings = new Dictionary<string, string>();
            var pressureSettings = new List<SettingsChangeEvent>();

            float pressureScale = AutoSVHelpers.PressureScale(fcv);
            float maxPressure = AutoSVHelpers.MaxPressure(fcv);

            // PL4
            float maxPressureVal = AutoSVHelpers.ParseSinglePressureValue(eventEnumerator, AutoSVGlobals.MIN_PRESSURE, maxPressure, pressureScale, retSettings, "MaxPressureSetting");

            // Events are built with time zero even when not reading Rx, but they are only logged
            // and stored when readingRx is true.
            pressureSettings.Add(new SettingsChangeEvent(SettingsChangeEventType.Max_Pressure,
                                 TimeSpan.Zero, maxPressureVal));

            if (readingRx)
            {
                summaryBuilder.SetStatistic(MMAPTypes.MaxPressure, maxPressureVal);
                autoSV4TherapyData.MaxPressureSetting = maxPressureVal;
            }

            // PL5
            float minEPAP = AutoSVHelpers.ParseSinglePressureValue(eventEnumerator, AutoSVGlobals.MIN_PRESSURE, maxPressure, pressureScale, retSettings, "MinEPAPPressureSetting");

            pressureSettings.Add(new SettingsChangeEvent(SettingsChangeEventType.Min_EPAP,
                                 TimeSpan.Zero, minEPAP));

            if (readingRx)
            {
                summaryBuilder.SetStatistic(MMAPTypes.MinEPAP, minEPAP);
                autoSV4TherapyData.MinEPAPSetting = minEPAP;
            }

            // PL6
            float maxEPAP = AutoSVHelpers.ParseSinglePressureValue(eventEnumerator, minEPAP, maxPressure, pressureScale, retSettings, "MaxEPAPPressureSetting");

            pressureSettings.Add(new SettingsChangeEvent(SettingsChangeEventType.Max_EPAP,
                                 TimeSpan.Zero, maxEPAP));

            if (readingRx)
            {
                summaryBuilder.SetStatistic(MMAPTypes.MaxEPAP, maxEPAP);
                autoSV4TherapyData.MaxEPAPSetting = maxEPAP;
            }

            // PL9
            float minPS = AutoSVHelpers.ParseSinglePressureValue(eventEnumerator, 0, maxPressureVal - maxEPAP, pressureScale, retSettings, "MinPressureSupportSetting");
            pressureSettings.Add(new SettingsChangeEvent(SettingsChangeEventType.Min_PS,
                                 TimeSpan.Zero, minPS));

            if (readingRx)
            {
                summaryBuilder.SetStatistic(MMAPTypes.MinPressureSupport, minPS);
                autoSV4TherapyData.MinPressureSupportSetting = minPS;
            }

            // PL10
            float maxPS = AutoSVHelpers.ParseSinglePressureValue(eventEnumerator, minPS, maxPressureVal - minEPAP, pressureScale, retSettings, "MaxPressureSupportSetting");

            pressureSettings.Add(new SettingsChangeEvent(SettingsChangeEventType.Max_PS,
                                 TimeSpan.Zero, maxPS));
            if (readingRx)
            {
                summaryBuilder.SetStatistic(MMAPTypes.MaxPressureSupport, maxPS);
                autoSV4TherapyData.MaxPressureSupportSetting = maxPS;
            }

            if (readingRx)
            {
                // This is the list ParsePatientConnect copies at each connection start, so every
                // connection repeats exactly these five settings.
                autoSV4TherapyData.PressureSettings = pressureSettings;
                foreach (SettingsChangeEvent setting in pressureSettings)
                {
                    session.AddEvent(setting);
                }
            }

            return retSettings;
        }


        /// <summary>
        /// Reads the ramp byte and then the ramp start pressure byte. The ramp time sits in the low
        /// seven bits. Bit 7 acts as a modify flag only for fcv 1+ set-config data; in Rx reads and
        /// in fcv 0 the ramp time is always decoded.
        /// </summary>
        static void ParseRampSettings(DataEnumerator eventEnumerator,
          Dictionary<string, string> settings, bool readingRx, byte fcv)
        {
            // PL11, PL12
            byte rampBYTE = eventEnumerator.TryGetNext();
            bool rampDataIsFFs = true;

            if (fcv > 0)
            {
                if (!readingRx)
                {
                    // With bit 7 clear in fcv 1+ set-config data, the ramp time is neither
                    // reported nor checked, although the byte has still been consumed.
                    rampDataIsFFs = ((rampBYTE & 0x80) != 0);
                    settings.Add("Modify Ramp Time", rampDataIsFFs.ToString(CultureInfo.InvariantCulture).ToLowerInvariant());
                }
            }

            if (rampDataIsFFs)
            {
                int rampTime = (rampBYTE & 0x7F);
                settings.Add("Ramp Time", rampTime == 0 ? "Disabled" : rampTime.ToString(CultureInfo.InvariantCulture));

                // Check Range of Ramp Time
                if ((rampTime > AutoSVGlobals.MAX_RAMP_TIME) || (((rampTime / AutoSVGlobals.RAMP_TIME_MULTIPLES) * AutoSVGlobals.RAMP_TIME_MULTIPLES) != rampTime))
                {
                    throw new UdfException("Bad Ramp Time Rx value",
                      UDFParserErrorType.InvalidRampData, rampTime);

                }
            }

            // PL13
            int rampPressure = (eventEnumerator.TryGetNext());
            float pressureScale = AutoSVHelpers.PressureScale(fcv);
            // The pressure is the raw byte times the fcv scale, rounded to one decimal place.
            float rampPressureDbl = (float)Math.Round((float)rampPressure * pressureScale, 1);
            settings.Add("Ramp Start Pressure",
                rampPressure == 0 ? "Disabled" : rampPressureDbl.ToString(CultureInfo.InvariantCulture));

            // Check Range of Ramp Start Pressure
            float maxPressure = AutoSVHelpers.MaxPressure(fcv);
            // A raw 0 means disabled and skips the range check. Any other value, once scaled and
            // rounded, must lie between MIN_PRESSURE and the fcv maximum.
            if (rampPressureDbl != 0)
            {
                if ((rampPressureDbl < AutoSVGlobals.MIN_PRESSURE) || (rampPressureDbl > maxPressure))
                {
                    throw new UdfException("Bad Ramp Start Pressure Rx value",
                      UDFParserErrorType.InvalidRampStartPressure, rampPressure);
                }
            }
        }

        /// <summary>
        /// Decodes one comfort byte: bit 7 enable (fcv 0 and 1 only), bit 6 lock, bits 5-3 comfort
        /// type and bits 2-0 setting. For example 0xC9 gives enabled, locked, type code 1 and
        /// setting 1. In fcv 2 the feature always counts as enabled and no enable entry is
        /// reported.
        /// </summary>
        static void ParseComfortFeatureSettings(TherapySession session,
           AutoSVFamilySummaryBuilder summaryBuilder,
           DataEnumerator eventEnumerator,
           Dictionary<string, string> settings,
           bool readingRx,
           int fcv)
        {

            // PL17
            byte comfortFeature = eventEnumerator.TryGetNext();

            // Comfort settings are valid, so parse them
            bool comfortFeatureEnabled = false;

            // From the FCV2 Materials The FCV1 Comfort Feature enable/disable is omitted.
            if (fcv == 2)
            {
                comfortFeatureEnabled = true;
            }
            else
            {
                // When the feature is disabled in fcv 0 or 1, nothing else in the byte is reported
                // or checked.
                comfortFeatureEnabled = ((comfortFeature & 128) != 0);
                settings.Add("Comfort Feature Enabled",
                    comfortFeatureEnabled.ToString(CultureInfo.InvariantCulture));
            }

            if (comfortFeatureEnabled)
            {
                // PL17 
                bool comfortFeatureLocked = ((comfortFeature & 64) != 0);
                settings.Add("Comfort Feature Locked",
                    comfortFeatureLocked.ToString(CultureInfo.InvariantCulture));

                int comfortConfigType = (comfortFeature >> 3) & 0x7;
                AutosvComfortTypeCodes comfortType = (AutosvComfortTypeCodes)(-1);
                if (Enum.IsDefined(typeof(AutosvComfortTypeCodes), comfortConfigType))
                {
                    comfortType = (AutosvComfortTypeCodes)Enum.ToObject(typeof(AutosvComfortTypeCodes), comfortConfigType);
                }

                settings.Add("Comfort Type", comfortType.ToString());
                // An undefined type is stored as '-1' in the settings before the exception is
                // thrown, because the -1 marker has no enum name.
                if (comfortType == (AutosvComfortTypeCodes)(-1))
                {
                    throw new UdfException("Bad Comfort Type Rx value",
                      UDFParserErrorType.InvalidComfortType, comfortConfigType);
                }

                if (readingRx)
                {
                    // For Rx reads, an EPAP comfort type changes the mode to CPAP and an IPAP type
                    // changes it to Bilevel, overriding the IntelligentVolAssured default; other
                    // types keep that default.
                    if (comfortType == AutosvComfortTypeCodes.EPAP)
                    {
                        session.TherapyMode = TherapyModes.CPAP;
                        summaryBuilder.SetMode(session);
                    }
                    else if (comfortType == AutosvComfortTypeCodes.IPAP)
                    {
                        session.TherapyMode = TherapyModes.Bilevel;
                        summaryBuilder.SetMode(session);
                    }
                }

                // PL17 
                byte comfortSetting = (byte)((int)comfortFeature & 0x7);
                // 0 means no change and is not checked. Values 1 to 7 are checked against the type
                // and fcv by IsValidComfortSetting.
                if (comfortSetting == 0)
                {
                    settings.Add("Comfort Setting", "No Change");
                }
                else
                {
                    settings.Add("Comfort Setting",
                        comfortSetting.ToString(CultureInfo.InvariantCulture));
                    bool validValue = AutoSVHelpers.IsValidComfortSetting(comfortType, comfortSetting, fcv);
                    if (!validValue)
                    {
                        throw new UdfException("Bad Comfort Setting Rx value",
                          UDFParserErrorType.InvalidComfortSetting, comfortSetting);
                    }
                }

                if (readingRx)
                {
                    // A ComfortSettings event and statistic are produced only for a nonzero
                    // setting.
                    if (comfortFeatureEnabled && (comfortSetting > 0))
                    {
                        session.AddEvent(new SettingsChangeEvent(
                                                     SettingsChangeEventType.ComfortSettings,
                                                     TimeSpan.Zero, comfortSetting));
                        summaryBuilder.SetStatistic(MMAPTypes.SetComfortSetting,
                          comfortSetting);
                    }
                }
            }
        }

        /// <summary>
        /// fcv 0 reads a single packed humidifier byte, and any other fcv uses the heated tube
        /// layout. With readingRx false, neither path touches session or summaryBuilder, which is
        /// why set-config parsing can pass null for both.
        /// </summary>
        static void ParseHumidifierSettings(TherapySession session,
            AutoSVFamilySummaryBuilder summaryBuilder,
            DataEnumerator eventEnumerator,
            Dictionary<string, string> settings,
            bool readingRx,
            byte fcv)
        {
            // FCV0 uses the original humidifier layout; later versions use the heated tube layout.
            if (fcv == 0)
            {
                ParseHumidifierSettingsFCV0(session, eventEnumerator, settings, readingRx);
                return;
            }

            ParseHumidifierSettingsFCV1(summaryBuilder, eventEnumerator, settings, readingRx);
            return;

        }

        /// <summary>
        /// Parse humidification settings for prescriptions built on the FCV0 spec.
        /// 
        /// This version of the SetConfig packet requires supplying a humidification
        /// method. In FCV0, the only fully supported humidifier on the AutoSV4 is the
        /// HumidAir, and we support it as a S1HumidAir or ClassicHumidAir. The HumidAir
        /// spec describes the bits [0:2] as either:
        /// 
        /// 	Type        Bits[0:2] (3 bits)
        /// 	=============================
        /// 	SystemOne - 000
        ///     Classic   - 001
        ///     N/A       - 010 -> 111
        ///     
        /// Since we are not writing data for the PRS1/WTLSD packets, we maintain the same
        /// functionality here, and we no-op and do nothing.
        /// </summary>
        /// <param name="session"></param>
        /// <param name="eventEnumerator"></param>
        /// <param name="settings"></param>
        /// <param name="readingRx"></param>
        static void ParseHumidifierSettingsFCV0(TherapySession session,
            DataEnumerator eventEnumerator,
            Dictionary<string, string> settings,
            bool readingRx)
        {
            // PL18
            byte humidSetting = eventEnumerator.TryGetNext();

            bool humidPres = false;
            bool humidNoChange = false;
            bool humidByPassed = false;
            byte humidSet = 0;
            byte humidRx = 0;

            // The helper splits the byte into presence, no-change and bypass flags, plus the
            // displayed setting and the Rx value. Only the setting and the Rx value are used
            // beyond display.
            AutoSVHelpers.UnpackHumidifierSettingFCV0(humidSetting, out humidPres, out humidNoChange, out humidByPassed, out humidSet, out humidRx);

            settings.Add("Humidifier Present", humidPres.ToString(CultureInfo.InvariantCulture));
            if (humidPres)
            {
                settings.Add("Humidifier No Change", humidNoChange.ToString(CultureInfo.InvariantCulture));
                settings.Add("Bypass System One Humidification", humidByPassed.ToString(CultureInfo.InvariantCulture));
                settings.Add("Humidifier Setting", humidSet.ToString(CultureInfo.InvariantCulture));
            }

            // The 0-5 range is only enforced when a humidifier is present.
            if (humidPres && (humidSet > 5))
            {
                throw new UdfException("Bad Humidifier Setting Rx value",
                  UDFParserErrorType.InvalidHumidifierRxSetting, humidSet);
            }

            if (readingRx)
            {
                // For Rx reads the HumidifierRx event records 0 whenever no humidifier is present,
                // whatever the Rx bits hold.
                session.AddEvent(new SettingsChangeEvent(
                                     SettingsChangeEventType.HumidifierRx,
                                     TimeSpan.Zero, (humidPres ? humidRx : 0)));
            }
            return;
        }

        /// <summary>
        /// In FCV1 we began to support multiple humidification methods. The new settings
        /// are then split out
        ///  
        /// 	Type        Bits[7] (1 bit)
        /// 	=============================
        /// 	No Change   0
        /// 	Changed     1
        /// 
        /// 	Type        Bits[6] (1 bit)
        /// 	=============================
        /// 	SystemOne   0
        /// 	Classic     1
        /// 
        /// 	Type        Bits[5] (1 bit)
        /// 	=============================
        /// 	Enable      0
        /// 	Disable     1   (Exclude Heated Tube setting)
        /// 
        /// 	Bits[4:3] Heated Tube Setting
        /// 	Bits[2:0] salt level / capsule type / classic humidifier settings (we don't parse this one...)
        /// 
        /// Per the SPEC, we map the FCV1 settings (new methods required new parameters) to FCV0
        /// settings. The ASV4 resources leverage a number of information fro the product settings,
        /// which we pull in from the humidifier fields as such:
        /// 
        /// HumidifierMode       = 0 if S1, 1 if Classic
        /// HeatedTubeDisable    = 0 if Enabled, 1 if Disabled
        /// HeatedTubeSetting    = 0 if HeatedTubeDisable = 0, else Bits[4:3]
        /// 
        /// SalinityLevelSetting = 0 for S1HumidAir(Disable), 1 for cartridges, 2-7 for S1HumidAir (salt level)
        /// HumidifierSetting    = 0 for   S1HumidAir, 0-5 For ClassicHumidAir
        ///
        /// We need to handle the potential problem that an S1HumidAir salinity setting is 0, and send 0 in
        /// the humidifier setting. We deal with that, but we flag it so PSM can
        /// act accordingly.
        /// </summary>
        /// <param name="summaryBuilder"></param>
        /// <param name="eventEnumerator"></param>
        /// <param name="settings"></param>
        /// <param name="readingRx"></param>
        static void ParseHumidifierSettingsFCV1(AutoSVFamilySummaryBuilder summaryBuilder,
            DataEnumerator eventEnumerator,
            Dictionary<string, string> settings,
            bool readingRx)
        {
            var heatedTubeSetting = 0;
            var humidifierSetting = 0;
            var humidityLevelSetting = 0;
            HumidificationMethod method;
            byte ensemble;
            bool modify;
            int mode;
            bool heatedTubeDisable;

            // Rx reads hand decoding to the shared heated tube helper with no raw event, start a
            // humidification period at time zero, and report only the fields that matter for the
            // decoded method.
            if (readingRx)
            {
                method = (HumidificationMethod)(-1);
                UDFv2ParsingSupport.ParseHeatedTubeHumidificationFieldForSleepAndASV4(eventEnumerator, null, out method, out heatedTubeSetting, out humidityLevelSetting, out humidifierSetting);

                // Report it
                summaryBuilder.HumidificationPeriodStarts(TimeSpan.Zero, method, heatedTubeSetting, humidityLevelSetting, humidifierSetting);

                // This is opaque to the IVAPS process, but we parse it out because we emphasize checking the settings in this parser.
                settings.Add("HumidificationMethod", method.ToString());

                // Disabled and HumidAir report the humidifier setting, and Integrated reports
                // heated tube and humidity level. Any other method adds only the method name.
                switch (method)
                {
                    case HumidificationMethod.Disabled:
                    case HumidificationMethod.HumidAir:
                        settings.Add("HumidifierSetting", humidifierSetting.ToString(CultureInfo.InvariantCulture));
                        break;

                    case HumidificationMethod.Integrated:
                        settings.Add("HeatedTubeSetting", heatedTubeSetting.ToString(CultureInfo.InvariantCulture));
                        settings.Add("HumidityLevelSetting", humidityLevelSetting.ToString(CultureInfo.InvariantCulture));
                        break;
                }
            }
            else
            {
                // Set-config data has two bytes: a setting bitfield first, then the ensemble byte,
                // whose bit 7 says whether any humidification field changes. Both bytes are
                // consumed even when bit 7 is clear.
                var heatedTubeBitfield = eventEnumerator.TryGetNext();
                ensemble = eventEnumerator.TryGetNext();
                modify = ((ensemble & 128) != 0);
                settings.Add("ModifyHumidificationField", modify.ToString(CultureInfo.InvariantCulture).ToLowerInvariant());

                if (modify)
                {
                    // Bit 6 picks SystemOne for 0 and Classic for 1; it is reported but does not
                    // change how the remaining bits are decoded.
                    mode = (ensemble >> 6) & 1;
                    settings.Add("HumidifierMode", (mode == 0) ? "SystemOne" : "Classic");

                    heatedTubeDisable = ((ensemble & 32) != 0);
                    settings.Add("HeatedTubeDisable", heatedTubeDisable.ToString(CultureInfo.InvariantCulture).ToLowerInvariant());
                    if (!heatedTubeDisable)
                    {
                        // The heated tube setting takes ensemble bits 1-0 as its high bits and bit
                        // 7 of the first byte as its low bit. Ensemble 0x81 with bitfield 0xA2
                        // gives (1<<1)+1 = 3, humidity level (0xA2>>4)&7 = 2 and humidifier
                        // setting 0xA2&7 = 2.
                        heatedTubeSetting = ((ensemble & 3) << 1) + ((heatedTubeBitfield >> 7) & 1);
                        settings.Add("HeatedTubeSetting", heatedTubeSetting.ToString(CultureInfo.InvariantCulture));
                        if (heatedTubeSetting > AutoSVGlobals.MAX_HEATED_TUBE_SETTING)
                        {
                            throw new UdfException("Bad Heated Tube setting", UDFParserErrorType.InvalidHeatedTubeSetting, heatedTubeSetting);
                        }

                        // A heated tube setting of 0 forces the humidity level to 0, whatever bits
                        // 6-4 hold.
                        if (heatedTubeSetting == 0)
                        {
                            humidityLevelSetting = 0;
                        }
                        else
                        {
                            humidityLevelSetting = (heatedTubeBitfield >> 4) & 7;
                        }

                        settings.Add("HumidityLevelSetting", humidityLevelSetting.ToString(CultureInfo.InvariantCulture));
                        if (humidityLevelSetting > AutoSVGlobals.MAX_HUMIDITY_LEVEL_SETTING)
                        {
                            throw new UdfException("Bad Humidity Level setting", UDFParserErrorType.InvalidHumidityLevelSetting, humidityLevelSetting);
                        }
                    }

                    // The humidifier setting is decoded and range-checked whether or not the
                    // heated tube is disabled.
                    humidifierSetting = heatedTubeBitfield & 7;
                    settings.Add("HumidifierSetting", humidifierSetting.ToString(CultureInfo.InvariantCulture));
                    if (humidifierSetting > AutoSVGlobals.MAX_HUMIDIFIER_SETTING)
                    {
                        throw new UdfException("Bad Humidifier setting",
                          UDFParserErrorType.InvalidHumidifierSetting, humidifierSetting);
                    }
                }
            }
        }

        /// <summary>
        /// Decodes one byte. Bit 7 is the modify or no-change flag for the mask setting, bit 6 the
        /// lock, bits 5-3 the mask resistance (0-5) and bit 2 the tubing flag. Bit 1 is a lock or
        /// default flag, and bit 0 the tubing type, 0 meaning 22 and 1 meaning 15. Rx reads always
        /// decode both parts.
        /// </summary>
        static void ParseResistanceSettings(DataEnumerator eventEnumerator,
          Dictionary<string, string> settings, bool readingRx, byte fcv)
        {
            // PL19
            byte resistance = eventEnumerator.TryGetNext();

            // In FCV0, starting resistance (readingRx = true), and 
            // the ensuing FlowGen (readingRx = false) must have the same structure
            //
            // In FCV1, starting resistance should function the same.
            // In FCV1, there is now a modification bit in the Resistance packet at Bit[7]...
            bool parseThisBit = true;
            if (!readingRx)
            {
                // For set-config data the sense of bit 7 depends on fcv: in fcv 0 a set bit means
                // no change, and in later versions a set bit means modify.
                if (fcv == 0)
                {
                    parseThisBit = ((resistance & 0x80) == 0);
                    settings.Add("No Change Mask Setting", (!parseThisBit).ToString(CultureInfo.InvariantCulture).ToLowerInvariant());
                }
                else
                {
                    parseThisBit = ((resistance & 0x80) != 0);
                    settings.Add("Modify Mask Setting", parseThisBit.ToString(CultureInfo.InvariantCulture).ToLowerInvariant());
                }
            }

            // Resistance setting is no longer 0, so parse it
            if (parseThisBit)
            {
                bool lockMask = ((resistance & 0x40) != 0);
                settings.Add("Lock Mask Resistance Setting",
                    lockMask.ToString(CultureInfo.InvariantCulture).ToLowerInvariant());

                uint resistSetting = (byte)((resistance >> 3) & 0x7);
                settings.Add("Mask Resistance Setting",
                    resistSetting.ToString(CultureInfo.InvariantCulture));
                // For example 0x5B in an Rx read gives lock true and setting 3; a setting of 6 or
                // 7 throws.
                if (resistSetting > 5)
                {
                    throw new UdfException("Bad Mask Resistance Setting in Rx",
                      UDFParserErrorType.InvalidResistSetting, resistSetting);
                }
            }

            // Now parse out the tubing type bits
            bool parseTubingType = true;
            if (!readingRx)
            {
                if (fcv == 0)
                {
                    // Bit 2 has the same fcv-dependent sense for the tubing part as bit 7 has for
                    // the mask part.
                    parseTubingType = ((resistance & 0x04) == 0);
                    settings.Add("No Change Tubing Type", (!parseTubingType).ToString(CultureInfo.InvariantCulture).ToLowerInvariant());
                }
                else
                {
                    parseTubingType = ((resistance & 0x04) != 0);
                    settings.Add("Modify Tubing Type", parseTubingType.ToString(CultureInfo.InvariantCulture).ToLowerInvariant());
                }
            }

            if (parseTubingType)
            {
                // In fcv 0, bit 1 decides whether bit 0 counts; when bit 1 is clear the tubing
                // type is forced to 22 regardless of bit 0.
                if (fcv == 0)
                {
                    // FCV0 
                    bool parseDefaultHumidBit = ((resistance & 0x02) != 0);
                    settings.Add("DontForceDefaultTubingType", parseDefaultHumidBit.ToString(CultureInfo.InvariantCulture).ToLowerInvariant());

                    if (parseDefaultHumidBit)
                    {
                        // Normal 15mm logic:
                        byte assumeTubingType = (byte)(resistance & 0x01);
                        settings.Add("Tubing Type",
                            assumeTubingType == 0 ? "22" : "15");
                    }
                    else
                    {
                        settings.Add("Tubing Type", "22"); // Force default
                    }
                }
                else
                {
                    // FCV1 shifts two places and the no-change bit is at Bit[2].
                    bool lockTubingType = ((resistance & 0x02) != 0);
                    // In later versions bit 1 is a lock flag and bit 0 always selects the tubing
                    // type; with 0x5B that means locked and 15.
                    settings.Add("Lock Tubing Type", lockTubingType.ToString(CultureInfo.InvariantCulture).ToLowerInvariant());

                    byte assumeTubingType = (byte)(resistance & 0x01);
                    settings.Add("Tubing Type", assumeTubingType == 0 ? "22" : "15");
                }
            }
        }

        /// <summary>
        /// Bits 7-6 give auto-on: 0 disable, 1 enable, 2 no change, and 3 throws. Bit 0 allows the
        /// optional screens, and bits 5-1 are not read. For example 0x81 gives No Change with
        /// screens allowed.
        /// </summary>
        static void ParseMiscEnableSettings(DataEnumerator eventEnumerator,
          Dictionary<string, string> settings)
        {
            // PL20
            byte misc = eventEnumerator.TryGetNext();
            byte autoOn = (byte)((misc >> 6) & 3);
            switch (autoOn)
            {
                case 0:
                    settings.Add("Auto On", "Disable");
                    break;

                case 1:
                    settings.Add("Auto On", "Enable");
                    break;

                case 2:
                    settings.Add("Auto On", "No Change");
                    break;

                default:
                    throw new UdfException("Bad Auto On Rx value",
                      UDFParserErrorType.InvalidMiscSetting, autoOn);
            }

            bool OptScreens = ((misc & 0x1) != 0);
            settings.Add("Allow User View Optional Screens",
                OptScreens.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Reads three bytes in order: the apnea alarm, the low minute ventilation alarm and the
        /// patient disconnect alarm, each with 0 meaning off. Both the SessionBegin parser and the
        /// PatientAlarmSettings set-config branch use this layout.
        /// </summary>
        static Dictionary<string, string> ParsePatientAlarmsBlock(DataEnumerator eventEnumerator)
        {
            var alarmSettings = new Dictionary<string, string>();

            // PL3
            byte apneaAlarm = eventEnumerator.TryGetNext();
            // The apnea byte counts tens of seconds and may be 0 to 4, so 3 is shown as '30 sec'
            // and 0 as 'OFF'.
            int apneaAlarmInSeconds = apneaAlarm * 10;
            if (apneaAlarm > 4)
            {
                throw new UdfException("Bad Apnea Alarm value",
                  UDFParserErrorType.InvalidApneaAlarmSetting, apneaAlarm);
            }
            alarmSettings.Add("ApneaAlarmSetting",
                (apneaAlarmInSeconds == 0 ? "OFF" :
                apneaAlarmInSeconds.ToString(CultureInfo.InvariantCulture) + " sec"));

            // PL4
            byte lowMinVent = eventEnumerator.TryGetNext();
            // Low minute ventilation accepts 0 to 99 and is shown as its raw number.
            if (lowMinVent > 99)
            {
                throw new UdfException("Bad Low Minute Ventilation Alarm value",
                  UDFParserErrorType.InvalidLowMinuteVentAlarmSetting, lowMinVent);
            }
            alarmSettings.Add("LowMinuteVentilationAlarmSetting",
                lowMinVent == 0 ? "OFF" :
                lowMinVent.ToString(CultureInfo.InvariantCulture));

            // PL5
            byte patDisconnect = eventEnumerator.TryGetNext();
            // Only three codes are defined: 0 is off, 1 is fifteen seconds and 2 is sixty seconds.
            if (patDisconnect > 2)
            {
                throw new UdfException("Bad Patient Disconnect Alarm value",
                  UDFParserErrorType.InvalidDisconnectAlarmSetting, patDisconnect);
            }

            if (patDisconnect == 0)
            {
                alarmSettings.Add("PatientDisconnectAlarmSetting", "OFF");
            }
            else if (patDisconnect == 1)
            {
                alarmSettings.Add("PatientDisconnectAlarmSetting", "15 sec");
            }
            else
            {
                alarmSettings.Add("PatientDisconnectAlarmSetting", "60 sec");
            }

            return alarmSettings;
        }

        /// <summary>
        /// This method parses SuperCompliance Detail packets that come in after
        /// a SuperCompliance packet.
        /// 
        /// SuperComplianceDetails packets have the prefix 0xAF and are BZ2 compressed.
        /// There is a high chance that a packet may have an incorrect length in it
        /// preventing us from properly parsing it. Be wary when testing this code.
        /// 
        /// The basic structure contains a 13 or 17 byte beginning segment. Because
        /// the structure is variable, the elements cannot be directly accessed via byte offsets
        /// to access the information required from RXData in the SessionBegin packet.
        /// 
        /// The second part of the packet is a 6 byte empty region which is the reserved region
        /// for FCV0 and can be elongated further for new settings.
        /// 
        /// In FCV1, we added the FlowGen setting. This resides as a 1 byte datum in front
        /// of the 6 byte empty region. The field interpretation is as follows:
        /// 
        /// Bit 7, FlowGenMode, 0 = 22mm, Fixed... 1 = 15mm, Auto
        /// </summary>
        /// <param name="packet"></param>
        /// <param name="session"></param>
        public static void ParseSuperComplianceDetailsEventPacket(UDFv2EventPacket packet, TherapySession session)
        {
            var timeAtExcessiveEPAP = TimeSpan.Zero;
            var timeAtExcessiveIPAP = TimeSpan.Zero;

            var fcv = packet.FamilyContentVersion;

            // Expects the session to carry AutoSV4TherapyData as set up by
            // ParseSuperComplianceEventPacket. The flag is set only at the very end, so a second
            // details packet for the same session is rejected, while one that threw partway leaves
            // the flag unset.
            var autoSV4TherapyData =
                session.DeviceSpecificTherapySessionData as AutoSV4TherapyData;
            if (autoSV4TherapyData.ContainsSuperComplianceDetailsContent)
            {   //Throw a parsing exception if multiple SCD packets have the same session ID.
                throw new UdfException("Multiple SCD packets with same session ID",
                    UDFParserErrorType.InvalidDetailsPacket, session.SessionID);
            }

            IList<DeviceEvent> eventLog = new List<DeviceEvent>();

            var eventEnumerator = new DataEnumerator(packet.RawUDFData,
                UDFv2EventPacket.PayloadStart, packet.PayloadLength);

            // CreateInstance picks a details parser for the packet's fcv; all byte decoding for
            // this packet happens inside Parse.
            var parser = AutoSVSuperComplianceDetailsParserBase.CreateInstance(fcv, eventEnumerator, session);
            var parserResult = parser.Parse();

            packet.RawEvents.AddRange(parserResult.RawEvents);
            timeAtExcessiveEPAP = parserResult.TimeAtExcessiveEPAP;
            timeAtExcessiveIPAP = parserResult.TimeAtExcessiveIPAP;
            eventLog = parserResult.EventLog;

            // Appending puts every detail event after the main-packet events; the sort that
            // follows puts the combined log back in order.
            session.EventLog.AddRange(eventLog);

            //Stable sort to order the overall event log 
            Utility.StableSort<DeviceEvent>(session.EventLog);

            // After everything is merged, we might have outlying pressure points, so we must delete connections.
            DeletePressurePointsOutsideConnections(session);

            // Skipped when the session has no device summary. Otherwise the larger of the two
            // excess times wins: 12 minutes of EPAP and 20 minutes of IPAP stores 20 minutes.
            TherapyDeviceSummary tdSummary = session.TherapyDeviceSummary;
            if (tdSummary != null)
            {
                tdSummary.SetStatistic(TimeAtTypes.ExcessivePressureTime, (timeAtExcessiveEPAP > timeAtExcessiveIPAP ? timeAtExcessiveEPAP : timeAtExcessiveIPAP));
            }

            autoSV4TherapyData.ContainsSuperComplianceDetailsContent = true;
        }


        /// <summary>
        /// Classifies one event time against the session's connections and returns the first match.
        /// Exactly at a start gives OpenConnectionLog, exactly at an end gives
        /// OpenConnectionStatistics, strictly between gives WithinConnectionDuration, and anything
        /// else NotWithinConnection. For a connection from 22:00 lasting one hour, 22:00, 23:00 and
        /// 22:30 map to those three, and 23:05 falls outside unless another connection covers it.
        /// </summary>
        static EventLocationWithinSession DetermineEventLocation(DeviceEvent evnt, TherapySession session)
        {
            EventLocationWithinSession location = EventLocationWithinSession.NotWithinConnection;

            if (session.PatientConnections != null)
            {
                // Convert the event time from relative to absolute
                DateTime eventTime = session.SessionStartTime + evnt.EventRelativeTime;

                foreach (PatientConnection connection in session.PatientConnections)
                {
                    // The start test comes first, so a zero-length connection classifies its
                    // single instant as OpenConnectionLog.
                    if (eventTime == connection.ConnectionStart)
                    {
                        location = EventLocationWithinSession.OpenConnectionLog;
                        break;
                    }
                    else if (eventTime == connection.ConnectionStart + connection.ConnectionDuration)
                    {
                        location = EventLocationWithinSession.OpenConnectionStatistics;
                        break;
                    }
                    else if (eventTime > connection.ConnectionStart && eventTime < connection.ConnectionStart + connection.ConnectionDuration)
                    {
                        location = EventLocationWithinSession.WithinConnectionDuration;
                        break;
                    }
                }
            }

            return location;
        }

        /// <summary>
        /// Only pressure points whose location is still NotSet are classified. Those created from
        /// the main packet already carry explicit locations and are kept, and points that fall
        /// outside every connection are removed.
        /// </summary>
        static void DeletePressurePointsOutsideConnections(TherapySession session)
        {
            var deleteEvents = new List<DeviceEvent>();

            // Iterate through only SessionEventLog events
            foreach (DeviceEvent evnt in session.EventLog)
            {
                // Iterate through only Pressure Point events that were not set
                if ((evnt is PressurePointEvent))
                {
                    if (evnt.LocationLogged == EventLocationWithinSession.NotSet)
                    {
                        evnt.LocationLogged = DetermineEventLocation(evnt, session);
                        if (evnt.LocationLogged == EventLocationWithinSession.NotWithinConnection)
                        {
                            deleteEvents.Add(evnt);
                        }
                    }
                }
            }

            // Removal happens in a second pass because changing a List while a foreach runs over
            // it throws InvalidOperationException.
            foreach (DeviceEvent evnt in deleteEvents)
            {
                session.EventLog.Remove(evnt);
            }
        }

        /// <summary>
        /// ParsePeriodicPacket
        /// </summary>
        /// <param name="packet"></param>
        /// <param name="session"></param>
        /// <param name="udfDownload"></param>
        public static void ParsePeriodicPacket(UDFv2PeriodicPacket packet, TherapySession session, UDFDownload udfDownload)
        {
            uint[] validSamplingRates = new uint[] { 1, 1 };
            UDFv2ParsingSupport.ValidatePeriodicPacket(packet, session, true, 2, 2, validSamplingRates);

            // Channels are looked up per session, so successive periodic packets of one session
            // add to the same flow and pressure channels instead of creating new ones.
            var flowRateChannel = udfDownload.FindPeriodicChannel(session.SessionID, PeriodicChannelTypes.FlowRate);
            var pressureChannel = udfDownload.FindPeriodicChannel(session.SessionID, PeriodicChannelTypes.SetPressure);

            List<Channel> channelList = null;
            // Makes sure the session has a channel list in the download before any new channel is
            // added to it.
            if (!udfDownload.ChannelSets.TryGetValue(session.SessionID, out channelList))
            {
                channelList = new List<Channel>();
                udfDownload.ChannelSets.Add(session.SessionID, channelList);
            }

            if (flowRateChannel == null)
            {
                // The sample period is the record length in milliseconds divided by the samples
                // per record; a one-second record with 25 flow samples gives 40 ms. Flow samples
                // span the signed byte range -128 to 127.
                var samplePeriodInMilliseconds = (((UDFvNPeriodicPacket)packet).SecondsPerDataRecord * 1000) / ((UDFvNPeriodicPacket)packet).ChannelDescriptors[0].SamplesPerDataRecord;
                var flowRatePeriodicChannelInfo = new PeriodicChannelInfo(samplePeriodInMilliseconds, PeriodicChannelTypes.FlowRate, sbyte.MinValue, sbyte.MaxValue);
                flowRateChannel = new PeriodicChannel(flowRatePeriodicChannelInfo);
                channelList.Add(flowRateChannel);
            }

            if (pressureChannel == null)
            {
                var samplePeriodInMilliseconds = (((UDFvNPeriodicPacket)packet).SecondsPerDataRecord * 1000) / ((UDFvNPeriodicPacket)packet).ChannelDescriptors[1].SamplesPerDataRecord;
                // Pressure samples span the unsigned byte range 0 to 255, and their period uses
                // channel 1's own samples per record.
                var pressurePeriodicChannelInfo = new PeriodicChannelInfo(samplePeriodInMilliseconds, PeriodicChannelTypes.SetPressure, byte.MinValue, byte.MaxValue);
                pressureChannel = new PeriodicChannel(pressurePeriodicChannelInfo);
                channelList.Add(pressureChannel);
            }

            var flowRateSamples = new List<byte>();
            var pressureSamples = new List<byte>();

            // Records follow one another, each holding all channel 0 (flow) samples and then all
            // channel 1 (pressure) samples; index walks the raw bytes through both. With 25 and 1
            // samples per record, two records consume 52 bytes.
            var index = ((UDFvNPeriodicPacket)packet).PayloadStart;

            for (var recordNumber = 0; recordNumber < ((UDFvNPeriodicPacket)packet).NumberOfDataRecords; recordNumber++)
            {
                for (var sampleCounter = 0; sampleCounter < ((UDFvNPeriodicPacket)packet).ChannelDescriptors[0].SamplesPerDataRecord; sampleCounter++)
                {
                    flowRateSamples.Add(packet.RawUDFData[index++]);
                }

                for (var sampleCounter = 0; sampleCounter < ((UDFvNPeriodicPacket)packet).ChannelDescriptors[1].SamplesPerDataRecord; sampleCounter++)
                {
                    pressureSamples.Add(packet.RawUDFData[index++]);
                }
            }

            // Add the samples to the channels, stamped with the packet time
            var packetTimeStamp = Encore.Utilities.Conversions.CtimeStructureToDateTime(packet.TimeStamp);

            // Every sample from this packet is anchored to the packet's own timestamp; the flow
            // list is passed with the helper's flag set to true and the pressure list with false.
            UDFv2ParsingSupport.AddDataToChannel(flowRateSamples, true, packetTimeStamp, flowRateChannel);
            UDFv2ParsingSupport.AddDataToChannel(pressureSamples, false, packetTimeStamp, pressureChannel);

            session.HasPeriodicData = true;
        }

        /// <summary>
        /// Each error log entry is nine bytes: a code, a four-byte timestamp and a four-byte
        /// address. Entries are read until the payload runs out, and each becomes a HardwareFault
        /// diagnostic plus a raw event named after its code in hex, such as 'Event 0x1F'.
        /// </summary>
        public static List<DeviceDiagnostic> ParseDeviceErrorLogPacket(UDFv2EventPacket eventPacket)
        {
            var diagnostics = new List<DeviceDiagnostic>();

            var eventEnumerator = new DataEnumerator(eventPacket.RawUDFData,
                UDFv2EventPacket.PayloadStart, eventPacket.PayloadLength);

            while (eventEnumerator.MoveNext())
            {
                byte eventCode = eventEnumerator.CurrentByte;

                var diagnosticEvent = new RawEvent("Event 0x" + eventCode.ToString("X2"));

                // TryMoveNext steps onto the first timestamp byte because TryFourByte reads from
                // the current position; the same step comes before the address.
                eventEnumerator.TryMoveNext();
                var eventTime = Encore.Utilities.Conversions.CtimeStructureToDateTime(byteManipulator.TryFourByte(eventEnumerator));
                diagnosticEvent.Data.Add("Time Stamp", eventTime.ToString());

                eventEnumerator.TryMoveNext();
                uint errorAddress = byteManipulator.TryFourByte(eventEnumerator);
                // 'X2' sets a minimum of two hex digits, so 0x5 shows as 0x05 while 0x1A2B3C4D
                // shows in full.
                diagnosticEvent.Data.Add("Address", "0x" + errorAddress.ToString("X2"));

                var diagnostic = new DeviceDiagnostic(
                    DeviceDiagnosticCategory.HardwareFault, eventCode,
                    eventTime,
                    byteManipulator.UintToFourByte(errorAddress));

                diagnostics.Add(diagnostic);

                eventPacket.RawEvents.Add(diagnosticEvent);
            }

            return diagnostics;
        }

        /// <summary>
        /// The first payload byte selects the configuration parameter, and the matching branch
        /// parses the rest into a raw event. Unknown parameters fall to default and add nothing.
        /// The packet is expected to be a UDFv2SetConfigRequestPacket.
        /// </summary>
        public static void ParseSetConfigRequestPacket(UDFPacket packet)
        {
            var setConfigPacket = packet as UDFv2SetConfigRequestPacket;
            var fcv = setConfigPacket.FamilyContentVersion;
            var eventEnumerator = new DataEnumerator(setConfigPacket.RawUDFData,
                UDFv2SetConfigRequestPacket.PayloadStart, setConfigPacket.PayloadLength);

            setConfigPacket.ConfigurationParameter = (int)eventEnumerator.TryGetNext();

            AutosvConfigurationParameters configParam = (AutosvConfigurationParameters)(-1);
            if (Enum.IsDefined(typeof(AutosvConfigurationParameters), setConfigPacket.ConfigurationParameter))
            {
                configParam = (AutosvConfigurationParameters)Enum.ToObject(typeof(AutosvConfigurationParameters), setConfigPacket.ConfigurationParameter);
            }

            switch (configParam)
            {
                case AutosvConfigurationParameters.PatientTherapySettings:
                    {
                        // Uses the same sub-parsers as the SessionBegin Rx block, with readingRx
                        // false and a null session and builder, so it only fills the settings
                        // dictionary. The mode is always reported as IntelligentVolAssured here
                        // because this path derives no mode from the comfort type. Alarm bytes are
                        // not part of this parameter.
                        var rawEvent = new RawEvent("PrescriptionSettings");
                        rawEvent.Data.Add("TherapyMode", TherapyModes.IntelligentVolAssured.ToString());
                        ParseAutoSVPrescriptionSettings(null, null, eventEnumerator,
                          rawEvent.Data, false, fcv);
                        ParseRampSettings(eventEnumerator, rawEvent.Data, false, fcv);
                        ParseComfortFeatureSettings(null, null, eventEnumerator,
                          rawEvent.Data, false, fcv);
                        ParseHumidifierSettings(null, null, eventEnumerator,
                          rawEvent.Data, false, fcv);

                        ParseResistanceSettings(eventEnumerator, rawEvent.Data, false, fcv);

                        ParseMiscEnableSettings(eventEnumerator, rawEvent.Data);
                        setConfigPacket.RawEvents.Add(rawEvent);

                        break;
                    }

                case AutosvConfigurationParameters.PatientAlarmSettings:
                    {
                        var rawEvent = new RawEvent("AlarmSettings");

                        AutoSVHelpers.Merge(ParsePatientAlarmsBlock(eventEnumerator), rawEvent.Data);
                        setConfigPacket.RawEvents.Add(rawEvent);

                        break;
                    }

                case AutosvConfigurationParameters.InstantMessage: // INSTANT_MESSAGE
                    {
                        var rawEvent = new RawEvent("InstantMessage");

                        // Handle EnableState and ChangeTextOnly field
                        byte enableState = eventEnumerator.TryGetNext();

                        // Bit 7 enables the message and bit 6 marks a text-only change; the other
                        // bits are ignored.
                        bool enabled = ((enableState & 0x80) != 0);
                        rawEvent.Data.Add("Enabled", enabled.ToString().ToLower());

                        bool changeTextOnly = ((enableState & 0x40) != 0);
                        rawEvent.Data.Add("ChangeTextOnly", changeTextOnly.ToString().ToLower());

                        // Handle Period (if applicable)
                        eventEnumerator.TryMoveNext();
                        // The two period bytes are always consumed so the message length that
                        // follows stays aligned. They are only reported, and checked for 1 to 365,
                        // when the message is enabled and not text-only.
                        uint period = byteManipulator.TryTwoByte(eventEnumerator);
                        if (enabled && !changeTextOnly)
                        {
                            rawEvent.Data.Add("Period", period.ToString());

                            if ((period < 1) || (period > 365))
                            {
                                throw new UdfException("Bad Period field",
                                  UDFParserErrorType.InvalidEventCode, period);
                            }
                        }

                        // Handle Message field
                        AddRawEvent(setConfigPacket, eventEnumerator, rawEvent);
                        break;
                    }

                case AutosvConfigurationParameters.InstantMessageText: // INSTANT_MESSAGE_TEXT
                    {
                        // Text-only updates carry just the message and are reported under the same
                        // InstantMessage name.
                        var rawEvent = new RawEvent("InstantMessage");

                        // Handle Message field
                        AddRawEvent(setConfigPacket, eventEnumerator, rawEvent);
                        break;
                    }

                default:
                    break;
            }
        }

        /// <summary>
        /// Reads a one-byte length and then that many message bytes, decodes them as ASCII and adds
        /// the event to the packet. A length of 0 gives an empty message, and bytes above 0x7F
        /// decode as '?'.
        /// </summary>
        static void AddRawEvent(UDFv2SetConfigRequestPacket scrPacket, DataEnumerator eventEnumerator, RawEvent ev)
        {
            byte messageLength = eventEnumerator.TryGetNext();
            ev.Data.Add("Length", messageLength.ToString());

            // Grab msg[] buffer
            byte[] messageBuf = new byte[messageLength];
            for (int ii = 0; ii < messageLength; ii++)
            {
                messageBuf[ii] = eventEnumerator.TryGetNext();
            }

            ev.Data.Add("Message", Encoding.ASCII.GetString(messageBuf));

            scrPacket.RawEvents.Add(ev);
        }
    }
}
