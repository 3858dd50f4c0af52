using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using CalveLin.TherapyDataContainers;
using CalveLin.TherapyDataContainers.Base;
using CalveLin.TherapyDataContainers.DataParsing.Common;
using CalveLin.TherapyDataContainers.DataParsing.UDF;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv1;
using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyDataContainers.PTD.Events;
using CalveLin.TherapyDataContainers.PTD.Statistics;
using CalveLin.TherapyDataContainers.Utilities;
using Encore.Utilities;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv1
{
    /// <summary>
    /// Represents all parsing logic necessary to handle a UDF V1 therapy or compliance event packet
    /// (Version F0.0A file format)
    /// </summary>
    /// <remarks>
    /// To keep things less complicated I'm leaving both the compliance and therapy parsing code in
    /// one class. They can be separated as needed if the code gets more complicated and or one begins
    /// diverging from the other as this version is enhanced at the product level.
    /// </remarks>
    [SuppressMessage("ReSharper", "ClassNeverInstantiated.Global")]
    public class XpapFamilyFC0andFC1Parser
    {
        /// <summary>
        /// Each event record starts with a 4-byte header: one code byte, one length byte and a
        /// two-byte relative time. EventLength counts this header, so the payload size is
        /// EventLength minus 4.
        /// </summary>
        private const int eventRecordOverhead = 4;
        /// <summary>
        /// A power-loss gap longer than this (just under one hour) ends the current session and
        /// starts a new one with a recovery-time start condition. Gaps of 3599 seconds or less keep
        /// the same session.
        /// </summary>
        private const int MaxTimeBetweenSessionsSeconds = 3599;
        /// <summary>
        /// This is the relative time of the last large-leak start that was inserted. Zero means no
        /// large-leak run is open, so a low large-leak value only catches up when this is above
        /// zero.
        /// </summary>
        private TimeSpan lastLargeLeakInsertion = TimeSpan.Zero;
        /// <summary>
        /// This is the relative time of the last variable-breathing start that was inserted. Zero
        /// means no run is open.
        /// </summary>
        private TimeSpan lastVarBreathingInsertion = TimeSpan.Zero;
        /// <summary>
        /// This holds the synthetic pressure change that a non-auto setting places 30 seconds after
        /// its setting event. A real autodata pressure change at or before that time removes it, so
        /// the two never stack.
        /// </summary>
        private PressureChangeEvent lastArtificialPressureChangeEvent = null;

        /// <summary>
        /// The ByteManipulator is built once with a true flag and shared by every read, so every
        /// two-byte and four-byte read in this class uses the same byte order.
        /// </summary>
        private ByteManipulator parsingUtility;

        /// <summary>
        /// Initializes a new instance of the XpapFamilyFC0andFC1Parser class.
        /// </summary>
        public XpapFamilyFC0andFC1Parser()
        {
            // A parser instance carries insertion state between calls. Use a fresh instance per
            // download so leak and breathing state cannot leak into another download.
            this.parsingUtility = new ByteManipulator(true);
        }

        /// <summary>
        /// Parse the given UDF v1 event packet.
        /// </summary>
        /// <param name="udfDownload">UDF download to which to add contained data.</param>
        /// <param name="eventPacket">UDF V1 event packet.</param>
        public void ParseComplianceEventPacket(UDFDownload udfDownload, EventPacket eventPacket)
        {
            // The packet must start with an internal timestamp record. The timestamp inside it
            // becomes the session start or the questionnaire time.
            DataEnumerator eventEnumerator = eventPacket.GetEnumerator();

            // Parse first event to get external timestamp.
            eventEnumerator.TryMoveNext();

            // A packet that does not start with a timestamp has no time base for its relative
            // times, so it is rejected instead of guessed at.
            if (eventEnumerator.CurrentByte != (byte)EventCodes.InternalTimestamp)
            {
                throw new UdfException("UDF - Expected Timestamp event at beginning of history",
                    UDFParserErrorType.FirstV1EventNotExpectedType, eventEnumerator.CurrentByte);
            }

            // The enumerator moves from the code byte past the length, reserved and two-byte time
            // fields. The next byte then begins the four-byte timestamp.
            eventEnumerator.TryMove(3); // this skips over the reserved byte and second two-byte timestamp

            eventEnumerator.TryMoveNext();

            // These are the four bytes read as one time value. The same value is re-read later as
            // the first event inside the session loop.
            uint timestamp = this.parsingUtility.TryFourByte(eventEnumerator);
            DateTime externalTimestamp = Conversions.CtimeStructureToDateTime(timestamp);

            // If no event follows the timestamp, the packet is empty. Nothing is added: no session
            // and no questionnaire.
            XpapEventHeader xpapEvent = new XpapEventHeader();

            // Ignore this event. A session can just have a timestamp and then EOE.  That is an empty session.
            // We'll parse this event as part of the therapy session parsing.
            if (this.MoveNextXpapEvent(xpapEvent, eventEnumerator))
            {
                // Handle FOSQ event here.
                if (xpapEvent.EventCode == EventCodes.SurveyResponse)
                {
                    // A survey packet holds only questionnaire answers and is never turned into a
                    // therapy session.
                    AddQuestionnaireToDownload(udfDownload, new FOSQData(externalTimestamp), eventEnumerator);
                }
                    // look for log ID to determine how to fill in the PtD event
                else
                {
                    // The log ID decides the data source. Only PlaybackRun sessions later get
                    // histogram and summary statistics attached in SessionComplete.
                    TherapySession session = new TherapySession(externalTimestamp);

                    if (eventPacket.LogID == SessionPacketLogs.DetailedLog)
                    {
                        session.DataSource = DeviceDataSource.PlaybackData;
                    }
                    else if (eventPacket.LogID == SessionPacketLogs.SummaryRun)
                    {
                        session.DataSource = DeviceDataSource.PlaybackRun;
                    }
                    else
                    {
                        // Any log ID other than detailed or summary-run is rejected before the
                        // session is parsed.
                        throw new UdfException("Invalid log id for session packet", UDFParserErrorType.UnknownPacketLogId,eventPacket.LogID);
                    }

                    // xpapEvent already holds the header read above, so the loop below handles it
                    // before it reads anything further.
                    this.AddTherapySessionToDownload(udfDownload, session, xpapEvent, eventEnumerator);
                }
            }
        }// end method ParseComplianceEventPacket

        /// <summary>
        /// Adds the questionnaire to the UDF download.
        /// </summary>
        /// <param name="udfDownload">UDF download to which to add contained data.</param>
        /// <param name="fosq">The FOSQ questionnaire data.</param>
        /// <param name="eventEnumerator">Optional data event enumerator.</param>
        private static void AddQuestionnaireToDownload(UDFDownload udfDownload, FOSQData fosq, DataEnumerator eventEnumerator)
        {
            ParseFOSQ(fosq, udfDownload, eventEnumerator);
        }

        /// <summary>
        /// Adds therapy session to the UDF download.
        /// </summary>
        /// <param name="udfDownload">UDF download to which to add contained data.</param>
        /// <param name="session">Device session to which to add contained data.</param>
        /// <param name="xpapEvent">XPAP event header.</param>
        /// <param name="eventEnumerator">Event enumerator.</param>
        private void AddTherapySessionToDownload(UDFDownload udfDownload, TherapySession session, XpapEventHeader xpapEvent, DataEnumerator eventEnumerator)
        {
            // These flags carry "a run is still open" from one autodata event to the next.
            // Transition events close the runs.
            bool activeLargeLeak = false;
            bool activeVarBreathing = false;

            if (session == null)
            {
                // The error type given here does not describe a null session. It is reused as it
                // stands.
                throw new UdfException("UDF - Unexpected null session", UDFParserErrorType.UnknownEventCode);
            }

            // These are the required statistic classes for a summary session
            UDFHistogramBuilder histogramBuilder = null;
            // The histogram builder stays null until a therapy mode is known, because it needs the
            // mode. Autodata or pressure events that come before a TherapyMode event would pass a
            // null builder.
            XpapFamilyFC0andFC1SummaryBuilder summaryBuilder = new XpapFamilyFC0andFC1SummaryBuilder();

            // A do/while is used because the first header was read by the caller. Each handler
            // must consume exactly its payload so the next header read lines up.
            do
            {
                switch (xpapEvent.EventCode)
                {
                    // The session is passed by ref because a long power loss replaces it with a
                    // new session and new builders.
                    case EventCodes.InternalTimestamp:
                        {
                            this.ParseInternalTimeStamp(udfDownload, ref session, eventEnumerator, ref histogramBuilder, ref summaryBuilder);
                            break;
                        }
                        
                    case EventCodes.TimeUpdatePeriodic:
                        {
                            // A periodic time update moves the session clock forward by a fixed
                            // 1020 minutes. It carries no payload.
                            ParseTimeRollover(session);
                            break;
                        }

                    case EventCodes.StateTransition:
                    case EventCodes.ErrorTransition:
                    case EventCodes.StartTransition:
                    case EventCodes.CheckStartTransition:
                    case EventCodes.ConnectTransition:
                    case EventCodes.ConnectedTransition:
                        {
                            // The leak and breathing flags go in by ref so that stop and
                            // disconnect transitions can close any open runs first.
                            ParseTransition(xpapEvent, session, eventEnumerator, summaryBuilder, ref activeVarBreathing, ref activeLargeLeak);
                            break;
                        }

                    case EventCodes.Humidifier:
                    case EventCodes.FlexSetting:
                    case EventCodes.Cmode:
                        {
                            ParseComfortSetting(xpapEvent, session, eventEnumerator, summaryBuilder);
                            break;
                        }

                    // A mode change in the middle of a session ends the session and opens a
                    // split-night session from that point.
                    case EventCodes.TherapyMode:
                        {
                            bool hasModeChanged = false;
                            TherapyModes newTherapyMode;
                            // The mode parser may look ahead at the next ComfortType record
                            // without consuming it.
                            ParseTherapyMode(session, eventEnumerator, out hasModeChanged, out newTherapyMode);

                            // A mode change is reported only when the session already had a known
                            // mode. The first mode seen is just stored.
                            if (hasModeChanged)
                            {
                                // The session has been completed, so let's save it.
                                SessionComplete(udfDownload, session, histogramBuilder, summaryBuilder);

                                // Compute the start time of the new session.
                                TimeSpan splitNightRelativeTime = session.LastEventRelativeTime +
                                                                  TimeSpan.FromSeconds(xpapEvent.RelativeTime);

                                // The new session starts at the absolute time of the mode event.
                                // For example, with a start of 22:00, a last event at +2h and a
                                // relative time of 30 s, the new session starts at 00:00:30.
                                DateTime splitNightSessionStartTime = session.SessionStartTime +
                                                                      splitNightRelativeTime;

                                // Start a new session
                                session = CreateNewSession(splitNightSessionStartTime, udfDownload.DataSource);
                                session.TherapyMode = newTherapyMode;
                                session.StartCondition = SessionStartConditions.SplitNight;
                                // Fresh builders are used so that no statistics carry over from
                                // the session before the split.
                                histogramBuilder = new XpapFamilyFC0andFC1HistogramBuilder(session.SessionStartTime, session.TherapyMode);

                                summaryBuilder = new XpapFamilyFC0andFC1SummaryBuilder();
                                summaryBuilder.SetModeInitialize(newTherapyMode);
                            }
                            else
                            {
                                // Check if summary builder has been initialized by this point, if not set initial mode.
                                if (!summaryBuilder.Initialized)
                                {
                                    // SetModeInitialize is only called here if a comfort-type
                                    // event has not already initialised the builder. This keeps a
                                    // flex-adjusted mode from being overwritten.
                                    summaryBuilder.SetModeInitialize(session.TherapyMode);
                                }

                                // Make sure a histogram builder exists once the mode is known.
                                if (histogramBuilder == null)
                                {
                                    histogramBuilder = new XpapFamilyFC0andFC1HistogramBuilder(session.SessionStartTime, session.TherapyMode);
                                }
                            }

                            break;
                        }

                    case EventCodes.Cpap:
                    case EventCodes.Ipap:
                    case EventCodes.Epap:
                        {
                            // This is a fixed-pressure setting. It also places a synthetic
                            // pressure change 30 seconds later.
                            ParseNonAutoPressureSetting(xpapEvent, session, eventEnumerator, histogramBuilder, summaryBuilder);
                            break;
                        }

                    case EventCodes.MinAutoCpap:
                    case EventCodes.MaxAutoCpap:
                    case EventCodes.MinAutoEpap:
                    case EventCodes.MaxAutoIpap:
                    case EventCodes.IPressureAssistMax:
                    case EventCodes.IPressureAssistMin:
                        {
                            // Auto pressure limits update settings and the summary only. They do
                            // not change the histogram pressures.
                            ParseAutoPressureSetting(xpapEvent, session, eventEnumerator, summaryBuilder);
                            break;
                        }

                    case EventCodes.VpapStPressureAssistMaxLegacy:
                    case EventCodes.VpapStPressureAssistMinLegacy:
                        {
                            // Legacy pressure-assist records are consumed and dropped. Their
                            // values appear again in the newer setting events.
                            ParseSplitNight(xpapEvent, eventEnumerator);
                            break;
                        }

                    case EventCodes.ComplianceToggle:
                        {
                            // Autodata (compliance toggle) records carry the breathing events,
                            // leak values and pressure changes, grouped into 30-second intervals.
                            ParseSuperComplianceTherapyData(xpapEvent, session, eventEnumerator, histogramBuilder,
                                                             summaryBuilder, ref activeLargeLeak, ref activeVarBreathing);
                            break;
                        }

                    case EventCodes.ApneaTimeOverThreshold:
                        {
                            // The three bytes hold time spent in apnea, variable breathing and
                            // large leak. Each unit is 6 seconds.
                            ParseSuperComplianceDurationUpdate(xpapEvent, session, eventEnumerator, summaryBuilder);
                            break;
                        }

                    case EventCodes.ComfortType:
                        {
                            ParseComfortTypeData(session, eventEnumerator, summaryBuilder);
                            break;
                        }
                        
                    default:
                        // Unknown event codes are skipped using their declared length. This keeps
                        // the stream aligned when new codes appear.
                        eventEnumerator.TryMove(xpapEvent.EventLength - eventRecordOverhead);
                        break;
                }

            } while (this.MoveNextXpapEvent(xpapEvent, eventEnumerator));

            // The last open session is always closed when the stream ends, including a split
            // session that has only just been created.
            SessionComplete(udfDownload, session, histogramBuilder, summaryBuilder);
        }// end method AddTherapySessionToDownload

        /// <summary>
        ///  Look for any missing autodata events from the last modified autodata.  For 
        ///  Variable breathing and large leak, a "HR" flag is encoded without a count
        ///  Since repeated data is omitted, we have to apply events over each 30 second
        ///  interval to match the Supercompliance vendor output.  
        /// 
        /// If the time between the last episode of large leak and this update is more 
        /// than 30 seconds, this indiates a gap during which the large leak or variable
        /// breathing was present.  To match the vendor output, any time of detected 
        /// variable breathing/ large leak, we insert a startevent.
        /// </summary>
        /// <param name="variableBreathing">whether to sort variable breathing events</param>
        /// <param name="relTime">The end time for the missing events</param>
        /// <param name="session">The therapy session we're working on</param>
        private void CatchUpEventActivity(bool variableBreathing, TimeSpan relTime, TherapySession session)
        {
            // Fill in one start event every 30 seconds from the last inserted start up to relTime.
            // For example, with the last insertion at 60 s and relTime 150 s, starts are added at
            // 60 and 90. 120 is not added, because 120 + 30 is not below 150.
            if (variableBreathing && relTime > TimeSpan.FromSeconds(30) && this.lastVarBreathingInsertion < relTime)
            {
                while (this.lastVarBreathingInsertion + TimeSpan.FromSeconds(30) < relTime)
                {
                    // The first added start is stamped at the last insertion time itself, so an
                    // event is repeated at that time.
                    TherapyEvent newEvent = new TherapyEvent(TherapyEventType.VariableBreathingStart, this.lastVarBreathingInsertion);

                    // These are back-filled events, so they must not move the session clock
                    // forward.
                    session.AddWithoutAdjustingRelativeTime(newEvent);

                    // The insertion marker moves forward each time, so a second catch-up for the
                    // same run does not repeat the events.
                    this.lastVarBreathingInsertion += TimeSpan.FromSeconds(30);
                }
            }

            // Large leak uses the same 30-second catch-up as variable breathing, but with its own
            // marker.
            if (!variableBreathing && relTime > TimeSpan.FromSeconds(30) && this.lastLargeLeakInsertion < relTime)
            {
                while (this.lastLargeLeakInsertion + TimeSpan.FromSeconds(30) < relTime)
                {
                    TherapyEvent newEvent = new TherapyEvent(TherapyEventType.LargeLeakStart, this.lastLargeLeakInsertion);

                    session.AddWithoutAdjustingRelativeTime(newEvent);

                    this.lastLargeLeakInsertion += TimeSpan.FromSeconds(30);
                }
            }
        }

        /// <summary>
        /// Parses the comfort type data.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <param name="summaryBuilder">The summary builder.</param>
        private static void ParseComfortTypeData(TherapySession session, DataEnumerator eventEnumerator, XpapFamilyFC0andFC1SummaryBuilder summaryBuilder)
        {
            // The payload is one comfort-type byte. The current mode is refined with it, for
            // example CPAP with Flex becomes CpapWithFlex.
            eventEnumerator.TryMoveNext();

            ComfortType comfortType = (ComfortType)eventEnumerator.CurrentByte;

            session.TherapyMode = GetTherapyModeWithFlex(comfortType, session.TherapyMode);
            // This initialises or re-initialises the summary with the mode after the comfort type
            // has been applied.
            summaryBuilder.SetModeInitialize(session.TherapyMode);
        }

        /// <summary>
        /// Helper method to create new session to prevent code duplication.
        /// </summary>
        /// <param name="start">Session start time stamp.</param>
        /// <param name="dataSource">Source of the data.</param>
        /// <returns>New therapy session.</returns>
        private static TherapySession CreateNewSession(DateTime start, DeviceDataSource dataSource)
        {
            // A new session keeps the default therapy mode. The caller sets the mode or leaves it
            // to a later TherapyMode event.
            TherapySession session = new TherapySession(start)
            {
                DataSource = dataSource
            };
            
            // The returned session has no events yet. Callers add connect events or rely on later
            // records for them.
            return session;
        }

        /// <summary>
        /// Sessions the complete.
        /// </summary>
        /// <param name="udfDownload">UDF download to which to add contained data.</param>
        /// <param name="completedSession">The completed session.</param>
        /// <param name="histogramBuilder">The histogram builder.</param>
        /// <param name="summaryBuilder">The summary builder.</param>
        private static void SessionComplete(
            UDFDownload udfDownload,
            TherapySession completedSession,
            UDFHistogramBuilder histogramBuilder,
            XpapFamilyFC0andFC1SummaryBuilder summaryBuilder)
        {
            // a "disconnect" state change is added ONLY IF
            //  -- the last event is a state change, and
            //  -- that state change is not a disconnect
            if (completedSession.EventLog.Count > 0 &&
                completedSession.EventLog[
                completedSession.EventLog.Count - 1] is StateChangeEvent &&
                ((StateChangeEvent)completedSession.EventLog[completedSession.EventLog.Count - 1])
                .Type != StateChangeEventType.Disconnect)
            {
                // This closes an open state so that every completed session whose last event is a
                // state change ends in a disconnect. An empty log is left without a disconnect.
                completedSession.AddEvent(new
                    StateChangeEvent(StateChangeEventType.Disconnect,
                                    completedSession.LastEventRelativeTime));
            }

            // The duration is the time of the last event, so an event without a disconnect still
            // sets the session length.
            completedSession.Duration = completedSession.LastEventRelativeTime;

            if (null != histogramBuilder)
            {
                // Statistics are attached only for summary-run sessions. Detailed playback
                // sessions keep events only.
                if (completedSession.DataSource == DeviceDataSource.PlaybackRun)
                {
                    completedSession.AddStatistics(histogramBuilder.PressureHistogram);
                    // A connection still open at the end of the session is closed at its last event.
                    summaryBuilder.SetConnectEnd(completedSession.LastEventRelativeTime);
                    completedSession.AddStatistics(summaryBuilder.CompleteSummary());
                }
            }

            // Every session is added, even one with no statistics.
            udfDownload.AddSession(completedSession);
        }

        /// <summary>
        /// Parses the internal time stamp event.
        /// </summary>
        /// <param name="udfDownload">UDF download.</param>
        /// <param name="session">The session.</param>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <param name="histogramBuilder">The histogram builder.</param>
        /// <param name="summaryBuilder">The summary builder.</param>
        private void ParseInternalTimeStamp(UDFDownload udfDownload, ref TherapySession session,
            DataEnumerator eventEnumerator, ref UDFHistogramBuilder histogramBuilder, ref XpapFamilyFC0andFC1SummaryBuilder summaryBuilder)
        {
            // MoveNext is used here instead of TryMoveNext. Its result is ignored, so a short
            // buffer is left to the four-byte read.
            eventEnumerator.MoveNext();
            uint unixTime = this.parsingUtility.TryFourByte(eventEnumerator);
            DateTime timeStamp = Conversions.CtimeStructureToDateTime(unixTime);
            // This is the absolute time of the newest event. It is used to spot clocks that step
            // backwards.
            DateTime lastEventTime = session.SessionStartTime + session.LastEventRelativeTime;

            // Check for possible power loss, but 
            // check if timestamp is before last event timestamp, we need
            // to stop adjusting if so because ambulatory devices can get here.
            if(this.IsPowerLoss(eventEnumerator))
            {
                // assume no timestamp moved
                if(lastEventTime > timeStamp)
                {
                    // A timestamp before the last event is clamped to the last event, so relative
                    // times never go negative.
                    timeStamp = lastEventTime;
                }

                // This must run before the split check, so that the disconnect is recorded in the
                // session being closed.
                this.ParsePowerLoss(session, timeStamp, summaryBuilder, eventEnumerator);

                // Move to the timestamp event that follows the power down
                XpapEventHeader conpliEvent = new XpapEventHeader();
                // The enumerator steps over the header of the timestamp that follows the
                // power-down. IsPowerLoss already confirmed that it is there.
                this.MoveNextXpapEvent(conpliEvent, eventEnumerator);

                // Now read the timestamp
                eventEnumerator.MoveNext();
                unixTime = this.parsingUtility.TryFourByte(eventEnumerator);
                timeStamp = Conversions.CtimeStructureToDateTime(unixTime);

                // Ignore timestamp again, check if timestamp is moved
                if(lastEventTime > timeStamp)
                {
                    // The power-up timestamp is clamped the same way as the power-down one.
                    timeStamp = lastEventTime;
                }

                // Check if enough time has passed between events to split the session
                double difference = (timeStamp - lastEventTime).TotalSeconds;

                // For example, with the last event at 23:00:00 and power-up at 23:59:59, the
                // difference is 3599 s and the session continues. At 00:00:00 it is 3600 s and the
                // session splits.
                if(difference > MaxTimeBetweenSessionsSeconds)
                {
                    // The old session is closed with its own builders before the references are
                    // replaced.
                    SessionComplete(udfDownload, session, histogramBuilder, summaryBuilder);

                    session = CreateNewSession(timeStamp, udfDownload.DataSource);

                    // This new session has start condition of recovery time. 
                    session.StartCondition = SessionStartConditions.RecoveryTime;
                    // The histogram builder is left null, because a new histogram is only created
                    // once a TherapyMode event sets the mode.
                    histogramBuilder = null; // No builder until mode is determined.
                    summaryBuilder = new XpapFamilyFC0andFC1SummaryBuilder();
                }

                // Skip preceding start event
                this.MoveNextXpapEvent(conpliEvent, eventEnumerator);

                // Add Connected and session start events
                session.AddEvent(new StateChangeEvent(
                    StateChangeEventType.Connect,
                    timeStamp - session.SessionStartTime));

                // Both events use the same time. For a split session this is relative time zero.
                session.AddEvent(new StateChangeEvent(
                    StateChangeEventType.Connected,
                    timeStamp - session.SessionStartTime));

                // We should have a start event that will mark connected time.
                summaryBuilder.SetConnectStart(session.LastEventRelativeTime);
            }
            else
            {
                // Adjust session internal time stamp only of need be
                session.AdjustLastEventTime(timeStamp - lastEventTime);
            }
        }// end method ParseInternalTimeStamp        
        
        /// <summary>
        /// Parses the power loss.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="internalTimeStampTime">The internal time stamp time.</param>
        /// <param name="summaryBuilder">The summary builder.</param>
        /// <param name="eventEnumerator">The event enumerator.</param>
        private void ParsePowerLoss(
            TherapySession session, DateTime internalTimeStampTime,
            XpapFamilyFC0andFC1SummaryBuilder summaryBuilder, DataEnumerator eventEnumerator)
        {
            // Also update power loss event times where needed - this needs to be
            // after power loss ONLY.  And done before possible split night or
            // powerup additional events.  This is done because although a split
            // night occurred during power down, old vendor summary does not have
            // a split night event.

            XpapEventHeader conpliEvent = new XpapEventHeader();

            // If next event is a stop event, adjust power down time
            if (this.MoveNextXpapEvent(conpliEvent, eventEnumerator) &&
                conpliEvent.EventCode == EventCodes.ErrorTransition)
            {
                // Advance the enumerator to get the next byte, a byte
                // of which is the stop condition.
                eventEnumerator.TryMoveNext();

                // The stop-condition byte has been consumed. The stop condition is forced to power
                // loss whatever that byte held.
                session.StopCondition = SessionStopConditions.StopWithPowerLoss;

                // Events logged after the power-down time are pulled back to that time. The loop
                // stops at the first event not after it and never touches index 0.
                if (internalTimeStampTime < session.SessionStartTime + session.EventLog[session.EventLog.Count - 1].EventRelativeTime)
                {
                    // Determine the needed adjustment and apply it.
                    TimeSpan timeStampAdjustment = internalTimeStampTime - session.SessionStartTime;

                    // The loop walks backwards from the newest event, so it only rewrites the
                    // trailing events that come later than the timestamp.
                    for (int i = session.EventLog.Count - 1; i > 0; i--)
                    {
                        if (internalTimeStampTime >=
                            session.SessionStartTime + session.EventLog[i].EventRelativeTime)
                        {
                            break;
                        }

                        // timeStampAdjustment is already relative to the session start. Events are
                        // set to that time, not shifted by it.
                        session.EventLog[i].EventRelativeTime = timeStampAdjustment;
                    }
                }

                // All good? Add a disconnect state change event to indicate the power cut.
                session.AddEvent(new StateChangeEvent(StateChangeEventType.Disconnect, DeviceEvent.CalcRelativeTime(session.SessionStartTime, internalTimeStampTime)));

                // Drop this point as connected time end in summaryBuilder
                summaryBuilder.SetConnectEnd(session.LastEventRelativeTime);
            }
        }// end method ParsePowerLoss

        /// <summary>
        /// Determines whether [is power loss] [the specified event enumerator].
        /// </summary>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <returns>true if power loss</returns>
        private bool IsPowerLoss(DataEnumerator eventEnumerator)
        {
            // Peeking starts from the current position, so the main enumerator does not move.
            eventEnumerator.SetPeekToCurrent();
            XpapEventHeader conpliEvent = new XpapEventHeader();

            // If next event is a stop event at the same time, check for the
            // sequence of events that follows a power loss
            if (this.PeekNextXpapEvent(conpliEvent, eventEnumerator))
            {
                // A power loss is recognised only from the sequence: stop at relative time 0, a
                // power-loss stop condition, an internal timestamp, then a connect transition.
                if (conpliEvent.EventCode == EventCodes.ErrorTransition && conpliEvent.RelativeTime == 0)
                {
                    if (!eventEnumerator.PeekMoveNext())
                    {
                        return false; // can't find a stop condition, must be regular tsdesign file.
                    }

                    // This is the stop-condition byte that follows the stop header.
                    byte eventCode = eventEnumerator.PeekCurrent;
                    
                    // there are stop condition events, if they're power loss then we need to check for another event
                    if (MapStopCondition(eventCode) == SessionStopConditions.StopWithPowerLoss)
                    {
                        if (this.PeekNextXpapEvent(conpliEvent, eventEnumerator) &&
                            (conpliEvent.EventCode == EventCodes.InternalTimestamp))
                        {
                            // Skip over the timestamp value.
                            if (!eventEnumerator.PeekMove(eventRecordOverhead))
                            {
                                return false; // Not enough data, can't determine so.
                            }

                            if (this.PeekNextXpapEvent(conpliEvent, eventEnumerator) &&
                                (conpliEvent.EventCode == EventCodes.ConnectTransition))
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        } 

        /// <summary>
        /// Parses the time rollover.
        /// </summary>
        /// <param name="session">The session.</param>
        private static void ParseTimeRollover(TherapySession session)
        {
            // Each periodic time update stands for a 1020-minute step of the session clock.
            session.AdjustLastEventTimeByMinutes(1020);
        }

        /// <summary>
        /// Parses the super compliance therapy data.
        /// </summary>
        /// <param name="xpapEvent">The conpli event.</param>
        /// <param name="session">The session.</param>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <param name="histogramBuilder">The histogram builder.</param>
        /// <param name="summaryBuilder">The summary builder.</param>
        /// <param name="activeLargeLeak">if set to <c>true</c> [active large leak]. This is an output parameter. It returns
        /// whether the last autodata interval was active for large leak</param>
        /// <param name="activeVarBreathing">if set to <c>true</c> [active var breathing]. This is an output parameter. It returns
        /// whether the last autodata interval was active for variable breathing</param>
        private void ParseSuperComplianceTherapyData(XpapEventHeader xpapEvent, TherapySession session, DataEnumerator eventEnumerator, UDFHistogramBuilder histogramBuilder, XpapFamilyFC0andFC1SummaryBuilder summaryBuilder, ref bool activeLargeLeak, ref bool activeVarBreathing)
        {
            // The payload has one byte per autodata element. An empty payload adds nothing.
            int autodataElementCount = xpapEvent.EventLength - eventRecordOverhead;
            if (autodataElementCount == 0)
            {
                return;
            }

            List<ElementInterval> groupedAutoData = new List<ElementInterval>();

            // The elements are split into intervals wherever bit 0 toggles.
            ParseAutoDataIntoIntervals(autodataElementCount, groupedAutoData, eventEnumerator);

            int numberOfIntervals = groupedAutoData.Count;

            SortedList<TimeSpan, List<DeviceEvent>> groupedDeviceEventsByTimeSpan = new SortedList<TimeSpan, List<DeviceEvent>>();

            foreach (ElementInterval interval in groupedAutoData)
            {
                // Each interval is placed a number of seconds before the record time. This depends
                // on its position among all the intervals.
                int timeFromLastMessage = (int)(xpapEvent.RelativeTime - interval.SecondsFromEvent(numberOfIntervals));
                TimeSpan relativeTimeSpan = DeviceEvent.CalcRelativeTime(session.LastEventRelativeTime, timeFromLastMessage);
                List<DeviceEvent> eventsForALSpan = this.ParseAutoDataInterval(interval, relativeTimeSpan, session.IsSessionCPaPMode, histogramBuilder, summaryBuilder, ref activeLargeLeak, ref activeVarBreathing, session);
                // SortedList.Add throws on duplicate keys. Two intervals that map to the same
                // relative time would therefore throw.
                groupedDeviceEventsByTimeSpan.Add(relativeTimeSpan, eventsForALSpan);
            }
            // Events are merged into the existing log by time instead of being appended, because
            // intervals can be earlier than events already logged.
            MergeAutoDataIntervalsWithSession(session, groupedDeviceEventsByTimeSpan);
        }

        private static void MergeAutoDataIntervalsWithSession(TherapySession session, SortedList<TimeSpan, List<DeviceEvent>> groupedDeviceEventsByTimeSpan)
        {
            List<DeviceEvent> eventLog = session.EventLog;
            bool sessionTimeUpdated = false;

            // This works backwards from the newest interval and from the end of the log. The
            // insertion index only moves down, so the merge stays sorted.
            int eventLogIndex = eventLog.Count - 1;
            int sessionTimeUpdateIndex = eventLogIndex;

            for (int i = groupedDeviceEventsByTimeSpan.Count - 1; i >= 0; i--)
            {
                TimeSpan polledMessageTimespan = groupedDeviceEventsByTimeSpan.Keys[i];

                for (; sessionTimeUpdateIndex >= 0; sessionTimeUpdateIndex--)
                {
                    // This finds the last logged event at or before the interval time. Ties go
                    // after existing events.
                    if (polledMessageTimespan >= eventLog[sessionTimeUpdateIndex].EventRelativeTime)
                    {
                        break;
                    }
                }

                // Insert at index + 1. If no earlier event exists, the index is -1 and the insert
                // goes at the front.
                eventLog.InsertRange(sessionTimeUpdateIndex + 1, groupedDeviceEventsByTimeSpan.Values[i]);

                // Only the newest interval can be past the end of the log. If it is, the session
                // clock moves forward to it once.
                if (!sessionTimeUpdated && sessionTimeUpdateIndex == eventLogIndex)
                {
                    // update the session relative time if autodata is newer than session
                    session.AdjustLastEventTime(polledMessageTimespan - session.LastEventRelativeTime);
                    sessionTimeUpdated = true;
                }      
            }
        }

        private static void ParseAutoDataIntoIntervals(int numberOfAutoDataElements, List<ElementInterval> intervals, DataEnumerator eventEnumerator)
        {
            // The first element always opens interval 1. Its bit 0 sets the starting toggle state.
            eventEnumerator.TryMoveNext();

            byte xpapEventData = eventEnumerator.CurrentByte;
            bool intervalToggleOn = IntervalToggleOn(xpapEventData);
            byte numberOfIntervals = 1;

            ElementInterval interval = new ElementInterval(numberOfIntervals);
            intervals.Add(interval);
            interval.Add(xpapEventData);

            // i starts at 2 because the first element has already been read. The loop runs until
            // all elements are consumed.
            for (int i = 2; i <= numberOfAutoDataElements; i++)
            {
                eventEnumerator.TryMoveNext();
                xpapEventData = eventEnumerator.CurrentByte;

                if (IntervalIncrease(xpapEventData, ref intervalToggleOn))
                {
                    // Interval numbers start at 1 and go up by one. This numbering feeds
                    // SecondsFromEvent.
                    interval = new ElementInterval(++numberOfIntervals);
                    intervals.Add(interval);
                }

                interval.Add(xpapEventData);
            }
        }

        private List<DeviceEvent> ParseAutoDataInterval(ElementInterval interval, TimeSpan relativeTimeSpan, bool sessionCpapMode, UDFHistogramBuilder histogramBuilder, XpapFamilyFC0andFC1SummaryBuilder summaryBuilder, ref bool activeLargeLeak, ref bool activeVarBreathing, TherapySession session)
        {
            // The first pass counts the pressure changes, so that the second pass can keep only
            // the last one of each kind.
            int statePressureChangesCount = 0;
            int endPressureChangesCount = 0;

            foreach (Element element in interval)
            {
                if (element is Change)
                {
                    Change change = element as Change;

                    if (change.ChangeCode == ChangeCodes.StatePressureChange)
                    {
                        statePressureChangesCount++;
                    }
                    else if (change.ChangeCode == ChangeCodes.EndPressureChange)
                    {
                        endPressureChangesCount++;
                    }
                }
            }

            List<DeviceEvent> deviceEvents = new List<DeviceEvent>();

            // Only the last pressure change of each kind in the interval becomes an event.
            int statePressureChangesSeen = 0;
            int endPressureChangesSeen = 0;

            foreach (Element element in interval)
            {
                // are we an Occurrence (tagged data event)?
                if (element is Occurrence)
                {
                    Occurrence eventOccurrence = element as Occurrence;
                    TherapyEvent newEvent = null;

                    switch (eventOccurrence.Definition)
                    {
                        case OccuranceDefValues.Obs:
                            // Breathing events are stamped 30 seconds before the interval time,
                            // that is, at the start of the interval they were counted in.
                            newEvent = new TherapyEvent(TherapyEventType.ObstructiveApnea, relativeTimeSpan - TimeSpan.FromSeconds(30), eventOccurrence.Data);
                            // The histogram builder is used without a null check. A null builder
                            // throws here.
                            histogramBuilder.IncrementCounter(HistogramCounterTypes.Obstructive, eventOccurrence.Data);
                            summaryBuilder.IncrementNRAHCounter(eventOccurrence.Data);
                            break;

                        case OccuranceDefValues.Cent:
                            newEvent = new TherapyEvent(TherapyEventType.CentralApnea,relativeTimeSpan - TimeSpan.FromSeconds(30), eventOccurrence.Data);
                            histogramBuilder.IncrementCounter(HistogramCounterTypes.Central, eventOccurrence.Data);
                            summaryBuilder.IncrementApneaCounter(eventOccurrence.Data);
                            break;

                        case OccuranceDefValues.HIp:
                            newEvent = new TherapyEvent(TherapyEventType.Hypopnea, relativeTimeSpan - TimeSpan.FromSeconds(30), eventOccurrence.Data);
                            histogramBuilder.IncrementCounter(HistogramCounterTypes.Hypo, eventOccurrence.Data);
                            summaryBuilder.IncrementHypopneaCounter(eventOccurrence.Data);
                            break;

                        case OccuranceDefValues.FL:
                            newEvent = new TherapyEvent(TherapyEventType.ApneaWithFlowLimitation, relativeTimeSpan - TimeSpan.FromSeconds(30), eventOccurrence.Data);
                            histogramBuilder.IncrementCounter(HistogramCounterTypes.FlowLimitation, eventOccurrence.Data);
                            summaryBuilder.IncrementFlowLimitationCounter(eventOccurrence.Data);
                            break;
                        case OccuranceDefValues.LL:
                            // Values above 1 mean large leak is present. It starts a run with a
                            // fixed value of 1. Lower values close an open run after filling in
                            // the missing starts.
                            if (eventOccurrence.Data > 1)
                            {
                                // Next start event would be placed in the middle of existing session.  It will throw off summary computation
                                // because the superComplianceDuration events will be assigned to the wrong sessions.
                                activeLargeLeak = true;
                                newEvent = new TherapyEvent(TherapyEventType.LargeLeakStart, relativeTimeSpan - TimeSpan.FromSeconds(30), 1f);
                                // The interval time is recorded as the start of the catch-up on
                                // the next low reading or transition.
                                this.lastLargeLeakInsertion = relativeTimeSpan;
                            }
                            else if (this.lastLargeLeakInsertion > TimeSpan.Zero)
                            {
                                activeLargeLeak = false;
                                // The catch-up runs before the marker resets, because it needs the
                                // marker as the start point.
                                this.CatchUpEventActivity(false, relativeTimeSpan, session);
                                this.lastLargeLeakInsertion = TimeSpan.Zero;
                            }

                            break;
                        case OccuranceDefValues.UA:
                            newEvent = new TherapyEvent(TherapyEventType.UnknownApnea, relativeTimeSpan - TimeSpan.FromSeconds(30), eventOccurrence.Data);
                            histogramBuilder.IncrementCounter(HistogramCounterTypes.Unknown, eventOccurrence.Data);
                            break;
                        case OccuranceDefValues.VS:
                            newEvent = new TherapyEvent(TherapyEventType.VibratorySnore, relativeTimeSpan - TimeSpan.FromSeconds(30), eventOccurrence.Data);
                            histogramBuilder.IncrementCounter(HistogramCounterTypes.VibratorySnore, eventOccurrence.Data);
                            break;
                        case OccuranceDefValues.ObsApp:
                            newEvent = new TherapyEvent(TherapyEventType.ApneaHypopneaWithVS, relativeTimeSpan - TimeSpan.FromSeconds(30), eventOccurrence.Data);
                            histogramBuilder.IncrementCounter(HistogramCounterTypes.VibratorySnoreApnea, eventOccurrence.Data);
                            summaryBuilder.IncrementSevereSnoreCounter(eventOccurrence.Data);
                            break;
                        case OccuranceDefValues.VB:
                            // Since repeated values are not supported, this event if found needs to
                            // to be inserted into the timeline at every 30 second interval.  This 
                            // is how Vendor summary response does it.  activeVarBreathing needs to 
                            // be persisted across interval boundaries.
                            if (eventOccurrence.Data > 1)
                            {
                                activeVarBreathing = true;
                                // Variable breathing uses the same run logic as large leak, with
                                // its own flag and marker.
                                newEvent = new TherapyEvent(TherapyEventType.VariableBreathingStart, relativeTimeSpan - TimeSpan.FromSeconds(30), 1f);
                                this.lastVarBreathingInsertion = relativeTimeSpan;
                            }
                            else if (this.lastVarBreathingInsertion > TimeSpan.Zero)
                            {
                                activeVarBreathing = false;
                                this.CatchUpEventActivity(true, relativeTimeSpan, session);
                                this.lastVarBreathingInsertion = TimeSpan.Zero;
                            }
                            break;
                        case OccuranceDefValues.RERA:
                            // RERA occurrences are read and produce no event. This is different
                            // from unknown definitions, which throw.
                            break;
                        default:
                            throw new UdfException("Unexpected Occurrence Definition Code in autodata event",
                                UDFParserErrorType.UnknownAutoDataOccurrenceCode, eventOccurrence.Definition);
                    }

                    if (newEvent != null)
                    {
                        deviceEvents.Add(newEvent);
                    }

                    continue;
                }

                // Not an occurrence, ok we must be the other kind
                if (element is Change)
                {
                    Change change = element as Change;
                    switch (change.ChangeCode)
                    {
                        case ChangeCodes.StatePressureChange:
                            {
                                statePressureChangesSeen++;
                                if (statePressureChangesSeen == statePressureChangesCount)
                                {
                                    PressureChangeEvent pressureEvent = new PressureChangeEvent(sessionCpapMode ? PressureChangeEventType.CPAP : PressureChangeEventType.EPAPWithoutIPAP, relativeTimeSpan, change.Pressure);
                                    // A real pressure change at or before the synthetic
                                    // setting-based change replaces it. Only the most recent
                                    // synthetic event is tracked.
                                    if (this.lastArtificialPressureChangeEvent != null && (pressureEvent.EventRelativeTime <= this.lastArtificialPressureChangeEvent.EventRelativeTime))
                                    {
                                        session.EventLog.Remove(this.lastArtificialPressureChangeEvent);
                                        this.lastArtificialPressureChangeEvent = null;
                                    }

                                    deviceEvents.Add(pressureEvent);
                                }

                                // Histogram and titration values take every change, not only the
                                // last one. So each value in the interval passes through the
                                // builders.
                                if (sessionCpapMode)
                                {
                                    histogramBuilder.CpapPressure = change.Pressure;
                                    // In CPAP mode one value sets both the max and min titrated
                                    // CPAP.
                                    summaryBuilder.SetMaxTitratedCpap(change.Pressure);
                                    summaryBuilder.SetMinTitratedCpap(change.Pressure);
                                }
                                else
                                {
                                    histogramBuilder.EpapPressure = change.Pressure;
                                    summaryBuilder.SetMaxTitratedEpap(change.Pressure);
                                }

                                break;
                            }

                        case ChangeCodes.EndPressureChange:
                            {
                                endPressureChangesSeen++;
                                if (endPressureChangesSeen == endPressureChangesCount)
                                {
                                    PressureChangeEvent pressureEvent = new PressureChangeEvent(PressureChangeEventType.IPAP, relativeTimeSpan, change.Pressure);
                                    if (this.lastArtificialPressureChangeEvent != null && (pressureEvent.EventRelativeTime <= this.lastArtificialPressureChangeEvent.EventRelativeTime))
                                    {
                                        session.EventLog.Remove(this.lastArtificialPressureChangeEvent);
                                        this.lastArtificialPressureChangeEvent = null;
                                    }

                                    deviceEvents.Add(pressureEvent);
                                }

                                histogramBuilder.IpapPressure = change.Pressure;
                                summaryBuilder.SetMaxTitratedIpap(change.Pressure);
                                break;
                            }

                        case ChangeCodes.FlowChange:
                            {
                                FlowEvent flowEvent = new FlowEvent(FlowEventType.FlowRateLeakRate, relativeTimeSpan, change.Leak);
                                deviceEvents.Add(flowEvent);

                                // Leak codes 0x0004 and 0x006D have fixed ranges. Any other value
                                // gets ±3. For example, a value of 40 gives the range 37..43.
                                if (0x0004 == change.Leak)
                                {
                                    flowEvent.UDFLeakRangeMax = 7;
                                    flowEvent.UDFLeakRangeMin = 0;
                                }
                                else if (0x006D == change.Leak)
                                {
                                    flowEvent.UDFLeakRangeMax = 120;
                                    flowEvent.UDFLeakRangeMin = 106;
                                }
                                else
                                {
                                    flowEvent.UDFLeakRangeMax = change.Leak + 3;
                                    flowEvent.UDFLeakRangeMin = change.Leak - 3;
                                }
                                // The maximum leak in the summary uses the top of the range, not
                                // the raw value.
                                summaryBuilder.ConsiderForMaxLeak(flowEvent.UDFLeakRangeMax);

                                break;
                            }
                        default:
                            throw new UdfException("Unexpected Change Code in autodata event",
                                UDFParserErrorType.UnknownAutoDataChangeCode, change.ChangeCode);
                    }
                }
                else
                {
                    throw new UdfException("Unexpected Element type encountered", UDFParserErrorType.InternalParserLogic);
                }
            }

            return deviceEvents;
        }// end method ParseAutoDataInterval

        private static bool IntervalToggleOn(byte element)
        {
            // Bit 0 of each autodata byte is the interval toggle.
            return ((element & 1) == 1);
        }

        private static bool IntervalIncrease(byte element, ref bool intervalOn)
        {
            bool intervalsDone = false;

            if (intervalOn)
            {
                if (!IntervalToggleOn(element))
                {
                    intervalOn = false;
                    // Any change of bit 0, in either direction, starts a new interval.
                    intervalsDone = true;
                }
            }
            else
            {
                if (IntervalToggleOn(element))
                {
                    intervalOn = true;
                    intervalsDone = true; // ready for next set after this completes
                }
            }

            return intervalsDone;
        }


        /// <summary>
        /// Parses the super compliance duration update.
        /// </summary>
        /// <param name="xpapEvent">The conpli event.</param>
        /// <param name="session">The session.</param>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <param name="summaryBuilder">The summary builder.</param>
        private static void ParseSuperComplianceDurationUpdate(XpapEventHeader xpapEvent, TherapySession session, DataEnumerator eventEnumerator, XpapFamilyFC0andFC1SummaryBuilder summaryBuilder)
        {
            eventEnumerator.TryMoveNext();
            byte timeAtApneaByte = eventEnumerator.CurrentByte;
            eventEnumerator.TryMoveNext();
            byte timeAtVarBreathingByte = eventEnumerator.CurrentByte;
            eventEnumerator.TryMoveNext();
            byte timeAtLargeLeakByte = eventEnumerator.CurrentByte;

            // Each byte counts 6-second units. For example, 10 gives 60 seconds. Only the apnea
            // entry moves the clock by the record time. The other two use offset 0 and so share
            // its time.
            TimeAtEvent apneaEvent = new TimeAtEvent(EventTimeAtTypes.ApneaTime, DeviceEvent.CalcRelativeTime(session.LastEventRelativeTime, xpapEvent.RelativeTime), timeAtApneaByte * 6);
            session.AddEvent(apneaEvent);
            summaryBuilder.IncrementTimeInApnea(apneaEvent.TimeAt);

            TimeAtEvent varBreathingEvent = new TimeAtEvent(EventTimeAtTypes.VariableBreathingTime, DeviceEvent.CalcRelativeTime(session.LastEventRelativeTime, 0), timeAtVarBreathingByte * 6);
            session.AddEvent(varBreathingEvent);
            summaryBuilder.IncrementTimeOfVarBreathing(varBreathingEvent.TimeAt);

            TimeAtEvent largeLeakEvent = new TimeAtEvent(EventTimeAtTypes.LargeLeakTime, DeviceEvent.CalcRelativeTime(session.LastEventRelativeTime, 0), timeAtLargeLeakByte * 6);
            session.AddEvent(largeLeakEvent);
            summaryBuilder.IncrementTimeOfLargeLeak(largeLeakEvent.TimeAt);
        }

        /// <summary>
        /// Parses the split night event.
        /// </summary>
        /// <param name="xpapEvent">The conpli event.</param>
        /// <param name="eventEnumerator">The event enumerator.</param>
        private static void ParseSplitNight(XpapEventHeader xpapEvent, DataEnumerator eventEnumerator)
        {
            switch (xpapEvent.EventCode)
            {
                case EventCodes.VpapStPressureAssistMaxLegacy:
                        // Disregard old split night events because their content is repeated in the
                        // new PAMax settings.
                        eventEnumerator.TryMoveNext();

                        break;
                case EventCodes.VpapStPressureAssistMinLegacy:
                        eventEnumerator.TryMoveNext();

                        break;
            }
        }

        /// <summary>
        /// Parses the non auto pressure setting.
        /// </summary>
        /// <param name="xpapEvent">The conpli event.</param>
        /// <param name="session">The session.</param>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <param name="histogramBuilder">The histogram builder.</param>
        /// <param name="summaryBuilder">The summary builder.</param>
        private void ParseNonAutoPressureSetting(XpapEventHeader xpapEvent, TherapySession session, DataEnumerator eventEnumerator, UDFHistogramBuilder histogramBuilder, XpapFamilyFC0andFC1SummaryBuilder summaryBuilder)
        {
            eventEnumerator.TryMoveNext();
            // The pressure is two bytes in hundredths. For example, 1050 gives 10.5.
            uint pressure = this.parsingUtility.TryTwoByte(eventEnumerator);
            float pressureValue = pressure * 0.01f;
            // An event code outside these three leaves both types as Invalid.
            PressureChangeEventType pressureEventSetting = PressureChangeEventType.Invalid;
            SettingsChangeEventType udfSettingEvent = SettingsChangeEventType.Invalid;

            switch (xpapEvent.EventCode)
            {
                case EventCodes.Cpap:
                    {
                        udfSettingEvent = SettingsChangeEventType.NonAutoCPAP;
                        pressureEventSetting = PressureChangeEventType.CPAP;
                        // The histogram builder takes the rounded whole value, for example 10.5
                        // rounds to 10 (banker's rounding). The summary keeps the float.
                        histogramBuilder.CpapPressure = (int)Math.Round(pressureValue);
                        summaryBuilder.SetCpapSetting(pressureValue);
                        break;
                    }
                case EventCodes.Ipap:
                    {
                        udfSettingEvent = SettingsChangeEventType.NonAutoIPAP;
                        pressureEventSetting = PressureChangeEventType.IPAP;
                        histogramBuilder.IpapPressure = (int)Math.Round(pressureValue);
                        summaryBuilder.SetIpapSetting(pressureValue);
                        break;
                    }
                case EventCodes.Epap:
                    {
                        udfSettingEvent = SettingsChangeEventType.NonAutoEPAP;
                        pressureEventSetting = PressureChangeEventType.EPAPWithoutIPAP;
                        histogramBuilder.EpapPressure = (int)Math.Round(pressureValue);
                        summaryBuilder.SetEpapSetting(pressureValue);
                        break;
                    }
            }

            SettingsChangeEvent settingEvent = new SettingsChangeEvent(udfSettingEvent, DeviceEvent.CalcRelativeTime(session.LastEventRelativeTime, xpapEvent.RelativeTime), pressureValue);
            session.AddEvent(settingEvent);

            // The synthetic pressure change is placed 30 seconds after the setting, without moving
            // the clock. It is kept so that a later real autodata change can replace it.
            PressureChangeEvent newEvent = new PressureChangeEvent(pressureEventSetting, session.LastEventRelativeTime + TimeSpan.FromSeconds(30), pressureValue);
            session.AddWithoutAdjustingRelativeTime(newEvent);
            this.lastArtificialPressureChangeEvent = newEvent;
        }// end method ParseNonAutoPressureSetting

        /// <summary>
        /// Parses the auto pressure setting.
        /// </summary>
        /// <param name="xpapEvent">The conpli event.</param>
        /// <param name="session">The session.</param>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <param name="summaryBuilder">The summary builder.</param>
        private void ParseAutoPressureSetting(XpapEventHeader xpapEvent, TherapySession session, DataEnumerator eventEnumerator, XpapFamilyFC0andFC1SummaryBuilder summaryBuilder)
        {
            eventEnumerator.TryMoveNext();
            uint pressure = this.parsingUtility.TryTwoByte(eventEnumerator);
            // Auto limits are in hundredths, the same as fixed pressures.
            float pressureValue = pressure * 0.01f;
            SettingsChangeEventType udfSettingEvent = SettingsChangeEventType.Invalid;
            switch (xpapEvent.EventCode)
            {
                case EventCodes.MinAutoCpap:
                    udfSettingEvent = SettingsChangeEventType.AutoMinCPAP;
                    summaryBuilder.SetMinCpapSetting(pressureValue);
                    break;
                case EventCodes.MaxAutoCpap:
                    udfSettingEvent = SettingsChangeEventType.AutoMaxCPAP;
                    summaryBuilder.SetMaxCpapSetting(pressureValue);
                    break;
                case EventCodes.MinAutoEpap:
                    udfSettingEvent = SettingsChangeEventType.AutoMinEPAP;
                    summaryBuilder.SetMinEpapSetting(pressureValue);
                    break;
                case EventCodes.MaxAutoIpap:
                    udfSettingEvent = SettingsChangeEventType.AutoMaxIPAP;
                    summaryBuilder.SetMaxIpapSetting(pressureValue);
                    break;
                // Pressure-assist limits create setting events but are not added to the summary.
                case EventCodes.IPressureAssistMax:
                    udfSettingEvent = SettingsChangeEventType.AutoIPAPPressureSupportMax;
                    break;
                case EventCodes.IPressureAssistMin:
                    udfSettingEvent = SettingsChangeEventType.AutoIPAPPressureSupportMin;
                    break;
                default:
                    udfSettingEvent = SettingsChangeEventType.Invalid;
                    break;
            }

            SettingsChangeEvent settingEvent = new SettingsChangeEvent(udfSettingEvent, DeviceEvent.CalcRelativeTime(session.LastEventRelativeTime, xpapEvent.RelativeTime), pressureValue);
            session.AddEvent(settingEvent);
        }// end method ParseAutoPressureSetting

        /// <summary>
        /// Parses the therapy mode.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <param name="modeChange">if set to <c>true</c> [mode change]. This is an output parameter. It returns true if the mode
        /// value has changed from what is current in the session</param>
        /// <param name="newMode">The new mode.</param>
        private void ParseTherapyMode(TherapySession session, DataEnumerator eventEnumerator, out bool modeChange, out TherapyModes newMode)
        {
            modeChange = false;
            newMode = TherapyModes.Unknown;

            eventEnumerator.TryMoveNext();
            byte udfMode = eventEnumerator.CurrentByte;
            TherapyModes parsedMode = TherapyModes.Unknown;

            // Mode codes 5 and 6 are not in numeric order. 5 is AdaptPAP and 6 is
            // AutoAdjustCPAPWithFlex.
            switch (udfMode)
            {
                case 0:
                    parsedMode = TherapyModes.CPAP;
                    break;
                case 1:
                    parsedMode = TherapyModes.CpapLeakComp;
                    break;
                case 2:
                    parsedMode = TherapyModes.CpapWithFlex;
                    break;
                case 3:
                    parsedMode = TherapyModes.CpapLeakcompWithFlex;
                    break;
                case 4:
                    parsedMode = TherapyModes.AutoAdjustCPAP;
                    break;
                case 6:
                    parsedMode = TherapyModes.AutoAdjustCPAPWithFlex;
                    break;
                case 5:
                    parsedMode = TherapyModes.AdaptPAP;
                    break;
                case 7:
                    parsedMode = TherapyModes.AdaptPAPWithFlex;
                    break;
                default:
                    parsedMode = TherapyModes.Unknown;
                    break;
            }

            // We need to check if the next event is FlexSetting, and if so we will use it to arrive at a more 
            // accurate mode
            XpapEventHeader temp = new XpapEventHeader();

            // This looks ahead over the zero-time records that follow, looking for a ComfortType.
            // It stops at the first record with a non-zero relative time. Nothing is consumed.
            while (this.PeekNextXpapEvent(temp, eventEnumerator))
            {
                // The peek skips the payload and lands on its last byte. For a one-byte
                // ComfortType that byte is the value.
                eventEnumerator.PeekMove(temp.EventLength - eventRecordOverhead);

                if (temp.EventCode == EventCodes.ComfortType)
                {
                    ComfortType comfortType = (ComfortType)eventEnumerator.PeekCurrent;
                    parsedMode = GetTherapyModeWithFlex(comfortType, parsedMode);
                    break;
                }

                // bail out if we get a "real" event with non-zero timestamp
                if (temp.RelativeTime > 0)
                {
                    break;
                }
            }

            // Only parse mode if it's the first one we've encountered.
            if (session.TherapyMode == TherapyModes.Unknown)
            {
                session.TherapyMode = parsedMode;
            }
            else
            {
                if (session.TherapyMode != parsedMode)
                {
                    modeChange = true;
                    newMode = parsedMode;
                }
            }
        }// end method ParseTherapyMode

        /// <summary>
        /// Parses the humidifier, flex setting and cmode events.
        /// </summary>
        /// <param name="xpapEvent">The XPAP event.</param>
        /// <param name="session">The session.</param>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <param name="summaryBuilder">The summary builder.</param>
        private static void ParseComfortSetting(XpapEventHeader xpapEvent, TherapySession session, DataEnumerator eventEnumerator, XpapFamilyFC0andFC1SummaryBuilder summaryBuilder)
        {
            eventEnumerator.TryMoveNext();
            byte humidifierOption = eventEnumerator.CurrentByte;

            SettingsChangeEvent humidifierEvent;
            switch (xpapEvent.EventCode)
            {
                case EventCodes.Humidifier:
                    // Need this special case for now when humidifier is off (firmware returns value 255)
                    // for UDF we represent this by 7 what the device LCD shows
                    if (humidifierOption == 0xff)
                    {
                        // The byte 0xFF means the humidifier is off and is stored as setting 7.
                        humidifierOption = 7;
                    }

                    humidifierEvent = new SettingsChangeEvent(SettingsChangeEventType.Humidifier, DeviceEvent.CalcRelativeTime(session.LastEventRelativeTime, xpapEvent.RelativeTime), humidifierOption);
                    session.AddEvent(humidifierEvent);

                    summaryBuilder.SetHumidifierSetting(humidifierOption);
                    break;
                case EventCodes.FlexSetting:
                    // Flex levels outside 1..3 are rejected.
                    if (humidifierOption >= 1 && humidifierOption <= 3)
                    {
                        humidifierEvent = new SettingsChangeEvent(SettingsChangeEventType.Flex, DeviceEvent.CalcRelativeTime(session.LastEventRelativeTime, xpapEvent.RelativeTime), humidifierOption);
                        session.AddEvent(humidifierEvent);

                        summaryBuilder.SetFlexSetting(humidifierOption);
                    }
                    else
                    {
                        throw new UdfException("UDF - Unexpected value", UDFParserErrorType.UnknownEventCode);
                    }
                    break;
                case EventCodes.Cmode:
                    // The comparison with 0 is always true for a byte. Values 0..3 map to 0, 50,
                    // 100 and 150.
                    if (humidifierOption >= 0 && humidifierOption <= 3)
                    {
                        float deviceCModeSetting = 50 * humidifierOption;
                        humidifierEvent = new SettingsChangeEvent(SettingsChangeEventType.Cmode, DeviceEvent.CalcRelativeTime(session.LastEventRelativeTime, xpapEvent.RelativeTime), deviceCModeSetting);
                        session.AddEvent(humidifierEvent);
                    }
                    else
                    {
                        throw new UdfException("UDF - Unexpected value", UDFParserErrorType.UnknownEventCode);
                    }
                    break;
                default:
                    throw new UdfException("UDF - Unexpected value", UDFParserErrorType.UnknownEventCode);
            }// end switch to dispatch on EventCode
        }// end method ParseComfortSetting

        /// <summary>
        /// Parses the questionnaire.
        /// </summary>
        /// <param name="fosq">Post session survey questionnaire.</param>
        /// <param name="udfDownload">UDF download to which to add contained data.</param>
        /// <param name="eventEnumerator">Optional data enumerator.</param>
        private static void ParseFOSQ(FOSQData fosq, UDFDownload udfDownload, DataEnumerator eventEnumerator)
        {
            Question temp = null;

            // move to first byte of data in second two-byte chunk.
            eventEnumerator.TryMoveNext();

            // The first byte is the question count. Answers are packed two per byte, with the
            // odd-numbered question in the high nibble and the even one in the low nibble.
            for (int numQuestions = eventEnumerator.CurrentByte, i = 1; i <= numQuestions; i++)
            {
                temp = new Question();
                temp.QuestionNumber = i;

                if (i % 2 == 1)
                {
                    // move to the next byte, which holds two answers
                    eventEnumerator.TryMoveNext();

                    // Odd questions move to a new byte. Even questions reuse the current byte. For
                    // example, for byte 0x35, question 1 is 3 and question 2 is 5.
                    temp.Answer = (byte)(eventEnumerator.CurrentByte >> 4);
                }
                else
                {
                    temp.Answer = (byte)(eventEnumerator.CurrentByte & 0x0f);
                }
                fosq.Questions.Add(temp);
            }

            // The questionnaire is added even when the count is zero.
            udfDownload.AddQuestionnaire(fosq);
        }// end method ParseFOSQ

        /// <summary>
        /// Parses the transition.
        /// </summary>
        /// <param name="xpapEvent">The conpli event.</param>
        /// <param name="session">The session.</param>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <param name="summaryBuilder">The summary builder.</param>
        /// <param name="activeVariableBreathing">if set to <c>true</c> [active variable breathing].</param>
        /// <param name="activeLargeLeak">if set to <c>true</c> [active large leak].</param>
        private void ParseTransition(XpapEventHeader xpapEvent, TherapySession session, DataEnumerator eventEnumerator, XpapFamilyFC0andFC1SummaryBuilder summaryBuilder, ref bool activeVariableBreathing, ref bool activeLargeLeak)
        {
            StateChangeEvent transition = null;

            switch (xpapEvent.EventCode)
            {
                case EventCodes.StateTransition:
                {
                    // advance the enumerator to get the next byte, which is the start condition.
                    eventEnumerator.TryMoveNext();
                    byte startCondition = eventEnumerator.CurrentByte;
                    // The start condition byte is mapped. Unknown values become StartUnrecognized.
                    session.StartCondition = MapStartCondition(startCondition);

                    TimeSpan relativeTimeSpan = DeviceEvent.CalcRelativeTime(session.LastEventRelativeTime, xpapEvent.RelativeTime);

                    // all good? add "connect" and "connected" transitions.
                    transition = new StateChangeEvent(StateChangeEventType.Connect, relativeTimeSpan);
                    session.AddEvent(transition);

                    StateChangeEvent connectedTransition = new StateChangeEvent(StateChangeEventType.Connected, relativeTimeSpan);
                    session.AddEvent(connectedTransition);
                    summaryBuilder.SetConnectStart(transition.EventRelativeTime);
                }
                break;
                case EventCodes.ErrorTransition:
                {
                    // Open leak or breathing runs are filled in up to the stop time before the
                    // disconnect is logged.
                    if (activeLargeLeak)
                    {
                        this.CatchUpEventActivity(false, DeviceEvent.CalcRelativeTime(session.LastEventRelativeTime, xpapEvent.RelativeTime), session);
                        activeLargeLeak = false;
                    }
                    if (activeVariableBreathing)
                    {
                        this.CatchUpEventActivity(true, DeviceEvent.CalcRelativeTime(session.LastEventRelativeTime, xpapEvent.RelativeTime), session);
                        activeVariableBreathing = false;
                    }

                    // advance the enumerator to get the next byte, which is the end condition.
                    eventEnumerator.TryMoveNext();
                    byte stopCondition = eventEnumerator.CurrentByte;

                    session.StopCondition = MapStopCondition(stopCondition);

                    transition = new StateChangeEvent(StateChangeEventType.Disconnect, DeviceEvent.CalcRelativeTime(session.LastEventRelativeTime, xpapEvent.RelativeTime));
                    session.AddEvent(transition);
                    summaryBuilder.SetConnectEnd(transition.EventRelativeTime);
                }
                break;
                case EventCodes.StartTransition:
                {
                    // move past parameter change for now.
                    eventEnumerator.TryMove(2);
                    transition = new StateChangeEvent(StateChangeEventType.Ramp, DeviceEvent.CalcRelativeTime(session.LastEventRelativeTime, xpapEvent.RelativeTime));
                    session.AddEvent(transition);
                    summaryBuilder.IncrementRampActivation(1);
                }
                break;
                case EventCodes.CheckStartTransition:
                {
                    transition = new StateChangeEvent(StateChangeEventType.BriefInitial, DeviceEvent.CalcRelativeTime(session.LastEventRelativeTime, xpapEvent.RelativeTime));
                    session.AddEvent(transition);
                    break;
                }

                case EventCodes.ConnectTransition:
                {
                    transition = new StateChangeEvent(StateChangeEventType.Connected, DeviceEvent.CalcRelativeTime(session.LastEventRelativeTime, xpapEvent.RelativeTime));
                    // A connect transition records only Connected. StateTransition records both
                    // Connect and Connected.
                    summaryBuilder.SetConnectStart(transition.EventRelativeTime);
                    session.AddEvent(transition);
                    break;
                }

                case EventCodes.ConnectedTransition:
                {
                    // A disconnection closes open runs the same way as a stop.
                    if (activeLargeLeak)
                    {
                        this.CatchUpEventActivity(false, DeviceEvent.CalcRelativeTime(session.LastEventRelativeTime, xpapEvent.RelativeTime), session);
                        activeLargeLeak = false;
                    }
                    if (activeVariableBreathing)
                    {
                        this.CatchUpEventActivity(true, DeviceEvent.CalcRelativeTime(session.LastEventRelativeTime, xpapEvent.RelativeTime), session);
                        activeVariableBreathing = false;
                    }

                    transition = new StateChangeEvent(StateChangeEventType.Disconnected, DeviceEvent.CalcRelativeTime(session.LastEventRelativeTime, xpapEvent.RelativeTime));
                    summaryBuilder.SetConnectEnd(transition.EventRelativeTime);
                    session.AddEvent(transition);
                    break;
                }
            }
        }// end method ParseTransition

        private static SessionStartConditions MapStartCondition(byte startCondCode)
        {
            SessionStartConditions startCondition = SessionStartConditions.UnknownSessionStartCondition;

            switch (startCondCode)
            {
                case 3:
                    startCondition = SessionStartConditions.ConnectButton;
                    break;
                case 1:
                    startCondition = SessionStartConditions.ModeButton;
                    break;
                case 0:
                    startCondition = SessionStartConditions.RecoveryTime;
                    break;
                case 2:
                    startCondition = SessionStartConditions.CheckStart;
                    break;
                case 4:
                    startCondition = SessionStartConditions.ClearAirway;
                    break;
                default:
                    startCondition = SessionStartConditions.StartUnrecognized;
                    break;
            }

            return startCondition;
        }

        private static SessionStopConditions MapStopCondition(byte stopCondCode)
        {
            SessionStopConditions stopCondition = SessionStopConditions.UnknownSessionStopCondition;
            switch (stopCondCode)
            {
                case 1:
                    stopCondition = SessionStopConditions.StopWithModeButton;
                    break;
                case 2:
                    stopCondition = SessionStopConditions.StopWithConnectButton;
                    break;
                case 3:
                    stopCondition = SessionStopConditions.StopWithMotorOff;
                    break;
                case 0:
                    // Code 0 means power loss. IsPowerLoss relies on this mapping.
                    stopCondition = SessionStopConditions.StopWithPowerLoss;
                    break;
                case 4:
                    stopCondition = SessionStopConditions.MaxPressureCondition;
                    break;
                default:
                    stopCondition = SessionStopConditions.StopUnrecognized;
                    break;
            }

            return stopCondition;
        }

        /// <summary>
        /// Gets the therapy mode with Flex battered in (if applicable)
        /// </summary>
        /// <param name="cType">The comfort type.</param>
        /// <param name="oldMode">The old mode.</param>
        /// <returns>the therapy mode with Flex battered in</returns>
        private static TherapyModes GetTherapyModeWithFlex(ComfortType cType, TherapyModes oldMode)
        {
            TherapyModes ret = oldMode;

            // Only modes without flex can gain flex. Modes that already have flex and Unknown come
            // back unchanged.
            switch (oldMode)
            {
                case TherapyModes.CPAP:
                    if (cType == ComfortType.Flex)
                    {
                        ret = TherapyModes.CpapWithFlex;
                    }

                    break;
                case TherapyModes.CpapLeakComp:
                    if (cType == ComfortType.Flex)
                    {
                        ret = TherapyModes.CpapLeakcompWithFlex;
                    }
                    break;
                case TherapyModes.AutoAdjustCPAP:
                    // Auto CPAP is the only mode that can take the Cmode comfort type.
                    if (cType == ComfortType.CmodeON)
                    {
                        ret = TherapyModes.AutoAdjustCppapWithCmode;
                    }
                    else if (cType == ComfortType.Flex)
                    {
                        ret = TherapyModes.AutoAdjustCPAPWithFlex;
                    }
                    break;
                case TherapyModes.AdaptPAP:
                    if (cType == ComfortType.Flex)
                    {
                        ret = TherapyModes.AdaptPAPWithFlex;
                    }

                    break;
            }

            return ret;
        }

        /// <summary>
        /// Moves to the next event, if any.
        /// </summary>
        /// <param name="xpapEvent">The conpli event.</param>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <returns>
        /// true if has a next event, false if not
        /// </returns>
        private bool MoveNextXpapEvent(XpapEventHeader xpapEvent, DataEnumerator eventEnumerator)
        {
            bool ret = true;

            // False is returned only when no code byte is left. A header cut short after the code
            // byte is still read with Try calls.
            if (!eventEnumerator.MoveNext())
            {
                return false;
            }

            xpapEvent.EventCode = (EventCodes)eventEnumerator.CurrentByte;

            // The length byte includes the 4 header bytes.
            eventEnumerator.TryMoveNext();
            xpapEvent.EventLength = eventEnumerator.CurrentByte;

            // move the enumerator past this one-byte read and into the next two-byte element
            eventEnumerator.TryMoveNext();
            // The relative time is seconds since the previous event, read in the shared byte
            // order.
            xpapEvent.RelativeTime = this.parsingUtility.TryTwoByte(eventEnumerator);

            return ret;
        }// end method MoveNextXpapEvent

        /// <summary>
        /// Peeks to the next event, if any.
        /// </summary>
        /// <param name="xpapEvent">The xpap event.</param>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <returns>true if has a next event, false if not</returns>
        private bool PeekNextXpapEvent(XpapEventHeader xpapEvent, DataEnumerator eventEnumerator)
        {
            bool ret = true;

            // Peek returns false on any missing byte, so a partial header is never reported.
            if (!eventEnumerator.PeekMoveNext())
            {
                return false;
            }

            xpapEvent.EventCode = (EventCodes)eventEnumerator.PeekCurrent;

            if (!eventEnumerator.PeekMoveNext())
            {
                return false;
            }

            xpapEvent.EventLength = eventEnumerator.PeekCurrent;

            if (!eventEnumerator.PeekMoveNext())
            {
                return false;
            }

            byte timeByteOne = eventEnumerator.PeekCurrent;

            if (!eventEnumerator.PeekMoveNext())
            {
                return false;
            }

            byte timeByteTwo = eventEnumerator.PeekCurrent;
            xpapEvent.RelativeTime = this.parsingUtility.TwoByte(timeByteOne, timeByteTwo);

            return ret;
        }// end method PeekNextXpapEvent
    }// end class XpapFamilyFC0andFC1Parser to define parsing logic for a UDF version 1 data chunk.
}// end namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv1
