/*
 * Decodes the super compliance details packet of a DreamStation AutoSV session, a run of events
 * that each consist of an ID byte followed by the payload size declared for that ID in the
 * packet's event dictionary. The main method walks the payload once and hands each ID to a parser.
 * That parser consumes the event's bytes, adds its delta to a running session offset shared by
 * reference, returns a RawEvent for the packet and appends device events to a local list.
 * Two-minute snapshots also share, between calls, the previous snapshot time and running totals of
 * time at excessive EPAP and IPAP. Only after the whole payload parses are the events merged into
 * the session log, the excessive-pressure statistic set, pressure points outside patient
 * connections removed and the session flagged so that a second packet for it is rejected.
 */
namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv3.Parsers.AutoSV
{
    using System;
    using System.Collections.Generic;
    using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3;
    using CalveLin.TherapyDataContainers.DataParsing.Common;
    using Encore.Logger;
    using Encore.Utilities;
    using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
    using CalveLin.TherapyDataContainers.Exception;
    using CalveLin.TherapyDataContainers.PTD;
    using CalveLin.TherapyDataContainers.PTD.Events;
    using CalveLin.TherapyDataContainers.PTD.Statistics.SessionSummary;

    /// <summary>
    /// AutoSVFC3SuperComplianceDetailsParser
    /// </summary>
    internal class DreamStationAutoSVSuperComplianceDetailsParser : BaseUDFV3SuperComplianceDetailsParser
    {
        /// <summary>
        /// byte manipulator
        /// </summary>
        private readonly ByteManipulator byteManipulator = new ByteManipulator(true);

        /// <summary>
        /// Parses the super compliance details event packet.
        /// </summary>
        /// <param name="eventPacket">The event packet.</param>
        /// <param name="session">The session.</param>
        /// <exception cref="UdfException">Multiple SCD packets with same session ID</exception> 
        internal override void ParseSuperComplianceDetailsEventPacket(UDFv3EventPacket eventPacket, TherapySession session)
        {
            // Set once any event is left partly or wholly unparsed; after the loop it triggers a
            // single info log for the whole packet instead of one per event.
            bool containsUnparsedData = false;
            // Device events collect here and reach session.EventLog only after the loop, so a
            // packet that throws midway adds none of them to the session log.
            IList<DeviceEvent> eventLog = new List<DeviceEvent>();
            // Cumulative time of the latest two-minute snapshot that fell inside a connection;
            // ParseTwoMinuteSnapshot reads it as the start of the next snapshot's interval and
            // then replaces it.
            TimeSpan lastSnapshotTime = TimeSpan.Zero;

            // Walks only the payload slice of the raw buffer, starting at PayloadStart and
            // spanning PayloadLength bytes.
            DataEnumerator eventsEnumerator = new DataEnumerator(eventPacket.RawUDFData, eventPacket.PayloadStart, eventPacket.PayloadLength);
            // Running offset from session start; each timed event carries a delta in seconds from
            // the previous event, and its parser adds that delta here by reference. E.g. deltas
            // 30, 90 and 120 place events at 0:30, 2:00 and 4:00.
            TimeSpan eventRelativeToSessionTimestamp = TimeSpan.Zero;
            // Both totals grow across all snapshots through UpdateExcessivePressureTotals; only
            // the larger one becomes the session statistic.
            TimeSpan timeAtExcessiveEPAP = TimeSpan.Zero;
            TimeSpan timeAtExcessiveIPAP = TimeSpan.Zero;
            DreamstationAutoSVTherapyData asvSessionData = session.DeviceSpecificTherapySessionData as DreamstationAutoSVTherapyData;
            // The pressure point and snapshot parsers need the AutoSV settings and the shared
            // sequence counter, so any other session type is rejected before a byte is read.
            if (asvSessionData == null)
            {
                throw new UdfException("Missing device-specific portion of the TherapySession object", UDFParserErrorType.TherapySummaryMissingDeviceData);
            }

            // The flag is set only at the very end of a successful parse, so a second packet for
            // the same session is refused, while a packet that threw earlier leaves it unset.
            if (asvSessionData.ContainsSuperComplianceDetailsContent)
            {
                throw new UdfException("Multiple SCD packets with same session ID", UDFParserErrorType.DuplicateScdPacket, session.SessionID);
            }

            // Each pass moves onto an event ID byte; for the next MoveNext to land on the
            // following ID, the handling of each event has to leave the enumerator on that event's
            // last byte.
            while (eventsEnumerator.MoveNext())
            {
                #region Parse the event ID
                bool hasUnparsedData = false;
                byte eventIdByte = eventsEnumerator.CurrentByte;
                // IDs not defined in the enum keep -1 and are handled by the default branch.
                AutoSVFC3SuperComplianceDetailsEventCodes eventCode = (AutoSVFC3SuperComplianceDetailsEventCodes)(-1);
                if (Enum.IsDefined(typeof(AutoSVFC3SuperComplianceDetailsEventCodes), (AutoSVFC3SuperComplianceDetailsEventCodes)eventIdByte))
                {
                    eventCode = (AutoSVFC3SuperComplianceDetailsEventCodes)Enum.ToObject(typeof(AutoSVFC3SuperComplianceDetailsEventCodes), eventIdByte);
                }
                #endregion

                #region Look up the size of the event
                RawEvent newRawEvent = null;
                EventDictionaryEntry eventDictEntry;
                // The dictionary carried by the packet is the only source of each event's size;
                // without it the parser cannot tell where the next event starts, so an undeclared
                // ID aborts the whole packet.
                if (!eventPacket.EventDictionary.TryGetValue(eventIdByte, out eventDictEntry))
                {
                    throw new UdfException("Undeclared UDF v3, AutoSV Family, fcv 3 Event", UDFParserErrorType.UndeclaredEvent, eventIdByte);
                }

                uint declaredEventSize = eventDictEntry.EventSize;
                // Steps onto the first payload byte so every parser starts on its data; a
                // zero-size event leaves the enumerator on its ID byte.
                if (declaredEventSize > 0)
                {
                    eventsEnumerator.MoveNext();
                }
                #endregion

                #region Parse and store event data and attributes
                bool parsedAPressurePointPleaseDelete = false;
                // Each parser reports through this how many payload bytes it consumed, which is
                // compared below with the declared size.
                uint bytesParsedSoFar = 0;
                switch (eventCode)
                {
                    case AutoSVFC3SuperComplianceDetailsEventCodes.Rollover:
                        newRawEvent = this.ParseRollover(eventsEnumerator, out bytesParsedSoFar, ref eventRelativeToSessionTimestamp);
                        break;
                    case AutoSVFC3SuperComplianceDetailsEventCodes.EpapPressurePoint:
                        newRawEvent = this.ParseEpapPressurePoint(session, eventsEnumerator, out bytesParsedSoFar, ref eventRelativeToSessionTimestamp, eventLog);
                        break;
                    case AutoSVFC3SuperComplianceDetailsEventCodes.TimedBreath:
                        newRawEvent = this.ParseTimestampDurationEvent(eventsEnumerator, out bytesParsedSoFar, ref eventRelativeToSessionTimestamp, eventLog, "Timed Breath", DurationBasedTherapyEventType.TimedBreaths, 0.1f);
                        break;
                    case AutoSVFC3SuperComplianceDetailsEventCodes.TwoMinuteSnapshot:
                        newRawEvent = this.ParseTwoMinuteSnapshot(session, eventsEnumerator, out bytesParsedSoFar, ref eventRelativeToSessionTimestamp, eventLog, ref timeAtExcessiveEPAP, ref timeAtExcessiveIPAP, ref lastSnapshotTime);
                        break;
                    case AutoSVFC3SuperComplianceDetailsEventCodes.PressurePulse:
                        newRawEvent = this.ParseTimestampDurationEvent(eventsEnumerator, out bytesParsedSoFar, ref eventRelativeToSessionTimestamp, eventLog, "Pressure Pulse", DurationBasedTherapyEventType.PressurePulses, 0.1f);
                        break;
                    case AutoSVFC3SuperComplianceDetailsEventCodes.ObstructiveApnea:
                        newRawEvent = this.ParseTimestampSecondsSinceStartEvent(eventsEnumerator, out bytesParsedSoFar, ref eventRelativeToSessionTimestamp, eventLog, "Obstructed Airway Apnea", TherapyEventType.ObstructedAirwayApnea);
                        break;
                    case AutoSVFC3SuperComplianceDetailsEventCodes.ClearAirway:
                        newRawEvent = this.ParseTimestampSecondsSinceStartEvent(eventsEnumerator, out bytesParsedSoFar, ref eventRelativeToSessionTimestamp, eventLog, "Clear Airway Apnea", TherapyEventType.ClearAirwayApnea);
                        break;
                    case AutoSVFC3SuperComplianceDetailsEventCodes.LargeLeakAH:
                        newRawEvent = this.ParseLargeLeakAH(eventsEnumerator, out bytesParsedSoFar, ref eventRelativeToSessionTimestamp, eventLog);
                        break;
                    case AutoSVFC3SuperComplianceDetailsEventCodes.FlowLimitation:
                        newRawEvent = this.ParseFlowLimitation(eventsEnumerator, out bytesParsedSoFar, ref eventRelativeToSessionTimestamp, eventLog);
                        break;
                    case AutoSVFC3SuperComplianceDetailsEventCodes.ExcessiveSnore:
                        newRawEvent = this.ParseTimestampEvent(eventsEnumerator, out bytesParsedSoFar, ref eventRelativeToSessionTimestamp, eventLog, "Excessive Snore", TherapyEventType.ExcessiveSnore);
                        break;
                    case AutoSVFC3SuperComplianceDetailsEventCodes.PeriodicBreathing:
                        newRawEvent = this.ParsePeriodicBreathing(eventsEnumerator, out bytesParsedSoFar, ref eventRelativeToSessionTimestamp, eventLog, 2);
                        break;
                    case AutoSVFC3SuperComplianceDetailsEventCodes.LargeLeak:
                        newRawEvent = this.ParseLargeLeak(eventsEnumerator, out bytesParsedSoFar, ref eventRelativeToSessionTimestamp, eventLog, 2);
                        break;
                    case AutoSVFC3SuperComplianceDetailsEventCodes.MicroPIStateEntered:
                        // This parser also reports through parsedAPressurePointPleaseDelete, which
                        // further down marks the event as holding unparsed data.
                        newRawEvent = this.ParseMicroPIState(eventsEnumerator, out bytesParsedSoFar, ref eventRelativeToSessionTimestamp, out parsedAPressurePointPleaseDelete, 2);
                        break;
                    case AutoSVFC3SuperComplianceDetailsEventCodes.ObstructedAirwayHypopnea:
                        newRawEvent = this.ParseTimestampSecondsSinceStartEvent(eventsEnumerator, out bytesParsedSoFar, ref eventRelativeToSessionTimestamp, eventLog, "Obstructed Airway Hypopnea", TherapyEventType.ObstructedAirwayHypopnea);
                        break;
                    case AutoSVFC3SuperComplianceDetailsEventCodes.ClearAirwayHypopnea:
                        newRawEvent = this.ParseTimestampSecondsSinceStartEvent(eventsEnumerator, out bytesParsedSoFar, ref eventRelativeToSessionTimestamp, eventLog, "Clear Airway Hypopnea", TherapyEventType.ClearAirwayHypopnea);
                        break;
                    case AutoSVFC3SuperComplianceDetailsEventCodes.AdaptivePressurePoint:
                        newRawEvent = this.ParseAdaptiveThresholdPressurePoint(session, eventsEnumerator, out bytesParsedSoFar, ref eventRelativeToSessionTimestamp, eventLog);
                        break;
                    // Reached by any ID without a case here, including those undefined in the
                    // enum; the declared size is handed to ParseUnknownEvent.
                    default:
                        Log.LogWarn(string.Format("The Super Compliance Details packet has an unparsed event ID - {0}.", eventIdByte), typeof(DreamStationAutoSVSuperComplianceDetailsParser));
                        newRawEvent = this.ParseUnknownEvent(eventsEnumerator, eventIdByte, out bytesParsedSoFar, declaredEventSize);
                        hasUnparsedData = true;
                        break;
                }

                // Leftover declared bytes, e.g. 5 when a snapshot declared as 18 bytes consumes
                // its 13, go to ParseUnknownArguments and the event is flagged as partly unparsed.
                if (bytesParsedSoFar < declaredEventSize)
                {
                    ParseUnknownArguments(eventsEnumerator, newRawEvent, declaredEventSize - bytesParsedSoFar);
                    hasUnparsedData = true;
                }

                if (parsedAPressurePointPleaseDelete)
                {
                    hasUnparsedData = true;
                }
                #endregion

                #region Timestamp validation
                // Checked after every event against the running offset, so one bad delta aborts
                // the packet; an event exactly at Duration still passes.
                if (eventRelativeToSessionTimestamp > session.Duration)
                {
                    throw new UdfException("Event's timestamp puts it outside the session", UDFParserErrorType.EventOutsideSessionError, eventCode);
                }
                #endregion

                // If we found the event in defines.h, then send its data along.  Don't checked the returned value of bytesParsedSoFar.
                // If byteParsedSoFar is different from the event size we already wrote warnings.
                // If byteParsedSoFar=0 and event size>0, it would be the case where an unused variable was included in the payload
                // and we wouldn't want it in the summary.
                // If byteParsedSoFar>eventSize, then we went beyend the end of the record which makes the next parsing wrong and 
                // therefore bailing out with an exception.  If byteParsedSoFar == eventSize, there is nothing in need of reporting.
                if (null != newRawEvent)
                {
                    newRawEvent.HasUnparsedData = hasUnparsedData;
                    eventPacket.RawEvents.Add(newRawEvent);
                }

                if (hasUnparsedData)
                {
                    containsUnparsedData = true;
                }
            }

            // The merge happens once, only after every event parsed without an exception.
            session.EventLog.AddRange(eventLog);

            // Sorted after the merge so this packet's events are ordered together with entries
            // already in the log.
            Utility.StableSort(session.EventLog);
            SessionSummary tss = session.TherapyDeviceSummary;
            if (tss != null)
            {
                // The larger of the two totals is stored, not their sum; e.g. 20 minutes at
                // excessive EPAP and 34 at excessive IPAP store 34 minutes. Nothing is stored when
                // the summary is null.
                tss.SetStatistic(TimeAtTypes.AverageEPAPAtExcessiveSetting, timeAtExcessiveEPAP > timeAtExcessiveIPAP ? timeAtExcessiveEPAP : timeAtExcessiveIPAP);
            }

            // Must run after the merge, because it resolves and prunes the DeleteMe pressure
            // points inside session.EventLog, not in the local list.
            DeletePressurePointsOutsideConnections(session);

            // write out message to say that we didn't parse to log file
            if (containsUnparsedData)
            {
                Log.LogInfo("Newer ASV FCV3 Super Compliance Detail data is being presented to the system, not all data parsed.  Please Upgrade.");
            }

            asvSessionData.ContainsSuperComplianceDetailsContent = true;
        }

        /// <summary>
        /// Parses the epap pressure point.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <param name="bytesRead">The bytes read.</param>
        /// <param name="eventTimeRelativeToSessionStart">The event time relative to session start.</param>
        /// <param name="eventLog">The event log.</param>
        /// <returns></returns>
        /// <exception cref="UdfException">parsing sep pressure point event</exception>
        protected RawEvent ParseEpapPressurePoint(TherapySession session, DataEnumerator eventEnumerator, out uint bytesRead, ref TimeSpan eventTimeRelativeToSessionStart, IList<DeviceEvent> eventLog)
        {
            // Reads a 3-byte payload: a two-byte delta in seconds, then one pressure byte.
            RawEvent pressurePoint = new RawEvent("EPAP Pressure Point");
            bytesRead = 0;

            // Needed for the sequence counter; a session of another type throws here too.
            DreamstationAutoSVTherapyData asvSessionData = session.DeviceSpecificTherapySessionData as DreamstationAutoSVTherapyData;
            if (asvSessionData == null)
            {
                throw new UdfException("Unexpected null value of DreamStattion AutoSV Therapy Session", UDFParserErrorType.TherapySummaryMissingDeviceData);
            }

            bytesRead += 2;
            // The main loop has already moved onto the first payload byte, so the delta is read
            // from there with no preceding move.
            TimeSpan timeRelativeToPreviousEvent = TimeSpan.FromSeconds(byteManipulator.TryTwoByte(eventEnumerator));
            pressurePoint.Data.Add("Relative Timestamp", timeRelativeToPreviousEvent.ToString());
            // Moves the shared running offset, so the next event's delta is measured from this
            // one.
            eventTimeRelativeToSessionStart += timeRelativeToPreviousEvent;
            pressurePoint.Data.Add("Cumulative Relative Timestamp", eventTimeRelativeToSessionStart.ToString());

            bytesRead += 1;
            eventEnumerator.TryMoveNext();
            // EPAP values here and in the snapshot are decoded with arguments 4 and 25, IPAP
            // values with 4 and 30, all with factor 0.125.
            float epapPressure = this.ParseSinglePressureValue(eventEnumerator, 4, 25, 0.125f);
            pressurePoint.Data.Add("EPAP Pressure", epapPressure.ToString());

            // DeleteMe is a placeholder location that DeletePressurePointsOutsideConnections
            // replaces after the merge, dropping the point if it lies outside every connection.
            // The post-increment hands each pressure point in the session the next sequence
            // number, e.g. 7 here and 8 for the next.
            eventLog.Add(new PressurePointEvent(PressurePointEventType.EpapPoint, eventTimeRelativeToSessionStart, epapPressure, EventLocationWithinSession.DeleteMe, asvSessionData.PressurePointSequenceCounter++));

            return pressurePoint;
        }

        /// <summary>
        /// Parses the two minute snapshot.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <param name="bytesRead">The bytes read.</param>
        /// <param name="eventTimeRelativeToSessionStart">The event time relative to session start.</param>
        /// <param name="eventLog">The event log.</param>
        /// <param name="timeAtExcessiveEPAP">EPAP.</param>
        /// <param name="timeAtExcessiveIPAP">The ipap.</param>
        /// <param name="lastSnapshotTime">The last snapshot time.</param>
        /// <returns></returns>
        /// <exception cref="UdfException">parsing 2 minute snapshot event</exception>
        protected RawEvent ParseTwoMinuteSnapshot(TherapySession session, DataEnumerator eventEnumerator, out uint bytesRead, ref TimeSpan eventTimeRelativeToSessionStart, IList<DeviceEvent> eventLog, ref TimeSpan timeAtExcessiveEPAP, ref TimeSpan timeAtExcessiveIPAP, ref TimeSpan lastSnapshotTime)
        {
            // Consumes 13 payload bytes on either path: a two-byte delta plus 11 data bytes.
            RawEvent twoMinSnapshot = new RawEvent("Two Minute Snapshot");
            bytesRead = 0;

            DreamstationAutoSVTherapyData asvSessionData = session.DeviceSpecificTherapySessionData as DreamstationAutoSVTherapyData;
            if (asvSessionData == null)
            {
                throw new UdfException("Unexpected null value of DreamStattion AutoSV Therapy Session", UDFParserErrorType.TherapySummaryMissingDeviceData);
            }

            bytesRead += 2;
            TimeSpan timeRelativeToPreviousEvent = TimeSpan.FromSeconds(byteManipulator.TryTwoByte(eventEnumerator));
            twoMinSnapshot.Data.Add("Relative Timestamp", timeRelativeToPreviousEvent.ToString());
            eventTimeRelativeToSessionStart += timeRelativeToPreviousEvent;
            twoMinSnapshot.Data.Add("Cumulative Relative Timestamp", eventTimeRelativeToSessionStart.ToString());

            // Queried at one second before the snapshot's absolute time; e.g. a snapshot 2:00 into
            // a session starting at 22:00:00 checks 22:01:59.
            PatientConnection connection = session.FindConnection(session.SessionStartTime + eventTimeRelativeToSessionStart - TimeSpan.FromSeconds(1));
            // See if we can see if we're in a connection to call out which side of the snapshot applies, the first or the second
            if (connection == null)
            {
                // Outside any connection the 11 data bytes are skipped unread: no device events
                // are logged, the excessive totals are untouched and lastSnapshotTime keeps its
                // old value.
                bytesRead += 11;
                eventEnumerator.TryMove(11);

                return twoMinSnapshot;
            }

            DateTime connectionStartTime = connection.ConnectionStart;
            DateTime sessionStartTime = session.SessionStartTime;
            TimeSpan snapshotStart = lastSnapshotTime;
            EventLocationWithinSession logLocation = EventLocationWithinSession.SecondHalfOfConnection;
            // The values are dated at the start of the interval they cover: the previous snapshot,
            // or the connection start if the connection began at or after it. E.g. a previous
            // snapshot at 2:00, a connection from 3:30 and a snapshot at 5:30 give start 3:30 and
            // FirstHalfOfConnection; a connection from 1:00 would give 2:00 and
            // SecondHalfOfConnection.
            if (connectionStartTime - sessionStartTime >= lastSnapshotTime)
            {
                snapshotStart = connectionStartTime - sessionStartTime;
                logLocation = EventLocationWithinSession.FirstHalfOfConnection;
            }

            // Force parsing to ignore the size declared in EventSize.xml
            // and parse the enough bytes
            bytesRead += 1;
            eventEnumerator.TryMoveNext();
            // The first three pressure bytes are labelled and logged as IPAP average, minimum and
            // maximum, all dated snapshotStart and numbered from the shared counter.
            float epapPressureAverage = this.ParseSinglePressureValue(eventEnumerator, 4, 30, 0.125f);
            twoMinSnapshot.Data.Add("Average IPAP", epapPressureAverage.ToString());
            eventLog.Add(new PressurePointEvent(PressurePointEventType.IpapAveragePoint, snapshotStart, epapPressureAverage, logLocation, asvSessionData.PressurePointSequenceCounter++));

            bytesRead += 1;
            eventEnumerator.TryMoveNext();
            float epapPressureMinimum = this.ParseSinglePressureValue(eventEnumerator, 4, 30, 0.125f);
            twoMinSnapshot.Data.Add("Minimum IPAP", epapPressureMinimum.ToString());
            eventLog.Add(new PressurePointEvent(PressurePointEventType.IpapMinimumPoint, snapshotStart, epapPressureMinimum, logLocation, asvSessionData.PressurePointSequenceCounter++));

            bytesRead += 1;
            eventEnumerator.TryMoveNext();
            float epapPressureMaximum = this.ParseSinglePressureValue(eventEnumerator, 4, 30, 0.125f);
            twoMinSnapshot.Data.Add("Maximum IPAP", epapPressureMaximum.ToString());
            eventLog.Add(new PressurePointEvent(PressurePointEventType.IpapMaximumPoint, snapshotStart, epapPressureMaximum, logLocation, asvSessionData.PressurePointSequenceCounter++));

            bytesRead += 1;
            // The single-byte values that follow are stored and logged as read, except tidal
            // volume.
            byte leakAverage = eventEnumerator.TryGetNext();
            twoMinSnapshot.Data.Add("Average Total Leak", leakAverage.ToString());
            eventLog.Add(new FlowEvent(FlowEventType.LeakAverage, snapshotStart, leakAverage));

            bytesRead += 1;
            byte breathRateAverage = eventEnumerator.TryGetNext();
            twoMinSnapshot.Data.Add("Average Breath Rate", breathRateAverage.ToString());
            eventLog.Add(new FlowEvent(FlowEventType.BreathRateAverage, snapshotStart, breathRateAverage));

            bytesRead += 1;
            byte percentTriggeredAverage = eventEnumerator.TryGetNext();
            twoMinSnapshot.Data.Add("Percent Patient Triggered Breaths", percentTriggeredAverage.ToString());
            eventLog.Add(new FlowEvent(FlowEventType.PatientTriggeredAverage, snapshotStart, percentTriggeredAverage));

            bytesRead += 1;
            byte minuteVentAverage = eventEnumerator.TryGetNext();
            twoMinSnapshot.Data.Add("Average Minute Ventilation", minuteVentAverage.ToString());
            eventLog.Add(new FlowEvent(FlowEventType.MinuteVentilationAverage, snapshotStart, minuteVentAverage));

            bytesRead += 1;
            // Tidal volume comes in units of 10: a byte of 45 is logged as 450.
            int tidalVolumeAverage = eventEnumerator.TryGetNext() * 10;
            twoMinSnapshot.Data.Add("Average Tidal Volume", tidalVolumeAverage.ToString());
            eventLog.Add(new FlowEvent(FlowEventType.TidalVolumeAverage, snapshotStart, tidalVolumeAverage));

            bytesRead += 1;
            byte snoreCount = eventEnumerator.TryGetNext();
            twoMinSnapshot.Data.Add("Snore Count", snoreCount.ToString());
            eventLog.Add(new TherapyEvent(TherapyEventType.Snore, snapshotStart, snoreCount));

            bytesRead += 1;
            eventEnumerator.TryMoveNext();
            // Average EPAP goes into the raw event and the excessive-pressure check, but into no
            // device event.
            float epapPressureAverageEPAP = this.ParseSinglePressureValue(eventEnumerator, 4, 25, 0.125f);
            twoMinSnapshot.Data.Add("Average EPAP", epapPressureAverageEPAP.ToString());

            bytesRead += 1;
            byte unintendedLeakAverage = eventEnumerator.TryGetNext();
            twoMinSnapshot.Data.Add("Average Unintended Leak", unintendedLeakAverage.ToString());
            eventLog.Add(new FlowEvent(FlowEventType.UnintendedEventAverage, snapshotStart, unintendedLeakAverage));
            TimeSpan howLongInEffectAtExcessivePressureSetting = TimeSpan.Zero;
            // Same condition as above, so the time credited starts at the same interval start;
            // e.g. start 3:30 and a snapshot at 5:30 credit 2 minutes.
            if (connectionStartTime - sessionStartTime >= lastSnapshotTime)
            {
                howLongInEffectAtExcessivePressureSetting = eventTimeRelativeToSessionStart - (connectionStartTime - sessionStartTime);
            }
            else
            {
                howLongInEffectAtExcessivePressureSetting = eventTimeRelativeToSessionStart - lastSnapshotTime;
            }
            // The IPAP average, not the minimum or maximum, is the value compared against the
            // pressure settings.
            UpdateExcessivePressureTotals(epapPressureAverageEPAP, epapPressureAverage, howLongInEffectAtExcessivePressureSetting, asvSessionData, ref timeAtExcessiveEPAP, ref timeAtExcessiveIPAP);

            // Only snapshots inside a connection move this forward, so after a gap the next
            // in-connection snapshot measures from the connection start when that is later.
            lastSnapshotTime = eventTimeRelativeToSessionStart;

            return twoMinSnapshot;
        }

        /// <summary>
        /// Parses the adaptive threshold pressure point.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <param name="bytesRead">The bytes read.</param>
        /// <param name="eventTimeRelativeToSessionStart">The event time relative to session start.</param>
        /// <param name="eventLog">The event log.</param>
        /// <returns></returns>
        /// <exception cref="UdfException">parsing sep pressure point event</exception>
        protected RawEvent ParseAdaptiveThresholdPressurePoint(TherapySession session, DataEnumerator eventEnumerator, out uint bytesRead, ref TimeSpan eventTimeRelativeToSessionStart, IList<DeviceEvent> eventLog)
        {
            // Same 3-byte layout as the EPAP pressure point: a two-byte delta, then one pressure
            // byte.
            RawEvent pressurePoint = new RawEvent("Adaptive Threshold Pressure Point");
            bytesRead = 0;

            DreamstationAutoSVTherapyData asvSessionData = session.DeviceSpecificTherapySessionData as DreamstationAutoSVTherapyData;
            if (asvSessionData == null)
            {
                throw new UdfException("Unexpected null value of DreamStattion AutoSV Therapy Session", UDFParserErrorType.TherapySummaryMissingDeviceData);
            }

            bytesRead += 2;
            TimeSpan timeRelativeToPreviousEvent = TimeSpan.FromSeconds(byteManipulator.TryTwoByte(eventEnumerator));
            pressurePoint.Data.Add("Relative Timestamp", timeRelativeToPreviousEvent.ToString());
            eventTimeRelativeToSessionStart += timeRelativeToPreviousEvent;
            pressurePoint.Data.Add("Cumulative Relative Timestamp", eventTimeRelativeToSessionStart.ToString());

            bytesRead += 1;
            eventEnumerator.TryMoveNext();
            float adaptiveThresholdPressure = this.ParseSinglePressureValue(eventEnumerator, 4, 25, 0.125f);
            pressurePoint.Data.Add("Adaptive Threshold Pressure", adaptiveThresholdPressure.ToString());

            // Only the first adaptive threshold in packet order sets AseSet; if the statistic
            // already holds a value it is kept, and later points are only logged.
            if (session.TherapyDeviceSummary.FindStatistic(MMAPTypes.AseSet) == null)
            {
                session.TherapyDeviceSummary.SetStatistic(MMAPTypes.AseSet, adaptiveThresholdPressure);
            }

            // Also logged as DeleteMe, so it goes through the same connection check as EPAP
            // points.
            eventLog.Add(new PressurePointEvent(PressurePointEventType.EpapAdaptivePoint, eventTimeRelativeToSessionStart, adaptiveThresholdPressure, EventLocationWithinSession.DeleteMe, asvSessionData.PressurePointSequenceCounter++));
            return pressurePoint;
        }

        /// <summary>
        /// Updates the excessive pressure totals.
        /// </summary>
        /// <param name="averageEPAP">The average epap.</param>
        /// <param name="averageIPAP">The average ipap.</param>
        /// <param name="howLongInEffect">The how long in effect.</param>
        /// <param name="asvSessionData">The asv session data.</param>
        /// <param name="timeAtExcessiveEPAP">The time at excessive epap.</param>
        /// <param name="timeAtExcessiveIPAP">The time at excessive ipap.</param>
        private static void UpdateExcessivePressureTotals(float averageEPAP, float averageIPAP, TimeSpan howLongInEffect, DreamstationAutoSVTherapyData asvSessionData, ref TimeSpan timeAtExcessiveEPAP, ref TimeSpan timeAtExcessiveIPAP)
        {
            // With no settings object neither total changes.
            if (asvSessionData != null)
            {
                // Counts as excessive EPAP only when the EPAP range is at least 3 and the average
                // is within 1 of its top; e.g. settings 5 to 10 with average 9.2 add the interval,
                // with average 8.9 they do not.
                if (asvSessionData.MaxEPAPSetting - asvSessionData.MinEPAPSetting >= 3 && averageEPAP >= asvSessionData.MaxEPAPSetting - 1)
                {
                    timeAtExcessiveEPAP += howLongInEffect;
                }

                // IPAP time counts only when maximum pressure support is at least 3; then either
                // support (IPAP minus EPAP) within 1 of that maximum or IPAP within 1 of
                // MaxPressureSetting qualifies. E.g. maximum support 8, IPAP 15, EPAP 8: support 7
                // meets 8 - 1, so the interval is added. One snapshot can add to both totals.
                if (asvSessionData.MaxPressureSupportSetting >= 3)
                {
                    if (averageIPAP - averageEPAP >= asvSessionData.MaxPressureSupportSetting - 1 || averageIPAP >= asvSessionData.MaxPressureSetting - 1)
                    {
                        timeAtExcessiveIPAP += howLongInEffect;
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the pressure points that fall outside patient connections.
        /// </summary>
        /// <param name="session">The session.</param>
        private static void DeletePressurePointsOutsideConnections(TherapySession session)
        {
            // Deletions are gathered first, because removing from session.EventLog inside the
            // foreach over it would invalidate the enumerator.
            List<DeviceEvent> toDelete = new List<DeviceEvent>();
            foreach (DeviceEvent dEvent in session.EventLog)
            {
                // Only pressure points still marked DeleteMe are resolved; snapshot points, which
                // already got a connection half, are left alone.
                if (dEvent is PressurePointEvent && dEvent.LocationLogged == EventLocationWithinSession.DeleteMe)
                {
                    // The resolved location is written back onto the event, so points that stay
                    // leave here with their real position.
                    dEvent.LocationLogged = DetermineEventLocation(dEvent, session);
                    if (dEvent.LocationLogged == EventLocationWithinSession.OutsideConnection)
                    {
                        toDelete.Add(dEvent);
                    }
                }
            }

            foreach (DeviceEvent dEvent in toDelete)
            {
                session.EventLog.Remove(dEvent);
            }
        }

        /// <summary>
        /// Determines the event location.
        /// </summary>
        /// <param name="evnt">The evnt.</param>
        /// <param name="session">The session.</param>
        /// <returns></returns>
        private static EventLocationWithinSession DetermineEventLocation(DeviceEvent evnt, TherapySession session)
        {
            // Default when no connection matches or PatientConnections is null, which makes the
            // caller delete the event.
            EventLocationWithinSession locationLogged = EventLocationWithinSession.OutsideConnection;
            if (session.PatientConnections != null)
            {
                // Compared as absolute time, session start plus the event's offset, against each
                // connection's start and end.
                DateTime eventTimestamp = session.SessionStartTime + evnt.EventRelativeTime;

                // Connections are tried in order and the first whose start, end or interior holds
                // the event decides; e.g. a one-hour connection from 22:00 puts 22:00 at
                // FirstHalfOfConnection, 22:30 at SecondHalfOfConnection and 23:00 at
                // EndOfConnection.
                foreach (PatientConnection connection in session.PatientConnections)
                {
                    if (eventTimestamp == connection.ConnectionStart)
                    {
                        locationLogged = EventLocationWithinSession.FirstHalfOfConnection;
                        break;
                    }

                    if (eventTimestamp == connection.ConnectionStart + connection.ConnectionDuration)
                    {
                        locationLogged = EventLocationWithinSession.EndOfConnection;
                        break;
                    }

                    // Strict bounds, since an exact start or end was already caught above.
                    if (eventTimestamp > connection.ConnectionStart && eventTimestamp < connection.ConnectionStart + connection.ConnectionDuration)
                    {
                        locationLogged = EventLocationWithinSession.SecondHalfOfConnection;
                        break;
                    }

                    // Nothing caught it so it's outside connection
                }
            }

            return locationLogged;
        }
    }
}
