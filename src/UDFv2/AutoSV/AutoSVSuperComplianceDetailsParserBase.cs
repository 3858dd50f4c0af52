/*
 * Decodes the AutoSV super-compliance detail event stream into raw events, a typed event log and
 * running time totals. Parse loops over one shared enumerator: each event code becomes a RawEvent
 * named from the FCV-specific code enum, and a common header advances the cumulative event time.
 * The subclass's ParseEvent then dispatches to the protected helpers here, which read that event's
 * payload bytes, add labelled strings to EventData and append typed events to EventLog. EventData
 * is emptied after each event, while EventLog, the excessive-pressure totals and the last snapshot
 * time carry across events. CreateInstance picks the subclass from the FCV.
 */
using System;
using System.Collections.Generic;
using CalveLin.TherapyDataContainers.DataParsing.Common;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyDataContainers.PTD.Events;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv2.AutoSV
{
    internal abstract class AutoSVSuperComplianceDetailsParserBase
    {
        /// <summary>
        /// Format version byte; 0 and 1 share one subclass and 2 has its own, and it also selects
        /// the event code enum and the snapshot payload length.
        /// </summary>
        protected byte _fcv;
        /// <summary>
        /// Shared reader for the two-byte fields in the event header and in the periodic breathing
        /// and large leak payloads.
        /// </summary>
        private readonly ByteManipulator _byteManipulator = new ByteManipulator(true);
        /// <summary>
        /// Single cursor over the event bytes; every helper advances it, so each must consume
        /// exactly its event's payload or all later events are read from the wrong offset.
        /// </summary>
        private DataEnumerator _eventEnumerator;
        protected TherapySession _session;

        /// <summary>
        /// Implemented per FCV to read the payload of one event code; the time values are passed by
        /// reference so snapshot handling can update the running totals that Parse returns.
        /// </summary>
        internal abstract void ParseEvent(AutoSV4TherapyData asv4TherapySession, byte eventCode, ref TimeSpan lastSnapshotTime, ref TimeSpan eventLoggingTimeRelativeToSessionStart, ref TimeSpan timeAtExcessiveEPAP, ref TimeSpan timeAtExcessiveIPAP);

        /// <summary>
        /// Returns the FCV0/FCV1 parser for 0 or 1, the FCV2 parser for 2 and null for any other
        /// value.
        /// </summary>
        public static AutoSVSuperComplianceDetailsParserBase CreateInstance(byte fcv,
            DataEnumerator eventenumerator, TherapySession session)
        {
            AutoSVSuperComplianceDetailsParserBase returnValue = null;
            if (fcv == 0 || fcv == 1)
            {
                returnValue = new AutoSVSuperComplianceDetailsParserFCV0andFCV1(fcv, eventenumerator, session);
            }
            else if (fcv == 2)
            {
                returnValue = new AutoSVSuperComplianceDetailsParserFCV2(fcv, eventenumerator, session);
            }
            return returnValue;
        }

        /// <summary>
        /// Accumulates typed events across the whole stream and is handed to the result as is.
        /// </summary>
        protected IList<DeviceEvent> EventLog { get; private set; }

        /// <summary>
        /// Labelled values for the current event only; Parse moves them into that event's raw
        /// record and then clears them.
        /// </summary>
        protected Dictionary<string, string> EventData { get; private set; }

        public AutoSVSuperComplianceDetailsParserBase(byte fcv, DataEnumerator eventenumerator, TherapySession session)
        {
            _eventEnumerator = eventenumerator;
            _session = session;
            _fcv = fcv;
            EventLog = new List<DeviceEvent>();
            EventData = new Dictionary<string, string>();
        }

        /// <summary>
        /// Reads events until the enumerator is exhausted. The cumulative event time starts at zero
        /// and grows by each header offset, so helpers stamp events relative to session start;
        /// offsets of 120 and 30 put the second event at 150 seconds.
        /// </summary>
        public AutoSVSuperComplianceDetailsParserResult Parse()
        {
            var result = new AutoSVSuperComplianceDetailsParserResult();
            var timeAtExcessiveEPAP = TimeSpan.Zero;
            var timeAtExcessiveIPAP = TimeSpan.Zero;
            var eventLoggingTimeRelativeToSessionStart = TimeSpan.Zero;
            var lastSnapshotTime = TimeSpan.Zero;
            while (_eventEnumerator.MoveNext())
            {
                // The byte just moved onto is the event code; the header and payload follow it.
                var eventCode = _eventEnumerator.CurrentByte;

                // Create the raw event
                var rawEvent = CreateRawEvent(_fcv, eventCode);

                // Parse events
                ParseEventInfo(ref eventLoggingTimeRelativeToSessionStart);

                // Session-level data holding the pressure point sequence counter that the pressure
                // helpers increment.
                var asv4TherapySession = _session.DeviceSpecificTherapySessionData as AutoSV4TherapyData;
                    
                // The header has already advanced the event time, so the payload parser receives
                // this event's own cumulative timestamp.
                ParseEvent(asv4TherapySession, eventCode, ref lastSnapshotTime,
                    ref eventLoggingTimeRelativeToSessionStart, ref timeAtExcessiveEPAP, ref timeAtExcessiveIPAP);

                // Copying then clearing keeps keys unique per event, since Dictionary.Add throws
                // on a repeated key and every event adds the same header keys.
                rawEvent.Data.AddRange(EventData);
                EventData.Clear();
                
                // Add results to collection
                if (rawEvent != null)
                {
                    result.RawEvents.Add(rawEvent);
                }
            }


            result.TimeAtExcessiveEPAP = timeAtExcessiveEPAP;
            result.TimeAtExcessiveIPAP = timeAtExcessiveIPAP;
            result.EventLoggingTimeRelativeToSessionStart = eventLoggingTimeRelativeToSessionStart;
            result.EventLog = EventLog;
            return result;
        }

        /// <summary>
        /// The raw event name is the enum member name of the code for this FCV; a code with no
        /// matching member is named by its number, as Enum.ToString does.
        /// </summary>
        private static RawEvent CreateRawEvent(byte fcv, byte eventcodebyte)
        {
            RawEvent rawEvent = null;

            if (fcv == 0 || fcv == 1)
            {
                var eventCode = (AutosvFC0andFC1SuperComplianceDetailsEventCodes)eventcodebyte;
                rawEvent = new RawEvent(eventCode.ToString());
            }
            else if (fcv == 2)
            {
                var eventCode = (AutosvFC2SuperComplianceDetailsEventCodes)eventcodebyte;
                rawEvent = new RawEvent(eventCode.ToString());
            }
            return rawEvent;
        }

        /// <summary>
        /// Reads the header common to every event: an event number byte, which is skipped, and a
        /// two-byte offset in seconds that is added to the running event time and recorded both as
        /// given and as the new cumulative value.
        /// </summary>
        private void ParseEventInfo(ref TimeSpan eventLoggingTimeRelativeToSessionStart)
        {
            _eventEnumerator.TryMoveNext();  // event number
            var timeOffsetFromLastSnapshot = TimeSpan.FromSeconds(_byteManipulator.TryTwoByte(_eventEnumerator));
            EventData.Add("Relative Timestamp", timeOffsetFromLastSnapshot.ToString());
            eventLoggingTimeRelativeToSessionStart += timeOffsetFromLastSnapshot;
            EventData.Add("Cumulative Relative Timestamp",eventLoggingTimeRelativeToSessionStart.ToString());
        }

        /// <summary>
        /// Reads one packed byte, unpacks it with the FCV0 rules and logs a humidification
        /// intensity change at the event time. The labelled values are added before the range
        /// check, and a present humidifier with a setting above the maximum throws, so a raw
        /// setting of 6 stops parsing. An absent humidifier is logged with intensity 0 rather than
        /// the unpacked value.
        /// </summary>
        protected void SCParseHumidifierChangeFCV0(TimeSpan eventLoggingTimeRelativeToSessionStart)
        {
            var key = _eventEnumerator.TryGetNext();
            var isHumidifierPresent = false;
            var humidifierNoChange = false;
            var bypassSystemOneHumidification = false;
            var humidifierSetting = (byte)0;
            var trueHumidifierSetting = (byte)0;
            AutoSVHelpers.UnpackHumidifierSettingFCV0(key, out isHumidifierPresent, out humidifierNoChange, out bypassSystemOneHumidification, out humidifierSetting, out trueHumidifierSetting);

            EventData.Add("Humidifier Present", isHumidifierPresent.ToString());
            if (isHumidifierPresent)
            {
                EventData.Add("Bypass System One Humidification", bypassSystemOneHumidification.ToString());
                EventData.Add("Humidifier Setting", humidifierSetting.ToString());
            }

            if (isHumidifierPresent && humidifierSetting > AutoSVGlobals.MAX_HUMIDIFIER_SETTING)
            {
                throw new UdfException("Bad Humidifier Setting",
                                                 UDFParserErrorType.BadSettingInterLayerRangeCheck, humidifierSetting);
            }
            
            EventLog.Add(new SettingsChangeEvent(SettingsChangeEventType.HumidificationIntensity, eventLoggingTimeRelativeToSessionStart, (isHumidifierPresent) ? trueHumidifierSetting : 0));
        }

        /// <summary>
        /// Reads one duration byte in tenths of a second, rounded to whole seconds; a raw 37 gives
        /// 4 seconds. The event time marks the end, so the pulse is logged as starting that
        /// duration earlier.
        /// </summary>
        protected void SCParsePressurePulse(TimeSpan eventLoggingTimeRelativeToSessionStart)
        {
            var duration = _eventEnumerator.TryGetNext();
            var pressurePulseDuration = TimeSpan.FromSeconds((byte)Math.Round(duration * AutoSVGlobals.PRESSURE_PULSE_SCALE));
            EventData.Add("Duration", pressurePulseDuration.ToString());
            EventLog.Add(new DurationBasedTherapyEvent(DurationBasedTherapyEventType.PressurePulse, eventLoggingTimeRelativeToSessionStart - pressurePulseDuration, pressurePulseDuration));
        }

        /// <summary>
        /// Reads a single EPAP byte, scales it with the FCV's pressure scale and validates it
        /// against the minimum and the given maximum before recording it. The session counter is
        /// post-incremented so this point keeps its order among all pressure points of the session.
        /// </summary>
        protected void SCParseEpapPressurePoint(AutoSV4TherapyData asv4TherapySession, TimeSpan eventLoggingTimeRelativeToSessionStart, float maxpressure, float pressurescale)
        {
            var ePapValueByte = _eventEnumerator.TryGetNext();
            var ePapValue = AutoSVHelpers.ParseSinglePressureValue(ePapValueByte, pressurescale);
            AutoSVHelpers.ValidatePressureValue(ePapValue, AutoSVGlobals.MIN_PRESSURE, maxpressure);
            EventData.Add(SettingsChangeEventType.EPAPPressure.ToString(), ePapValue.ToString());
            EventLog.Add(new PressurePointEvent(PressurePointEventType.CurrentEPAP, eventLoggingTimeRelativeToSessionStart, ePapValue, EventLocationWithinSession.None, asv4TherapySession.PressurePointSequenceCounter++));
        }

        /// <summary>
        /// Decoded like the pressure pulse: tenths of a second rounded to whole seconds, with the
        /// start placed that long before the event time.
        /// </summary>
        protected void ParseTimedBreath(TimeSpan eventLoggingTimeRelativeToSessionStart)
        {
            var duration = _eventEnumerator.TryGetNext();
            var timedBreathDuration = TimeSpan.FromSeconds((byte)Math.Round(duration * AutoSVGlobals.TIMED_BREATH_SCALE));
            EventData.Add("Duration", timedBreathDuration.ToString());
            EventLog.Add(new DurationBasedTherapyEvent(DurationBasedTherapyEventType.TimedBreath, eventLoggingTimeRelativeToSessionStart - timedBreathDuration, timedBreathDuration));
        }

        /// <summary>
        /// Reads one byte of seconds since the apnea began and stamps the event at its start; an
        /// event logged 300 seconds into the session with a byte of 12 is placed at 288 seconds.
        /// The four methods below follow the same layout for other event types.
        /// </summary>
        protected void ParseOAApnea(TimeSpan eventLoggingTimeRelativeToSessionStart)
        {
            var secondsSinceEventBegan = TimeSpan.FromSeconds(_eventEnumerator.TryGetNext());
            EventData.Add("Seconds Since Event Began", secondsSinceEventBegan.ToString());
            EventLog.Add(new TherapyEvent(TherapyEventType.OAApnea, eventLoggingTimeRelativeToSessionStart - secondsSinceEventBegan));
        }

        protected void ParseCAApnea(TimeSpan eventLoggingTimeRelativeToSessionStart)
        {
            var secondsSinceEventBegan = TimeSpan.FromSeconds(_eventEnumerator.TryGetNext());
            EventData.Add("Seconds Since Event Began", secondsSinceEventBegan.ToString());
            EventLog.Add(new TherapyEvent(TherapyEventType.CAApnea, eventLoggingTimeRelativeToSessionStart - secondsSinceEventBegan));
        }

        protected void ParseHypopnea(TimeSpan eventLoggingTimeRelativeToSessionStart)
        {
            var secondsSinceEventBegan = TimeSpan.FromSeconds(_eventEnumerator.TryGetNext());
            EventData.Add("Seconds Since Event Began", secondsSinceEventBegan.ToString());
            EventLog.Add(new TherapyEvent(TherapyEventType.Hypopnea, eventLoggingTimeRelativeToSessionStart - secondsSinceEventBegan));
        }

        protected void ParseCAHypopnea(TimeSpan eventLoggingTimeRelativeToSessionStart)
        {
            var secondsSinceEventBegan = TimeSpan.FromSeconds(_eventEnumerator.TryGetNext());
            EventData.Add("Seconds Since Event Began", secondsSinceEventBegan.ToString());
            EventLog.Add(new TherapyEvent(TherapyEventType.CAHypopnea, eventLoggingTimeRelativeToSessionStart - secondsSinceEventBegan));
        }

        protected void ParseOAHypopnea(TimeSpan eventLoggingTimeRelativeToSessionStart)
        {
            var secondsSinceEventBegan = TimeSpan.FromSeconds(_eventEnumerator.TryGetNext());
            EventData.Add("Seconds Since Event Began", secondsSinceEventBegan.ToString());
            EventLog.Add(new TherapyEvent(TherapyEventType.OAHypopnea, eventLoggingTimeRelativeToSessionStart -  secondsSinceEventBegan));
        }

        /// <summary>
        /// Reads duration first and then seconds since onset; this byte order must match the
        /// stream. The logged start is the event time minus the onset offset, not minus the
        /// duration.
        /// </summary>
        protected void ParseLLAH(TimeSpan eventLoggingTimeRelativeToSessionStart)
        {
            var eventDuration = TimeSpan.FromSeconds(_eventEnumerator.TryGetNext());
            EventData.Add("Duration", eventDuration.ToString());
            var secondsSinceEventBegan = TimeSpan.FromSeconds(_eventEnumerator.TryGetNext());
            EventData.Add("Seconds Since Event Began", secondsSinceEventBegan.ToString());
            EventLog.Add(new DurationBasedTherapyEvent(DurationBasedTherapyEventType.LongFlowLimitation, eventLoggingTimeRelativeToSessionStart - secondsSinceEventBegan, eventDuration));
        }

        // Used in the case of versions of UDF that archived this event but did not define the corresponding XML sectioin
        protected void ParseLLAHButSkipEvent()
        {
            // Reads the same two bytes as ParseLLAH so the cursor stays aligned, but adds nothing
            // to the event log.
            var eventDuration = TimeSpan.FromSeconds(_eventEnumerator.TryGetNext());
            EventData.Add("Duration", eventDuration.ToString());
            var secondsSinceEventBegan = TimeSpan.FromSeconds(_eventEnumerator.TryGetNext());
            EventData.Add("Seconds Since Event Began", secondsSinceEventBegan.ToString());
        }

        /// <summary>
        /// The single byte counts seconds since the event ended, so the event is stamped at its
        /// end, with no duration.
        /// </summary>
        protected void ParseFlowLimitation(TimeSpan eventLoggingTimeRelativeToSessionStart)
        {
            var secondsSinceEventEnded = TimeSpan.FromSeconds(_eventEnumerator.TryGetNext());
            EventData.Add("Seconds Since Event Ended", secondsSinceEventEnded.ToString());
            EventLog.Add(new TherapyEvent(TherapyEventType.FlowLimitation, eventLoggingTimeRelativeToSessionStart - secondsSinceEventEnded));
        }

        /// <summary>
        /// Payload is an event number byte, a two-byte duration scaled by two and a byte of seconds
        /// since the end. The start is the event time minus both: at 3600 seconds, a raw duration
        /// of 90 (180 seconds) and 20 seconds since the end give a start at 3400 seconds.
        /// ParseLargeLeak below uses the same layout and arithmetic.
        /// </summary>
        protected void ParsePeriodicBreathing(TimeSpan eventLoggingTimeRelativeToSessionStart)
        {
            _eventEnumerator.TryMoveNext(); // event number
            var scaledDurationInSeconds = _byteManipulator.TryTwoByte(_eventEnumerator) * (float)AutoSVGlobals.PERIODIC_BREATHING_SCALE;
            var periodicBreathing = TimeSpan.FromSeconds(scaledDurationInSeconds);
            EventData.Add("Duration", periodicBreathing .ToString());
            var secondsSinceEventEnded = TimeSpan.FromSeconds(_eventEnumerator.TryGetNext());
            EventData.Add("Seconds Since Event Ended", secondsSinceEventEnded.ToString());
            EventLog.Add(new DurationBasedTherapyEvent(DurationBasedTherapyEventType.PeriodicBreathing, eventLoggingTimeRelativeToSessionStart - periodicBreathing - secondsSinceEventEnded, periodicBreathing));
        }

        protected void ParseLargeLeak(TimeSpan eventLoggingTimeRelativeToSessionStart)
        {
            _eventEnumerator.TryMoveNext(); // event number
            var scaledDurationInSeconds = _byteManipulator.TryTwoByte(_eventEnumerator) * (float)AutoSVGlobals.LARGE_LEAK_SCALE;
            var largeLeakDuration = TimeSpan.FromSeconds(scaledDurationInSeconds);
            EventData.Add("Duration", largeLeakDuration.ToString());
            var secondsSinceEventEnded = TimeSpan.FromSeconds(_eventEnumerator.TryGetNext());
            EventData.Add("Seconds Since Event Ended", secondsSinceEventEnded.ToString());
            EventLog.Add(new DurationBasedTherapyEvent(DurationBasedTherapyEventType.LargeLeak, eventLoggingTimeRelativeToSessionStart - largeLeakDuration - secondsSinceEventEnded, largeLeakDuration));
        }

        /// <summary>
        /// Carries no payload bytes, so nothing is read and the event is stamped at the event time
        /// itself.
        /// </summary>
        protected void ParseExcessiveSnore(TimeSpan eventLoggingTimeRelativeToSessionStart)
        {
            EventLog.Add(new TherapyEvent(TherapyEventType.ExcessiveSnore, eventLoggingTimeRelativeToSessionStart));
        }

        /// <summary>
        /// Reads one snapshot of averaged therapy values and logs them against the connection
        /// interval they cover. Pressure limits and scale come from the FCV, and the interval since
        /// the previous snapshot, clipped to the connection start, feeds the excessive-pressure
        /// totals by reference before the snapshot time is advanced.
        /// </summary>
        protected void Parse2MinSnapshot(TherapySession session, ref TimeSpan timeAtExcessiveEPAP, ref TimeSpan timeAtExcessiveIPAP, int fcv, AutoSV4TherapyData asv4TherapySession, TimeSpan eventLoggingTimeRelativeToSessionStart, ref TimeSpan lastSnapshotTime)
        {
            float maxpressure = AutoSVHelpers.MaxPressure(fcv);
            float pressurescale = AutoSVHelpers.PressureScale(fcv);
            var connectionForSnapshot = session.FindConnection(session.SessionStartTime + eventLoggingTimeRelativeToSessionStart - TimeSpan.FromSeconds(1));
            if (connectionForSnapshot == null)
            {
                // With no connection the payload is skipped whole: ten bytes for FCV0 and eleven
                // for later versions, which add the unintended leak byte. The last snapshot time
                // is left unchanged, so the next snapshot's interval reaches back to the earlier
                // one.
                _eventEnumerator.TryMove((fcv == 0) ? 10 : 11);
                return;
            }
            var patientConnectionStart = connectionForSnapshot.ConnectionStart;
            var sessionStartTime = session.SessionStartTime;
            var eventTimeOffset = lastSnapshotTime;
            var eventLocationWithinSession = EventLocationWithinSession.Stop;
            // Values are stamped at the connection start, marked Start, when the connection began
            // at or after the previous snapshot, and otherwise at the previous snapshot time,
            // marked Stop. With the last snapshot at 600 seconds, a connection beginning at 660
            // gives offset 660 and Start; one beginning at 100 gives 600 and Stop.
            if ((patientConnectionStart - sessionStartTime) >= lastSnapshotTime)
            {
                eventTimeOffset = patientConnectionStart - sessionStartTime;
                eventLocationWithinSession = EventLocationWithinSession.Start;
            }

            // IPAP
            var iPAPValueByte = _eventEnumerator.TryGetNext();
            var iPAPValue = AutoSVHelpers.ParseSinglePressureValue(iPAPValueByte, pressurescale);
            EventData.Add("Average IPAP", iPAPValue.ToString());
            AutoSVHelpers.ValidatePressureValue(iPAPValue, AutoSVGlobals.MIN_PRESSURE, maxpressure);
            EventLog.Add(new PressurePointEvent(PressurePointEventType.AverageIPAP, eventTimeOffset, iPAPValue, eventLocationWithinSession, asv4TherapySession.PressurePointSequenceCounter++));

            // Min IPAP
            var minIPAPValueByte = _eventEnumerator.TryGetNext();
            var minIPAPValue = AutoSVHelpers.ParseSinglePressureValue(minIPAPValueByte, pressurescale);
            EventData.Add("Minimum IPAP", minIPAPValue.ToString());
            AutoSVHelpers.ValidatePressureValue(minIPAPValue, AutoSVGlobals.MIN_PRESSURE, maxpressure);
            EventLog.Add(new PressurePointEvent(PressurePointEventType.MinimumIPAP, eventTimeOffset, minIPAPValue, eventLocationWithinSession, asv4TherapySession.PressurePointSequenceCounter++));

            // Max IPAP
            var maxIPAPValueByte = _eventEnumerator.TryGetNext();
            var maxIPAPValue = AutoSVHelpers.ParseSinglePressureValue(maxIPAPValueByte, pressurescale);
            EventData.Add("Maximum IPAP", maxIPAPValue.ToString());
            AutoSVHelpers.ValidatePressureValue(maxIPAPValue, AutoSVGlobals.MIN_PRESSURE, maxpressure);
            EventLog.Add(new PressurePointEvent(PressurePointEventType.MaximumIPAP, eventTimeOffset, maxIPAPValue, eventLocationWithinSession, asv4TherapySession.PressurePointSequenceCounter++));
            
            // Leak
            var aveLeakValue = _eventEnumerator.TryGetNext();
            EventData.Add("Average Total Leak",aveLeakValue.ToString());
            EventLog.Add(new FlowEvent(FlowEventType.TotalLeak, eventTimeOffset, aveLeakValue));

            // Breath Rate
            var breathRateValue = _eventEnumerator.TryGetNext();
            EventData.Add("Average Breath Rate",breathRateValue.ToString());
            EventLog.Add(new FlowEvent(FlowEventType.MeanBreathRate, eventTimeOffset, breathRateValue));
            
            // Patient triggered Breaths 
            var percentPatientTriggeredBreathsValue = _eventEnumerator.TryGetNext();
            EventData.Add("Percent Patient Triggered Breaths", percentPatientTriggeredBreathsValue.ToString());
            EventLog.Add(new FlowEvent(FlowEventType.PatientTriggeredBreaths, eventTimeOffset, percentPatientTriggeredBreathsValue));
            
            // Minute Ventilation
            var aveVentilationValue = _eventEnumerator.TryGetNext();
            EventData.Add("Average Minute Ventilation",aveVentilationValue.ToString());
            EventLog.Add(new FlowEvent(FlowEventType.MinuteVentilation, eventTimeOffset, aveVentilationValue));

            // Tidal Volume
            var avgTidalVolume = _eventEnumerator.TryGetNext() * AutoSVGlobals.TIDAL_VOLUME_SCALE;
            EventData.Add("Average Tidal Volume", avgTidalVolume.ToString());
            EventLog.Add(new FlowEvent(FlowEventType.TidalVolume, eventTimeOffset, avgTidalVolume));

            // Snore Count
            var snorecount = _eventEnumerator.TryGetNext();
            EventData.Add("Snore Count",snorecount.ToString());
            EventLog.Add(new TherapyEvent(TherapyEventType.Snore, eventTimeOffset, snorecount));
            
            // EPAP
            var ePapValueByte = _eventEnumerator.TryGetNext();
            // Average EPAP is validated and used for the excessive-pressure totals but, unlike
            // IPAP, is not added to the event log.
            var ePapValue = AutoSVHelpers.ParseSinglePressureValue(ePapValueByte, pressurescale);
            EventData.Add("Average EPAP", ePapValue.ToString());
            AutoSVHelpers.ValidatePressureValue(ePapValue, AutoSVGlobals.MIN_PRESSURE, maxpressure);

            // Average Unintended Leak (only in FCV1 and FCV2)
            if (fcv > 0)
            {
                // Only FCV1 and FCV2 carry this byte; reading it for FCV0 would shift every later
                // event.
                var aveUnintendedLeakValue = _eventEnumerator.TryGetNext();
                EventData.Add("Average Unintended Leak", aveUnintendedLeakValue.ToString());
                EventLog.Add(new FlowEvent(FlowEventType.UnintendedLeak, eventTimeOffset, aveUnintendedLeakValue));
            }

            var timeSpentAtExcessivePressure = TimeSpan.Zero;
            // The interval follows the same choice as the timestamp: with the previous snapshot at
            // 600 seconds and this one at 720, a connection starting at 660 counts 60 seconds, and
            // one starting at 100 counts the full 120.
            if ((patientConnectionStart - sessionStartTime) >= lastSnapshotTime)
            {
                timeSpentAtExcessivePressure = (eventLoggingTimeRelativeToSessionStart - (patientConnectionStart - sessionStartTime));
            }
            else
            {
                timeSpentAtExcessivePressure = (eventLoggingTimeRelativeToSessionStart - lastSnapshotTime);
            }

            AutoSVHelpers.UpdateExcessivePressureTotals(ePapValue, iPAPValue, timeSpentAtExcessivePressure, asv4TherapySession, ref timeAtExcessiveEPAP, ref timeAtExcessiveIPAP);

            // Advanced only when a connection was found, since the skip path returns earlier.
            lastSnapshotTime = eventLoggingTimeRelativeToSessionStart;
        }
    }
}
