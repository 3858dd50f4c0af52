/*
 * Converts a decoded therapy session whose readings and episode starts are points in time into a
 * new session whose events carry durations, and rebuilds missing classic statistics for sessions.
 * EpisodicToDurationBasedSession walks the source events in time order. It keeps the latest open
 * pressure reading per type and the latest open leak reading, and each later reading of that kind
 * or a disconnect closes them through Close. Whatever is still open at the end runs to the session
 * duration. Large leak and variable breathing starts are only collected during the walk and are
 * merged into spans by AddEpisodes afterwards. GenerateClassicTrendSummaries replays each
 * session's events through Replay into fresh summary and histogram builders, and the small
 * predicates treat the two spellings of each pressure and connection type alike.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyDataContainers.PTD.Events;
using CalveLin.TherapyParsing.UDF;
using CalveLin.TherapyParsing.UDF.Decoders;
using CalveLin.TherapyParsing.UDF.Decoders.UDFv1;

namespace CalveLin.TherapyParsing.Common.Decoders
{
    /// <summary>
    /// Turns decoded sessions into the duration-based sessions of patient therapy data.
    /// </summary>
    public static class TherapyDeviceDataFactory
    {
        /// <summary>
        /// Builds a new session from one whose events are episodes. A pressure or leak reading
        /// lasts until the next reading of its kind, a disconnect or the end of the session, and
        /// becomes a Cpap, Epap, Ipap or Average event carrying that duration. Each large leak or
        /// variable breathing start covers the given number of seconds, and starts whose spans
        /// touch or overlap become one duration-based event. When the session has no patient
        /// connections, they are made from its connect and disconnect events. The therapy mode
        /// variant and the data source are left to the caller.
        /// </summary>
        /// <param name="session">The decoded session; it is not changed.</param>
        /// <param name="largeLeakSeconds">The seconds each large leak start covers.</param>
        /// <param name="variableBreathingSeconds">The seconds each variable breathing start covers.</param>
        /// <returns>The duration-based session.</returns>
        public static TherapySession EpisodicToDurationBasedSession(TherapySession session, int largeLeakSeconds, int variableBreathingSeconds)
        {
            // The copy takes only the header fields of the source; its events and patient
            // connections are rebuilt below rather than copied from the source's event log.
            var result = new TherapySession(session.SessionStartTime)
            {
                SessionID = session.SessionID,
                TherapyMode = session.TherapyMode,
                StartCondition = session.StartCondition,
                StopCondition = session.StopCondition,
                Duration = session.Duration,
                DeviceSpecificTherapySessionData = session.DeviceSpecificTherapySessionData,
                Prescription = session.Prescription,
                HasPeriodicData = session.HasPeriodicData
            };

            // The existing statistics are carried over; GenerateClassicTrendSummaries rebuilds
            // them only when the summary or the histogram is null.
            result.AddStatistics(session.TherapyDeviceSummary);
            result.AddStatistics(session.PressureHistogram);

            var events = new List<DeviceEvent>();
            // Holds one open reading per pressure type after ToDurationBased has mapped it, so a
            // CPAP reading and a later Cpap reading close each other.
            var openPressures = new Dictionary<PressureChangeEventType, PressureChangeEvent>();
            FlowEvent openLeak = null;
            var largeLeakStarts = new List<TimeSpan>();
            var variableBreathingStarts = new List<TimeSpan>();
            // Set at the first connect, and only when connections are built from events; a second
            // connect before a disconnect does not move it.
            TimeSpan? connectionStart = null;
            // Connections are derived from connect and disconnect events only when the source has
            // none; otherwise the source's connections are copied after the walk.
            bool makeConnections = session.PatientConnections.Count == 0;

            // Time order matters, because each reading is closed by the next reading of its kind;
            // OrderBy is stable, so events with equal times keep their log order.
            foreach (DeviceEvent deviceEvent in session.EventLog.OrderBy(e => e.EventRelativeTime))
            {
                TimeSpan time = deviceEvent.EventRelativeTime;
                var pressureEvent = deviceEvent as PressureChangeEvent;
                var flowEvent = deviceEvent as FlowEvent;
                var therapyEvent = deviceEvent as TherapyEvent;
                var stateEvent = deviceEvent as StateChangeEvent;

                // Example: Cpap 8 at 10 s, then CPAP 9 at 40 s; both map to Cpap, so the first
                // reading is closed with a Duration of 30 s and the second is opened.
                if (pressureEvent != null && IsLevelPressure(pressureEvent.Type))
                {
                    PressureChangeEventType type = ToDurationBased(pressureEvent.Type);
                    PressureChangeEvent open;
                    if (openPressures.TryGetValue(type, out open))
                    {
                        Close(open, time);
                    }

                    // The new event is both kept as open and added to the output, so the later
                    // Close sets the Duration on the very instance in events.
                    openPressures[type] = new PressureChangeEvent(type, time, pressureEvent.Value);
                    events.Add(openPressures[type]);
                }
                else if (flowEvent != null && (flowEvent.Type == FlowEventType.FlowRateLeakRate || flowEvent.Type == FlowEventType.Average))
                {
                    // Both leak kinds share one open slot and both are written out as Average, so
                    // a FlowRateLeakRate reading is closed by the next Average reading and the
                    // reverse.
                    if (openLeak != null)
                    {
                        Close(openLeak, time);
                    }

                    // The leak range is kept because Replay reads UDFLeakRangeMax from Average
                    // events when it looks for the maximum leak.
                    openLeak = new FlowEvent(FlowEventType.Average, time, flowEvent.Value)
                    {
                        UDFLeakRangeMin = flowEvent.UDFLeakRangeMin,
                        UDFLeakRangeMax = flowEvent.UDFLeakRangeMax
                    };
                    events.Add(openLeak);
                }
                else if (therapyEvent != null && therapyEvent.Type == TherapyEventType.LargeLeakStart)
                {
                    // Starts are only collected here; they enter the output later as merged spans,
                    // never as point events.
                    largeLeakStarts.Add(time);
                }
                else if (therapyEvent != null && therapyEvent.Type == TherapyEventType.VariableBreathingStart)
                {
                    variableBreathingStarts.Add(time);
                }
                else
                {
                    // Every other event, including the connect and disconnect events themselves,
                    // passes through unchanged.
                    events.Add(deviceEvent);
                    if (stateEvent != null && IsConnect(stateEvent.Type))
                    {
                        if (makeConnections && connectionStart == null)
                        {
                            connectionStart = time;
                            // StartConnection gets an absolute time, the session start plus the
                            // offset, whereas EndConnection below gets a duration.
                            result.StartConnection(session.SessionStartTime + time);
                        }
                    }
                    else if (stateEvent != null && IsDisconnect(stateEvent.Type))
                    {
                        // A disconnect ends every open reading at its time, and clearing them
                        // makes a reading after a reconnect open fresh instead of spanning the
                        // gap.
                        foreach (PressureChangeEvent open in openPressures.Values)
                        {
                            Close(open, time);
                        }

                        openPressures.Clear();
                        if (openLeak != null)
                        {
                            Close(openLeak, time);
                            openLeak = null;
                        }

                        // Only a connection this method opened is ended; when connections are
                        // copied from the source, connectionStart stays null.
                        if (connectionStart != null)
                        {
                            result.EndConnection(time - connectionStart.Value);
                            connectionStart = null;
                        }
                    }
                }
            }

            // A reading still open runs to the session duration; Close leaves its Duration as it
            // was if the reading starts at or after that point.
            foreach (PressureChangeEvent open in openPressures.Values)
            {
                Close(open, session.Duration);
            }

            if (openLeak != null)
            {
                Close(openLeak, session.Duration);
            }

            // A connection with no disconnect ends at session end; a connect at 5 min in a 60 min
            // session gives 55 min.
            if (connectionStart != null)
            {
                result.EndConnection(session.Duration - connectionStart.Value);
            }

            if (!makeConnections)
            {
                // The source connections are copied in their stored order, each with its own start
                // time and duration.
                foreach (PatientConnection connection in session.PatientConnections)
                {
                    result.StartConnection(connection.ConnectionStart);
                    result.EndConnection(connection.ConnectionDuration);
                }
            }

            // With 60 s per start and starts at 0, 30 and 120 s, the first two merge into one
            // event from 0 s lasting 90 s, and the third gives one lasting 60 s.
            AddEpisodes(events, DurationBasedTherapyEventType.LargeLeak, largeLeakStarts, TimeSpan.FromSeconds(largeLeakSeconds));
            AddEpisodes(events, DurationBasedTherapyEventType.VariableBreathing, variableBreathingStarts, TimeSpan.FromSeconds(variableBreathingSeconds));

            // Sorted again because passed-through events, readings and episodes were appended in
            // different orders.
            foreach (DeviceEvent deviceEvent in events.OrderBy(e => e.EventRelativeTime))
            {
                result.AddEvent(deviceEvent);
            }

            return result;
        }

        /// <summary>
        /// Rebuilds the trend summary and pressure histogram of each session that lacks either,
        /// by replaying its duration-based events through the classic summary and histogram
        /// builders, then fills the pressure and leak figures from the same events. Sessions that
        /// have both are left as they are.
        /// </summary>
        /// <param name="sessions">The converted sessions.</param>
        public static void GenerateClassicTrendSummaries(TherapySessions sessions)
        {
            // Sessions are changed in place.
            foreach (TherapySession session in sessions)
            {
                // A session missing either statistic goes through the full replay below, and both
                // are added again.
                if (session.TherapyDeviceSummary != null && session.PressureHistogram != null)
                {
                    continue;
                }

                var summaryBuilder = new XpapFamilyFC0andFC1SummaryBuilder();
                // The summary builder is given the therapy mode before any event is replayed.
                summaryBuilder.SetModeInitialize(session.TherapyMode);
                var histogramBuilder = new XpapFamilyFC0andFC1HistogramBuilder(session.SessionStartTime, session.TherapyMode);

                // Events are replayed in the order the session holds them.
                foreach (DeviceEvent deviceEvent in session.EventLog)
                {
                    Replay(deviceEvent, summaryBuilder, histogramBuilder);
                }

                session.AddStatistics(histogramBuilder.PressureHistogram);
                session.AddStatistics(summaryBuilder.CompleteSummary());
                // The extractor is given the whole session after both rebuilt statistics have been
                // added to it.
                new XpapFamilyFC0andFC1SummaryPressureExtractor().ExtractPressuredDataToSummary(session);
            }
        }

        /// <summary>
        /// Feeds one event to the builders the way the version 1 parser does while decoding.
        /// </summary>
        private static void Replay(DeviceEvent deviceEvent, XpapFamilyFC0andFC1SummaryBuilder summaryBuilder, UDFHistogramBuilder histogramBuilder)
        {
            // Each event kind is handled in one branch that returns, so an event reaches at most
            // one group of builder calls.
            var stateEvent = deviceEvent as StateChangeEvent;
            if (stateEvent != null)
            {
                if (IsConnect(stateEvent.Type))
                {
                    summaryBuilder.SetConnectStart(stateEvent.EventRelativeTime);
                }
                else if (IsDisconnect(stateEvent.Type))
                {
                    summaryBuilder.SetConnectEnd(stateEvent.EventRelativeTime);
                }
                else if (stateEvent.Type == StateChangeEventType.Ramp)
                {
                    summaryBuilder.IncrementRampActivation(1);
                }

                return;
            }

            // Time amounts are added to the summary totals; other time types are ignored.
            var timeAtEvent = deviceEvent as TimeAtEvent;
            if (timeAtEvent != null)
            {
                switch (timeAtEvent.Type)
                {
                    case EventTimeAtTypes.ApneaTime:
                        summaryBuilder.IncrementTimeInApnea(timeAtEvent.TimeAt);
                        break;
                    case EventTimeAtTypes.VariableBreathingTime:
                        summaryBuilder.IncrementTimeOfVarBreathing(timeAtEvent.TimeAt);
                        break;
                    case EventTimeAtTypes.LargeLeakTime:
                        summaryBuilder.IncrementTimeOfLargeLeak(timeAtEvent.TimeAt);
                        break;
                }

                return;
            }

            var therapyEvent = deviceEvent as TherapyEvent;
            if (therapyEvent != null)
            {
                // The event's Value is taken as a count and cast to uint before it feeds the
                // counters.
                var count = (uint)therapyEvent.Value;
                switch (therapyEvent.Type)
                {
                    case TherapyEventType.ObstructiveApnea:
                        histogramBuilder.IncrementCounter(HistogramCounterTypes.Obstructive, count);
                        summaryBuilder.IncrementNRAHCounter(count);
                        break;
                    case TherapyEventType.CentralApnea:
                        histogramBuilder.IncrementCounter(HistogramCounterTypes.Central, count);
                        summaryBuilder.IncrementApneaCounter(count);
                        break;
                    case TherapyEventType.Hypopnea:
                        histogramBuilder.IncrementCounter(HistogramCounterTypes.Hypo, count);
                        summaryBuilder.IncrementHypopneaCounter(count);
                        break;
                    case TherapyEventType.ApneaWithFlowLimitation:
                        histogramBuilder.IncrementCounter(HistogramCounterTypes.FlowLimitation, count);
                        summaryBuilder.IncrementFlowLimitationCounter(count);
                        break;
                    // Unknown apnea and vibratory snore counts reach only the histogram, not the
                    // summary.
                    case TherapyEventType.UnknownApnea:
                        histogramBuilder.IncrementCounter(HistogramCounterTypes.Unknown, count);
                        break;
                    case TherapyEventType.VibratorySnore:
                        histogramBuilder.IncrementCounter(HistogramCounterTypes.VibratorySnore, count);
                        break;
                    case TherapyEventType.ApneaHypopneaWithVS:
                        histogramBuilder.IncrementCounter(HistogramCounterTypes.VibratorySnoreApnea, count);
                        summaryBuilder.IncrementSevereSnoreCounter(count);
                        break;
                }

                return;
            }

            var settingEvent = deviceEvent as SettingsChangeEvent;
            if (settingEvent != null)
            {
                float value = settingEvent.Value;
                switch (settingEvent.Type)
                {
                    case SettingsChangeEventType.Humidifier:
                        summaryBuilder.SetHumidifierSetting((uint)value);
                        break;
                    case SettingsChangeEventType.Flex:
                        summaryBuilder.SetFlexSetting((uint)value);
                        break;
                    case SettingsChangeEventType.NonAutoCPAP:
                        // Math.Round rounds half to even by default, so a setting of 8.5 gives a
                        // histogram pressure of 8 and 9.5 gives 10, while the summary gets the
                        // unrounded value.
                        histogramBuilder.CpapPressure = (int)Math.Round(value);
                        summaryBuilder.SetCpapSetting(value);
                        break;
                    case SettingsChangeEventType.NonAutoIPAP:
                        histogramBuilder.IpapPressure = (int)Math.Round(value);
                        summaryBuilder.SetIpapSetting(value);
                        break;
                    case SettingsChangeEventType.NonAutoEPAP:
                        histogramBuilder.EpapPressure = (int)Math.Round(value);
                        summaryBuilder.SetEpapSetting(value);
                        break;
                    case SettingsChangeEventType.AutoMinCPAP:
                        summaryBuilder.SetMinCpapSetting(value);
                        break;
                    case SettingsChangeEventType.AutoMaxCPAP:
                        summaryBuilder.SetMaxCpapSetting(value);
                        break;
                    case SettingsChangeEventType.AutoMinEPAP:
                        summaryBuilder.SetMinEpapSetting(value);
                        break;
                    case SettingsChangeEventType.AutoMaxIPAP:
                        summaryBuilder.SetMaxIpapSetting(value);
                        break;
                }

                return;
            }

            var pressureEvent = deviceEvent as PressureChangeEvent;
            if (pressureEvent != null)
            {
                // Only the mixed-case types are matched, which are the ones
                // EpisodicToDurationBasedSession writes out; the upper-case spellings do nothing
                // here.
                var pressure = (int)Math.Round(pressureEvent.Value);
                switch (pressureEvent.Type)
                {
                    case PressureChangeEventType.Cpap:
                        histogramBuilder.CpapPressure = pressure;
                        // One Cpap reading is offered as both a maximum and a minimum titrated
                        // pressure.
                        summaryBuilder.SetMaxTitratedCpap(pressureEvent.Value);
                        summaryBuilder.SetMinTitratedCpap(pressureEvent.Value);
                        break;
                    case PressureChangeEventType.Epap:
                        histogramBuilder.EpapPressure = pressure;
                        summaryBuilder.SetMaxTitratedEpap(pressureEvent.Value);
                        break;
                    case PressureChangeEventType.Ipap:
                        histogramBuilder.IpapPressure = pressure;
                        summaryBuilder.SetMaxTitratedIpap(pressureEvent.Value);
                        break;
                }

                return;
            }

            var flowEvent = deviceEvent as FlowEvent;
            // Only Average leak events count, and they carry the range maximum copied in
            // EpisodicToDurationBasedSession.
            if (flowEvent != null && flowEvent.Type == FlowEventType.Average)
            {
                summaryBuilder.ConsiderForMaxLeak(flowEvent.UDFLeakRangeMax);
            }
        }

        /// <summary>
        /// Adds one duration-based event per run of starts whose spans touch or overlap.
        /// </summary>
        private static void AddEpisodes(List<DeviceEvent> events, DurationBasedTherapyEventType type, List<TimeSpan> starts, TimeSpan span)
        {
            // Sorting lets one forward pass merge the starts; a start exactly at the current end
            // still joins the run, so spans that only touch merge.
            starts.Sort();
            int i = 0;
            while (i < starts.Count)
            {
                TimeSpan start = starts[i];
                TimeSpan end = start + span;
                i++;
                while (i < starts.Count && starts[i] <= end)
                {
                    // The run's end moves to the later of its current end and the new start's end,
                    // so a start inside the run never shortens it.
                    end = starts[i] + span > end ? starts[i] + span : end;
                    i++;
                }

                // The event starts at the first start of the run and lasts until the last end it
                // covers.
                events.Add(new DurationBasedTherapyEvent(type, start, end - start));
            }
        }

        /// <summary>
        /// Ends an open reading at the given time; a reading never gets a negative duration.
        /// </summary>
        private static void Close(DeviceEvent open, TimeSpan end)
        {
            // When end is at or before the reading's start, no Duration is set here, so whatever
            // Duration the event already had stays.
            if (end > open.EventRelativeTime)
            {
                open.Duration = end - open.EventRelativeTime;
            }
        }

        private static bool IsLevelPressure(PressureChangeEventType type)
        {
            // Both the upper-case and the mixed-case spellings count as level pressures.
            return type == PressureChangeEventType.CPAP || type == PressureChangeEventType.EPAPWithoutIPAP || type == PressureChangeEventType.IPAP
                || type == PressureChangeEventType.Cpap || type == PressureChangeEventType.Epap || type == PressureChangeEventType.Ipap;
        }

        private static PressureChangeEventType ToDurationBased(PressureChangeEventType type)
        {
            if (type == PressureChangeEventType.CPAP)
            {
                return PressureChangeEventType.Cpap;
            }

            if (type == PressureChangeEventType.EPAPWithoutIPAP)
            {
                return PressureChangeEventType.Epap;
            }

            // Types other than the three upper-case ones come back unchanged, so Cpap, Epap and
            // Ipap map to themselves.
            return type == PressureChangeEventType.IPAP ? PressureChangeEventType.Ipap : type;
        }

        private static bool IsConnect(StateChangeEventType type)
        {
            // Both spellings of a connection start count as a connect.
            return type == StateChangeEventType.Connect || type == StateChangeEventType.Connected;
        }

        private static bool IsDisconnect(StateChangeEventType type)
        {
            // Both spellings of a connection end count as a disconnect.
            return type == StateChangeEventType.Disconnect || type == StateChangeEventType.Disconnected;
        }
    }
}
