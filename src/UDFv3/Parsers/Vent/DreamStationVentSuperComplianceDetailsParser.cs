/*
 * Decodes the Super Compliance Details event packet of a DreamStation Vent therapy session into
 * RawEvent records and timestamped device events. ParseSuperComplianceDetailsEventPacket walks the
 * payload one event at a time. It takes each event's declared size from the packet's event
 * dictionary and dispatches on the event code to a per-event parser. These parsers share a running
 * offset from session start and append to a local event log. ParseTwoMinuteSnapshot decodes the
 * fixed snapshot layout into pressure, flow and count events and also feeds a Ti/Tot accumulator.
 * After the loop the log is merged into the session, the average Ti/Tot statistic is set, and the
 * session is flagged so a second packet for it is rejected.
 */
using System;
using System.Collections.Generic;

using Encore.Logger;
using Encore.Utilities;

using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyDataContainers.PTD.Events;
using CalveLin.TherapyDataContainers.PTD.Statistics.SessionSummary;
using CalveLin.TherapyDataContainers.PTD.DeviseSpecificTherapySession;
using CalveLin.TherapyDataContainers.DataParsing.Common;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;


namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv3.Parsers.Vent
{
    /// <summary>
    /// Parses the 'Super Compliance Details' packet for the DreamStation Vent platform
    /// </summary>
    internal class DreamStationVentSuperComplianceDetailsParser : BaseUDFV3SuperComplianceDetailsParser
    {
        /// <summary>
        /// Shared reader used by ParseTwoMinuteSnapshot to decode the two-byte relative timestamp
        /// at the start of each snapshot.
        /// </summary>
        private ByteManipulator byteManipulator = new ByteManipulator(true);

        /// <summary>
        /// Requires the session's device-specific data to be DreamstationVentTherapyData that has
        /// not already received this packet; otherwise it throws before reading any event. Any
        /// event whose code is missing from the packet's dictionary, or whose cumulative time runs
        /// past the session duration, also throws and stops the parse.
        /// </summary>
        internal override void ParseSuperComplianceDetailsEventPacket(UDFv3EventPacket eventPacket, TherapySession session)
        {
            // Set once any event in the payload has leftover or unknown bytes, so one
            // informational log line is written after the loop instead of one per event.
            bool unparsedDataExists = false;
            // Events are collected here first and only reach the session's log after the whole
            // payload is walked, so each parser appends to this list rather than to the session.
            IList<DeviceEvent> eventLog = new List<DeviceEvent>();
            TimeSpan timeAtExcessiveEPAP = default(TimeSpan);
            DataEnumerator eventEnumerator = new DataEnumerator(eventPacket.RawUDFData, eventPacket.PayloadStart, eventPacket.PayloadLength);
            // Timestamps are delta-encoded: each timed event adds its relative timestamp to this
            // running offset, as ParseTwoMinuteSnapshot does, so later events depend on every
            // earlier one being decoded.
            TimeSpan eventTimeRelativeToSessionStart = default(TimeSpan);    // Starting a new session
            TimeSpan timeAtExcessiveIPAP = default(TimeSpan);
            // Start of the interval the next snapshot covers; zero at first, so the first snapshot
            // is stamped at session start or at the connection start.
            TimeSpan lastSnapshotTime = default(TimeSpan);
            // Counts every TwoMinuteSnapshot event dispatched, including ones that returned early
            // because no patient connection was found.
            int twoMinuteSnapshotCount = 0;
            // Stays null until a snapshot reaches its Ti/Tot byte, so the final statistic is only
            // written when at least one snapshot carried data; the result is the sum divided by
            // the snapshot count, e.g. 30+35+40 over 3 snapshots gives 35.
            float? avgPercentTiTotAccumulator = null;

            DreamstationVentTherapyData deviceSpecificData = session.DeviceSpecificTherapySessionData as DreamstationVentTherapyData;
            if (deviceSpecificData == null)
            {
                throw new UdfException("Missing device-specific portion of the TherapySession object", UDFParserErrorType.MissingDeviceSpecificPortionOfTheTherapySessionObject);
            }

            // SCD packets seem to be duplicated in some cases, 
            // although all the Event data seems to be different...
            if (deviceSpecificData.ContainsSuperComplianceDetailsContent)
            {
                // ContainsSuperComplianceDetailsContent is only set at the very end of a
                // successful parse, so a packet that threw part way does not block a later one.
                throw new UdfException("Multiple SCD packets with same session ID", UDFParserErrorType.MultipleSCDPacketsWithSameSessionID, session.SessionID);
            }

            // The loop ends when the enumerator cannot advance any further within the payload
            // bounds given at construction.
            while (eventEnumerator.MoveNext())
            {
                bool eventHasUnknowns = false;

                byte packetEventCode = eventEnumerator.CurrentByte;

                // -1 is used as a sentinel that matches no case, so any code absent from the enum
                // falls through to the default branch.
                VentFC6SuperComplianceDetailsEventCodes eventCode = (VentFC6SuperComplianceDetailsEventCodes)(-1);

                if (Enum.IsDefined(typeof(VentFC6SuperComplianceDetailsEventCodes), (int)packetEventCode))
                {
                    eventCode = (VentFC6SuperComplianceDetailsEventCodes)Enum.ToObject(typeof(VentFC6SuperComplianceDetailsEventCodes), packetEventCode);
                }

                // We need to know the event size, first and foremost.
                RawEvent parsedEvent = null;
                EventDictionaryEntry properties;
                // The dictionary supplies the size of every event, known or not, which is the only
                // way to step over an event; without an entry the rest of the payload cannot be
                // located, so the parse aborts.
                if (!eventPacket.EventDictionary.TryGetValue(packetEventCode, out properties))
                {
                    throw new UdfException("Undeclared UDF v3, Vent Family, fcv 6 Event", UDFParserErrorType.UndeclaredUDFv3VentFamilyFcv6Event, packetEventCode);
                }

                uint eventSize = properties.EventSize;
                // A zero-size event has no argument bytes, so the enumerator is left on the code
                // byte and the next loop pass moves past it.
                if (eventSize > 0u) eventEnumerator.MoveNext();    // Skip over the event code
                bool writeRawEvent = false;
                // Receives from each parser the number of argument bytes it consumed, which is
                // compared below with the declared size.
                uint remainingArgBytes = 0;

                switch (eventCode)
                {
                    case VentFC6SuperComplianceDetailsEventCodes.Rollover:
                        parsedEvent = ParseRollover(eventEnumerator, out remainingArgBytes, ref eventTimeRelativeToSessionStart);
                        break;

                    case VentFC6SuperComplianceDetailsEventCodes.TimedBreath:
                        parsedEvent = ParseTimestampDurationEvent(eventEnumerator, out remainingArgBytes, ref eventTimeRelativeToSessionStart,
                            eventLog, "Timed Breath", DurationBasedTherapyEventType.TimedBreath, 0.1f);
                        break;

                    case VentFC6SuperComplianceDetailsEventCodes.TwoMinuteSnapshot:
                        parsedEvent = ParseTwoMinuteSnapshot(session, eventEnumerator, out remainingArgBytes, ref eventTimeRelativeToSessionStart,
                            eventLog, ref timeAtExcessiveEPAP, ref timeAtExcessiveIPAP, ref lastSnapshotTime, eventSize, ref avgPercentTiTotAccumulator);
                        twoMinuteSnapshotCount++;
                        break;

                    case VentFC6SuperComplianceDetailsEventCodes.PressurePulse:
                        parsedEvent = ParseTimestampDurationEvent(eventEnumerator, out remainingArgBytes, ref eventTimeRelativeToSessionStart,
                            eventLog, "Pressure Pulse", DurationBasedTherapyEventType.PressurePulse, 0.1f);
                        break;

                    case VentFC6SuperComplianceDetailsEventCodes.ObstructedAirwayApnea:
                        parsedEvent = ParseTimestampSecondsSinceStartEvent(eventEnumerator, out remainingArgBytes, ref eventTimeRelativeToSessionStart,
                            eventLog, "Obstructed Airway Apnea", TherapyEventType.ObstructiveApneaAHI);
                        break;

                    case VentFC6SuperComplianceDetailsEventCodes.ClearAirwayApnea:
                        parsedEvent = ParseTimestampSecondsSinceStartEvent(eventEnumerator, out remainingArgBytes, ref eventTimeRelativeToSessionStart,
                            eventLog, "Clear Airway Apnea", TherapyEventType.ClearAirway);
                        break;

                    case VentFC6SuperComplianceDetailsEventCodes.LargeLeakAH:
                        parsedEvent = ParseLargeLeakAH(eventEnumerator, out remainingArgBytes, ref eventTimeRelativeToSessionStart, eventLog);
                        break;

                    case VentFC6SuperComplianceDetailsEventCodes.PeriodicBreathing:
                        parsedEvent = ParsePeriodicBreathing(eventEnumerator, out remainingArgBytes, ref eventTimeRelativeToSessionStart, eventLog, 2);
                        break;

                    case VentFC6SuperComplianceDetailsEventCodes.RERA:
                        parsedEvent = ParseTimestampSecondsSinceStartEvent(eventEnumerator, out remainingArgBytes, ref eventTimeRelativeToSessionStart,
                            eventLog, "RERA", TherapyEventType.RespiratoryEffortRelatedArousal);
                        break;

                    case VentFC6SuperComplianceDetailsEventCodes.LargeLeak:
                        parsedEvent = ParseLargeLeak(eventEnumerator, out remainingArgBytes, ref eventTimeRelativeToSessionStart, eventLog, 2);
                        break;

                    case VentFC6SuperComplianceDetailsEventCodes.ObstructedAirwayHypopnea:
                        parsedEvent = ParseTimestampSecondsSinceStartEvent(eventEnumerator, out remainingArgBytes, ref eventTimeRelativeToSessionStart,
                            eventLog, "Obstructed Airway Hypopnea", TherapyEventType.HypopneaAHI);
                        break;

                    case VentFC6SuperComplianceDetailsEventCodes.ClearAirwayHypopnea:
                        parsedEvent = ParseTimestampSecondsSinceStartEvent(eventEnumerator, out remainingArgBytes, ref eventTimeRelativeToSessionStart,
                            eventLog, "Clear Airway Hypopnea", TherapyEventType.ClearAirwayHypopnea);
                        break;

                    case VentFC6SuperComplianceDetailsEventCodes.Apnea:
                        parsedEvent = ParseTimestampEvent(eventEnumerator, out remainingArgBytes, ref eventTimeRelativeToSessionStart, 
                            eventLog, "Apnea Alarm", TherapyEventType.ApneaAlarm);
                        break;

                    case VentFC6SuperComplianceDetailsEventCodes.LowMinuteVent:
                        parsedEvent = ParseTimestampEvent(eventEnumerator, out remainingArgBytes, ref eventTimeRelativeToSessionStart, 
                            eventLog, "Low Minute Vent Alarm", TherapyEventType.LowMinuteVentilationAlarm);                       
                        break;

                    case VentFC6SuperComplianceDetailsEventCodes.PatientDisconnect:
                        parsedEvent = ParseTimestampEvent(eventEnumerator, out remainingArgBytes, ref eventTimeRelativeToSessionStart, 
                            eventLog, "Patient Disconnect Alarm", TherapyEventType.PatientDisconnect);
                        break;

                    case VentFC6SuperComplianceDetailsEventCodes.LowTidalVolume:
                        parsedEvent = ParseTimestampEvent(eventEnumerator, out remainingArgBytes, ref eventTimeRelativeToSessionStart,
                            eventLog, "Low Tidal Volume Alarm", TherapyEventType.LowTidalVolumeAlarm);
                        break;

                    default: // Unknown data or event that's ignored for now
                        Log.LogWarn(string.Format("The Super Compliance Details packet has an unparsed event ID - {0}.", packetEventCode), typeof(DreamStationVentSuperComplianceDetailsParser));
                        parsedEvent = ParseUnknownEvent(eventEnumerator, packetEventCode, out remainingArgBytes, eventSize);
                        eventHasUnknowns = true;
                        break;
                }

                // Bytes the parser did not read are handed to ParseUnknownArguments so the
                // enumerator still ends on the event boundary; e.g. a snapshot declared as 16
                // bytes reads 14, leaving 2 unknown bytes, while one declared as 13 reads exactly
                // 13.
                if (remainingArgBytes < eventSize)
                {
                    ParseUnknownArguments(eventEnumerator, parsedEvent, eventSize - remainingArgBytes);
                    eventHasUnknowns = true;
                }

                if (writeRawEvent)
                {
                    eventHasUnknowns = true;
                }

                // Checked after every event, so a timestamp delta that pushes the running offset
                // past the session duration aborts the whole packet; the error carries the enum
                // code, which may be the -1 sentinel.
                if (eventTimeRelativeToSessionStart > session.Duration)
                {
                    throw new UdfException("Event's timestamp puts it outside the session", UDFParserErrorType.EventsTimestampPutsItOutsideTheSession, eventCode);
                }

                // Add the event to the data container's list of events
                if (parsedEvent != null)
                {
                    // Events with leftover bytes are still kept, but marked so that consumers can
                    // tell they were only partly decoded.
                    parsedEvent.HasUnparsedData = eventHasUnknowns;

                    eventPacket.RawEvents.Add(parsedEvent);
                }

                if (eventHasUnknowns)
                {
                    unparsedDataExists = true;
                }
            }    // end loop on event data

            // The events are added in packet order and then reordered with the session log's
            // StableSort, so events from this packet mix in with those already in the session.
            session.EventLog.AddRange(eventLog);
            session.EventLog.StableSort();

            TherapyDeviceSummary session_changeable = session.TherapyDeviceSummary;
            // Requires a device summary, at least one snapshot and a non-null accumulator; the
            // count check also keeps the division from being by zero.
            if ((session_changeable != null) && (twoMinuteSnapshotCount > 0) && (avgPercentTiTotAccumulator != null))
            {
                session_changeable.SetStatistic(MMAPTypes.AverageTiTot, avgPercentTiTotAccumulator.Value / twoMinuteSnapshotCount);
            }

            if (unparsedDataExists)
            {
                Log.LogInfo("Newer Vent FCV6 Super Compliance Detail data is being presented to the system, not all data parsed.  Please Upgrade.");
            }

            // Done parsing-out the contents of the UDF seventh-level packet
            deviceSpecificData.ContainsSuperComplianceDetailsContent = true;

        }

        #region VME v9 specific (and Trilogy Proto 6.0 specific Avg. Ti/Tot ) FC7 Event parser functions

        /// <summary>
        /// Parse VME v9.0 specific 'Two Minute Snapshot'
        /// </summary>
        /// <param name="eventEnumerator">DataEnumerator from which event UDF data is read</param>
        /// <param name="bytesRead">[out] The number of bytes consumed from eventEnumerator</param>
        /// <param name="eventTimeRelativeToSessionStart">[in,out] The cumulative time of events relative to the start of the session</param>
        /// <param name="eventLog">The session log to which additional (nested) events are added</param>
        /// <param name="timeAtExcessiveEPAP">[in, out] Total session time of 'Excessive High EPAP'</param>
        /// <param name="timeAtExcessiveIPAP">[in, out] Total session time of 'Excessive High IPAP'</param>
        /// <param name="lastsnapshotTime">[in/out] Relative time of the last snapshot</param>
        /// <param name="eventSize">Declared size of the event, per the UDF dictionary</param>
        /// <param name="avgPercentTiTotAccumulator">[in/out] [VME v9.0] total avgerage flow paths event value used for averaging snapshot datum only.</param>
        /// <returns>RawEvent containing undecoded, but reference-free event data</returns>
        protected RawEvent ParseTwoMinuteSnapshot(TherapySession session, DataEnumerator eventEnumerator, out uint bytesRead,
            ref TimeSpan eventTimeRelativeToSessionStart, IList<DeviceEvent> eventLog, ref TimeSpan timeAtExcessiveEPAP, ref TimeSpan timeAtExcessiveIPAP,
            ref TimeSpan lastSnapshotTime, uint eventSize, ref float? avgPercentTiTotAccumulator)
        {
            // Counts argument bytes only, not the event code; the caller compares it with the
            // declared size to detect trailing unknown bytes.
            bytesRead = 0u;
            RawEvent parsedEvent = new RawEvent("Two Minute Snapshot");
            DreamstationVentTherapyData deviceSpecificData = session.DeviceSpecificTherapySessionData as DreamstationVentTherapyData;
            if (deviceSpecificData == null)
            {
                throw new UdfException("Unexpected null value of DreamStattion Vent Therapy Session", UDFParserErrorType.MissingDeviceSpecificPortionOfTheTherapySessionObject);
            }

            bytesRead += 2u;
            // The two bytes are a delta in seconds from the previous timed event, not an absolute
            // offset.
            TimeSpan relativeTimestamp = TimeSpan.FromSeconds(byteManipulator.TryTwoByte(eventEnumerator));
            parsedEvent.Data.Add("Relative Timestamp", relativeTimestamp.ToString());

            eventTimeRelativeToSessionStart += relativeTimestamp;
            parsedEvent.Data.Add("Cumulative Relative Timestamp", eventTimeRelativeToSessionStart.ToString());

            // Looks up the connection active one second before the snapshot's cumulative time;
            // e.g. a cumulative offset of 240 s queries session start plus 239 s.
            PatientConnection connection = session.FindConnection(session.SessionStartTime + eventTimeRelativeToSessionStart - TimeSpan.FromSeconds(1.0));
            if (connection == null)
            {
                // Should never happen because the pressure samples in the packet should establish
                // a patient connection, but if that does happen, just leave this event out of the event log
                uint remainingArgBytes = eventSize - bytesRead;
                bytesRead += remainingArgBytes;
                eventEnumerator.TryMove((int)remainingArgBytes);
                return parsedEvent;
            }

            DateTime connectionStartTime = connection.ConnectionStart;
            DateTime sessionStartTime = session.SessionStartTime;
            // Snapshot values are stamped at the start of the interval they cover, which is the
            // previous snapshot's cumulative time.
            TimeSpan timestamp = lastSnapshotTime;
            EventLocationWithinSession location = EventLocationWithinSession.EntirelyWithin;
            // If the connection began at or after that interval start, the stamp moves to the
            // connection start and is marked AtBeginning. E.g. with the last snapshot at 120 s, a
            // connection starting 150 s into the session gives 150 s; one starting 30 s in keeps
            // 120 s with EntirelyWithin.
            if (connectionStartTime - sessionStartTime >= lastSnapshotTime)
            {
                timestamp = connectionStartTime - sessionStartTime;
                location = EventLocationWithinSession.AtBeginning;
            }

            // No validation of the following values is being performed
            // because the limits are being established by the DCM.

            bytesRead += 1u;
            eventEnumerator.TryMoveNext();
            if (TherapyModeUtilities.IsCPAPMode(session.TherapyMode, session.TherapyModeVariant))
            {
                float cpap = ParseSinglePressureValue(eventEnumerator, 0f, 60f, (1.0f/8.0f));
                parsedEvent.Data.Add("Average CPAP", cpap.ToString());
                // The sequence counter lives on the session's device-specific data and is
                // post-incremented, so each pressure point gets its own increasing number across
                // all snapshots of the session.
                eventLog.Add(new PressurePointEvent(PressurePointEventType.CPAP, timestamp, cpap, location, deviceSpecificData.PressurePointSequenceCounter++));
            }
            bytesRead += 1u;
            eventEnumerator.TryMoveNext();
            if (!TherapyModeUtilities.IsCPAPMode(session.TherapyMode, session.TherapyModeVariant))
            {
                float epap = ParseSinglePressureValue(eventEnumerator, 0f, 60f, (1.0f / 8.0f));
                parsedEvent.Data.Add("Average EPAP", epap.ToString());
                eventLog.Add(new PressurePointEvent(PressurePointEventType.EPAP, timestamp, epap, location, deviceSpecificData.PressurePointSequenceCounter++));
            }
            bytesRead += 1u;
            eventEnumerator.TryMoveNext();
            if (!TherapyModeUtilities.IsCPAPMode(session.TherapyMode, session.TherapyModeVariant))
            {
                float ipap = ParseSinglePressureValue(eventEnumerator, 0f, 60f, (1.0f / 8.0f));
                parsedEvent.Data.Add("Average IPAP", ipap.ToString());
                eventLog.Add(new PressurePointEvent(PressurePointEventType.IPAP, timestamp, ipap, location, deviceSpecificData.PressurePointSequenceCounter++));
            }
            bytesRead += 1u;
            // From here each TryGetNext both advances and reads one byte, so no separate
            // TryMoveNext is needed before these fields.
            byte totalLeak = eventEnumerator.TryGetNext();
            parsedEvent.Data.Add("Average Total Leak", totalLeak.ToString());
            eventLog.Add(new FlowEvent(FlowEventType.ApproximateLeak, timestamp, totalLeak));
            bytesRead += 1u;
            byte breathRate = eventEnumerator.TryGetNext();
            parsedEvent.Data.Add("Average Breath Rate", breathRate.ToString());
            eventLog.Add(new FlowEvent(FlowEventType.MeasuredBreathRate, timestamp, breathRate));
            bytesRead += 1u;
            byte percentPatTriggerBreaths = eventEnumerator.TryGetNext();
            parsedEvent.Data.Add("Percent Patient Triggered Breaths", percentPatTriggerBreaths.ToString());
            eventLog.Add(new FlowEvent(FlowEventType.PtTriggerRatio, timestamp, percentPatTriggerBreaths));

            bytesRead += 1u;
            byte avgMinuteVentilation = eventEnumerator.TryGetNext();
            parsedEvent.Data.Add("Average Minute Ventilation", avgMinuteVentilation.ToString());
            eventLog.Add(new FlowEvent(FlowEventType.MinuteVentilation, timestamp, avgMinuteVentilation));

            bytesRead += 1u;
            // Stored in units of 10, so a raw byte of 45 is logged as a tidal volume of 450.
            int avgTidalVolume = eventEnumerator.TryGetNext() * 10;
            parsedEvent.Data.Add("Average Tidal Volume", avgTidalVolume.ToString());
            eventLog.Add(new FlowEvent(FlowEventType.TidalVolume, timestamp, avgTidalVolume));

            bytesRead += 1u;
            byte avgPeakInspFlow = eventEnumerator.TryGetNext();
            parsedEvent.Data.Add("Average Peak Inspiratory Flow", avgPeakInspFlow.ToString());
            eventLog.Add(new FlowEvent(FlowEventType.PeakInspiratoryFlow, timestamp, avgPeakInspFlow));

            bytesRead += 1u;
            byte avgTiTot = eventEnumerator.TryGetNext();
            parsedEvent.Data.Add("Average Percent Ti Tot", avgTiTot.ToString());
            eventLog.Add(new FlowEvent(FlowEventType.TiTot, timestamp, avgTiTot)); 

            // The accumulator is created here on the first snapshot that reaches this byte; this
            // is what lets the caller distinguish snapshots that carried data.
            if (avgPercentTiTotAccumulator == null)
            {
                avgPercentTiTotAccumulator = 0.0f;
            }
            avgPercentTiTotAccumulator += avgTiTot;

            bytesRead += 1u;
            byte snoreCount = eventEnumerator.TryGetNext();
            parsedEvent.Data.Add("Snore Count", snoreCount.ToString());
            eventLog.Add(new TherapyEvent(TherapyEventType.SnoreCount, timestamp, snoreCount));

            // The unintended leak byte exists only when the dictionary declares at least 14 bytes;
            // the fields before it take 13 bytes (2 for the timestamp plus 11 single bytes).
            if (eventSize >= 14)
            {
                bytesRead += 1u;
                byte avgUnintendedSystemLeak = eventEnumerator.TryGetNext();
                parsedEvent.Data.Add("Average Unintended System Leak", avgUnintendedSystemLeak.ToString());
                eventLog.Add(new FlowEvent(FlowEventType.UnknownLeak, timestamp, avgUnintendedSystemLeak));
            }

            // The end of this snapshot becomes the start of the next one's interval, and this only
            // happens when a connection was found.
            lastSnapshotTime = eventTimeRelativeToSessionStart;

            return parsedEvent;
        }
        #endregion // VME v9 specific FC7 Event parser functions
    }
}
