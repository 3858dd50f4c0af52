/*
 * Parses one super-compliance event packet from an AutoSV device into a TherapySession by walking
 * the packet's payload one event at a time with a DataEnumerator. Each event id is looked up in
 * the packet's event dictionary to learn its byte size. It is then handed to a per-event parser
 * that reads its fields, records events and settings on the session, feeds statistics to a shared
 * DreamStationAutoSVSummaryBuilder and returns a RawEvent that is added to packet.RawEvents. Order
 * is checked during the loop against the previous event code and again afterwards: SessionBegin
 * first, then prescription, then alarms, then balanced connect/disconnect groups each followed by
 * pressure and non-pressure statistics, and SessionEnd last. A structural violation throws
 * UdfException, while bytes or events the parser cannot interpret are kept as unparsed data and
 * logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Encore.Logger;
using Encore.Utilities;
using CalveLin.TherapyDataContainers;
using CalveLin.TherapyDataContainers.DataParsing.Common;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyDataContainers.PTD.Events;
using TimeSpan = System.TimeSpan;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv3.Parsers.AutoSV
{
    internal class DreamStationAutoSVSuperComplianceParser : BaseUDFV3SuperComplianceParser
    {
        /// <summary>
        /// Builds the session from the packet's timestamp, then consumes the payload event by
        /// event. Summary statistics reach the session only when SessionEnd is parsed, and any
        /// structural error throws instead of returning a partial session.
        /// </summary>
        internal override TherapySession ParseSuperComplianceEventPacket(UDFv3EventPacket packet)
        {
            DateTime initialDateTime = Conversions.CtimeStructureToDateTime(packet.TimeStamp);

            // The device-specific data object is created here because the begin, end and
            // statistics parsers cast to it and throw NullThingFound if it is missing.
            TherapySession session = new TherapySession(initialDateTime)
                                     {
                                         DeviceSpecificTherapySessionData = new DreamstationAutoSVTherapyData(),
                                         SessionID = packet.SessionID
                                     };

            // One builder instance accumulates statistics across all connection periods and is
            // completed once, at SessionEnd.
            DreamStationAutoSVSummaryBuilder builder = new DreamStationAutoSVSummaryBuilder(session);

            // The enumerator is constructed over the payload range of RawUDFData given by
            // PayloadStart and PayloadLength.
            DataEnumerator eventEnumerator = new DataEnumerator(packet.RawUDFData, packet.PayloadStart, packet.PayloadLength);

            // -1 matches no event code, so it means "no event yet". The adjacency checks below
            // therefore throw if, for example, the prescription event arrives before any
            // SessionBegin.
            AutoSVFC3SuperComplianceEventCodes firstEvent = (AutoSVFC3SuperComplianceEventCodes)(-1);
            AutoSVFC3SuperComplianceEventCodes lastEvent = (AutoSVFC3SuperComplianceEventCodes)(-1);
            // Stays true until the first event has been recorded after the switch. SessionBegin is
            // accepted only while it is true, so a SessionBegin anywhere but first throws.
            bool firstEventSet = true;

            // Checked after the loop, where exactly one begin and exactly one end are required.
            int sessionBegins = 0;
            int sessionEnds = 0;
            bool recordingAConnectionPeriod = false;
            bool receivedSessionBegin = false;
            bool receivedSuperEvent = false;
            bool receivedAlarmsEvent = false;
            // sessionConnections counts completed disconnects, exhaleStatCounter counts
            // pressure-statistics events and procureStatCounter counts non-pressure-statistics
            // events. All three must be equal when parsing ends.
            int sessionConnections = 0;
            int procureStatCounter = 0;
            int exhaleStatCounter = 0;
            // Set when any event carried bytes or flags the parser could not interpret, and
            // triggers a single informational log after parsing.
            bool unknownData = false;

            EventDictionaryEntry entry;
            while (eventEnumerator.MoveNext())
            {
                RawEvent rawEvent = null;
                bool skipUnparsedNotification = false;
                // At the top of each iteration the enumerator sits on an event id byte.
                byte id = eventEnumerator.CurrentByte;
                AutoSVFC3SuperComplianceEventCodes evt = (AutoSVFC3SuperComplianceEventCodes)(-1);

                // An id not defined in the enum leaves evt at -1 and falls to the default branch,
                // provided the dictionary knows its size.
                if (Enum.IsDefined(typeof(AutoSVFC3SuperComplianceEventCodes), (int)id))
                {
                    evt = (AutoSVFC3SuperComplianceEventCodes)Enum.ToObject(typeof(AutoSVFC3SuperComplianceEventCodes), id);
                }

                // The dictionary supplies each event's byte length, and without it the loop cannot
                // step over the event. An id missing from the dictionary is therefore fatal rather
                // than skipped.
                if (!packet.EventDictionary.TryGetValue(id, out entry))
                {
                    throw new UdfException("Unknown UDF v3, AutoSV Family, fcv 3 Event", UDFParserErrorType.MalformedEventEncountered, id);
                }

                uint eventSize = entry.EventSize;
                // For events with a payload, the cursor moves onto the first payload byte, so each
                // parser starts by reading the current byte. A zero-size event leaves the cursor
                // on its id.
                if (eventSize > 0)
                {
                    eventEnumerator.MoveNext();
                }

                bool hasUnknownData = false;
                // Each parser reports how many payload bytes it consumed. After the switch this is
                // compared with eventSize to find trailing bytes it does not understand.
                uint bytesRead = 0;
                switch (evt)
                {
                    case AutoSVFC3SuperComplianceEventCodes.SessionBegin:
                        if (!firstEventSet)
                        {
                            throw new UdfException("Malformed Compliance Packet", UDFParserErrorType.UnknownMalformedPacketCondition);
                        }

                        ++sessionBegins;
                        rawEvent = ParseSessionBegin(session, eventEnumerator, true, out hasUnknownData, out bytesRead, eventSize);
                        receivedSessionBegin = true;
                        break;
                    // The prescription event must directly follow SessionBegin. Because lastEvent
                    // is also updated by unknown events, anything placed between the two causes a
                    // throw.
                    case AutoSVFC3SuperComplianceEventCodes.AutoSVSuperCompliancePrescriptionEvent:
                        if (lastEvent != AutoSVFC3SuperComplianceEventCodes.SessionBegin)
                        {
                            throw new UdfException("Malformed Super Compliance Packet", UDFParserErrorType.UnknownMalformedPacketCondition);
                        }

                        // The prescription parser gets its own enumerator, starting at the current
                        // payload byte and spanning eventSize bytes.
                        DataEnumerator prescriptionEnumerator = new DataEnumerator(packet.RawUDFData, eventEnumerator.CurrentPosition, (int)eventSize);

                        DreamStationAutoSVPrescriptionParser prescriptionParser = new DreamStationAutoSVPrescriptionParser();
                        rawEvent = prescriptionParser.ParsePrescriptionPacket(session, prescriptionEnumerator, builder, out hasUnknownData);
                        // The whole event counts as read. The outer cursor already sits on payload
                        // byte 0, so moving eventSize - 1 leaves it on the last payload byte. For
                        // example, eventSize 20 moves 19 to byte 19, and the loop's MoveNext then
                        // lands on the next id.
                        bytesRead = eventSize;
                        eventEnumerator.TryMove(Convert.ToInt32(bytesRead - 1));
                        receivedSuperEvent = true;
                        break;
                    case AutoSVFC3SuperComplianceEventCodes.Alarms:
                        if (lastEvent != AutoSVFC3SuperComplianceEventCodes.AutoSVSuperCompliancePrescriptionEvent)
                        {
                            throw new UdfException("Malformed Super Compliance Packet", UDFParserErrorType.UnknownMalformedPacketCondition);
                        }

                        DataEnumerator enumerator = new DataEnumerator(packet.RawUDFData, eventEnumerator.CurrentPosition, (int)eventSize);
                        rawEvent = DreamStationAutoSVAlarmsParser.ParseAlarmsPacket(enumerator, out hasUnknownData);
                        // Alarm entries are appended to the session's prescription list as well as
                        // kept on the raw event. The cursor is then advanced exactly as for the
                        // prescription event.
                        session.Prescription.AddRange(rawEvent.Data);
                        bytesRead = eventSize;
                        eventEnumerator.TryMove(Convert.ToInt32(bytesRead - 1));
                        receivedAlarmsEvent = true;
                        break;
                    // SessionEnd is allowed only after SessionBegin, and it clears
                    // receivedSessionBegin, so a second SessionEnd throws.
                    case AutoSVFC3SuperComplianceEventCodes.SessionEnd:
                        if (!receivedSessionBegin)
                        {
                            throw new UdfException("Malformed Compliance Packet", UDFParserErrorType.UnknownMalformedPacketCondition);
                        }

                        ++sessionEnds;
                        rawEvent = ParseSessionEnd(session, eventEnumerator, builder, true, out bytesRead, eventSize);
                        receivedSessionBegin = true;
                        // CompleteSummary runs after ParseSessionEnd has set the ambient
                        // temperature and humidity statistics, so those values are part of the
                        // summary.
                        session.AddStatistics(builder.CompleteSummary(true));
                        receivedSessionBegin = false;
                        break;
                    // Connect and disconnect must alternate: a connect while a period is open, or
                    // a disconnect with none open, throws.
                    case AutoSVFC3SuperComplianceEventCodes.PatientConnect:
                        if (recordingAConnectionPeriod)
                        {
                            throw new UdfException("Malformed Super Compliance Packet", UDFParserErrorType.UnknownMalformedPacketCondition);
                        }

                        rawEvent = ParsePatientConnect(session, eventEnumerator, builder, true, out bytesRead, eventSize);
                        recordingAConnectionPeriod = true;
                        break;
                    case AutoSVFC3SuperComplianceEventCodes.PatientDisconnect:
                        if (!recordingAConnectionPeriod)
                        {
                            throw new UdfException("Malformed Super Compliance Packet", UDFParserErrorType.UnknownMalformedPacketCondition);
                        }

                        rawEvent = ParsePatientDisconnect(session, eventEnumerator, builder, true, out bytesRead, eventSize);
                        recordingAConnectionPeriod = false;
                        // Each completed connection period is counted so it can be matched against
                        // the statistics events after the loop.
                        ++sessionConnections;
                        break;
                    case AutoSVFC3SuperComplianceEventCodes.Rollover:
                        // Rollover is parsed without a size argument and with false as its flag.
                        // Any shortfall against eventSize is still handled by the leftover check
                        // below.
                        rawEvent = ParseRollover(session, eventEnumerator, false, AutoSVFC3SuperComplianceEventCodes.Rollover.ToString(), out bytesRead);
                        break;
                    case AutoSVFC3SuperComplianceEventCodes.HumidificationChange:
                        // Humidification changes have no ordering rule here.
                        rawEvent = ParseHumidificationChange(session, eventEnumerator, builder, true, out bytesRead, eventSize);
                        break;
                    case AutoSVFC3SuperComplianceEventCodes.SuperPressureConnectStatistics:
                        // Pressure statistics must immediately follow a PatientDisconnect.
                        if (lastEvent != AutoSVFC3SuperComplianceEventCodes.PatientDisconnect)
                        {
                            throw new UdfException("Malformed Super Compliance Packet", UDFParserErrorType.UnknownMalformedPacketCondition);
                        }

                        rawEvent = ParsePressureConnectionStatistics(session, eventEnumerator, builder, out bytesRead, eventSize);
                        ++exhaleStatCounter;
                        break;
                    case AutoSVFC3SuperComplianceEventCodes.SuperNonPressureConnectStatistics:
                        // Non-pressure statistics must immediately follow the pressure statistics.
                        // Together with the check above, this forms the fixed sequence
                        // disconnect, pressure, non-pressure.
                        if (lastEvent != AutoSVFC3SuperComplianceEventCodes.SuperPressureConnectStatistics)
                        {
                            throw new UdfException("Malformed Super Compliance Packet", UDFParserErrorType.UnknownMalformedPacketCondition);
                        }

                        rawEvent = ParseNonPressureConnectionStatistics(session, eventEnumerator, builder, out bytesRead, eventSize);
                        ++procureStatCounter;
                        break;
                    default:
                        // Events that are in the dictionary but not handled here are logged,
                        // consumed by size through ParseUnknownEvent and flagged as unparsed
                        // rather than failing the packet.
                        Log.LogWarn(string.Format("The Super  Compliance packet has an unparsed event ID - {0}.", id), typeof(DreamStationAutoSVSuperComplianceParser));
                        rawEvent = ParseUnknownEvent(eventEnumerator, id, out bytesRead, eventSize);
                        skipUnparsedNotification = true;
                        break;
                }

                // The first event is recorded after the switch, so the SessionBegin check above
                // still sees the initial state.
                if (firstEventSet)
                {
                    firstEvent = evt;
                    firstEventSet = false;
                }

                // Example: ParseSessionEnd consumes 9 bytes. If the dictionary gave SessionEnd a
                // size of 11, the remaining 2 bytes would go to ParseUnknownArguments and the
                // event would be marked as having unparsed data.
                if (bytesRead < eventSize)
                {
                    ParseUnknownArguments(eventEnumerator, rawEvent, eventSize - bytesRead);
                    skipUnparsedNotification = true;
                }

                if (hasUnknownData)
                {
                    skipUnparsedNotification = true;
                }

                // Only non-null raw events are added to packet.RawEvents, while the unparsed flag
                // below is recorded either way.
                if (rawEvent != null)
                {
                    rawEvent.HasUnparsedData = skipUnparsedNotification;
                    packet.RawEvents.Add(rawEvent);
                }

                if (skipUnparsedNotification)
                {
                    unknownData = true;
                }

                // lastEvent drives the adjacency checks, and unknown events set it to -1. An
                // unknown event between a disconnect and its pressure statistics therefore makes
                // that check throw.
                lastEvent = evt;
            }

            // Distinct().Count() == 1 means all three counters are equal. Two full connection
            // periods give 2, 2, 2 and pass; one missing non-pressure event gives 2, 1, 2, two
            // distinct values, and the packet is rejected.
            bool allStatCountersAreTheSame = new[] { exhaleStatCounter, procureStatCounter, sessionConnections }.Distinct().Count() == 1;

            // The final structural check requires exactly one begin and one end, no connection
            // left open, prescription and alarms present, SessionBegin first, SessionEnd last and
            // balanced statistics.
            if (sessionBegins != 1 || sessionEnds != 1 || recordingAConnectionPeriod || !receivedSuperEvent || !receivedAlarmsEvent || firstEvent != AutoSVFC3SuperComplianceEventCodes.SessionBegin || lastEvent != AutoSVFC3SuperComplianceEventCodes.SessionEnd || !allStatCountersAreTheSame)
            {
                throw new UdfException("Malformed Super Compliance Packet", UDFParserErrorType.UnknownMalformedPacketCondition);
            }

            // Duration comes from LastEventRelativeTime, the same base that the parsers add each
            // event's relative seconds to.
            if (session.EventLog.Count > 0)
            {
                session.Duration = session.LastEventRelativeTime;
            }

            // Logged once per packet, however many events had unparsed data.
            if (unknownData)
            {
                Log.LogInfo("Newer ASV FCV3 Super Compliance data is being presented to the system, not all data parsed.  Please Upgrade.");
            }

            return session;
        }

        /// <summary>
        /// One shared instance serves every two-byte field read in this class.
        /// </summary>
        private static readonly ByteManipulator byteManipulator = new ByteManipulator(true);

        /// <summary>
        /// Reads the single SessionBegin byte, in which bit 4 is the SD-card flag, bits 0-3 the
        /// start cause and bit 7 a reserved flag; bits 5 and 6 are not examined. Example: 0x91 sets
        /// bits 7 and 4 and gives cause 1, ManualTriggerFromDevice.
        /// </summary>
        private static RawEvent ParseSessionBegin(TherapySession session, DataEnumerator eventEnumerator, bool isSuper, out bool hasPossiblyValidUnparsableData, out uint bytesRead, uint eventSize)
        {
            hasPossiblyValidUnparsableData = false;
            bytesRead = 0;

            RawEvent rawEvent = new RawEvent(AutoSVFC3SuperComplianceEventCodes.SessionBegin.ToString());

            DreamstationAutoSVTherapyData therapyData = session.DeviceSpecificTherapySessionData as DreamstationAutoSVTherapyData;
            if (therapyData == null)
            {
                throw new UdfException("Unexpected null value of DreamStattion AutoSV Therapy Data", UDFParserErrorType.NullThingFound);
            }

            // The byte is read at the current position without moving, because the dispatcher has
            // already advanced onto it.
            bytesRead++;
            byte bits = eventEnumerator.CurrentByte;

            therapyData.SDCardNotDetectedAtSessionBegin = (bits & 0x10) != 0; // bit 4
            rawEvent.Data.Add("SD Card Not Detected At Session Start", therapyData.SDCardNotDetectedAtSessionBegin.ToString());

            byte cause = (byte)(bits & 0x0F); // bits 0-3
            // Causes 4, 6 and 8 through 15 have no mapping, so MapStartCondition throws for them.
            session.StartCondition = MapStartCondition(cause);
            rawEvent.Data.Add("Cause", session.StartCondition.ToString());

            // TherapyOn is placed at relative time zero, the base for all later relative
            // timestamps.
            session.AddEvent(new StateChangeEvent(StateChangeEventType.TherapyOn, TimeSpan.Zero));

            bool bit7IsSet = (bits & 0x80) != 0;

            if (bit7IsSet)
            {
                // A set reserved bit is treated as possibly valid data that cannot be interpreted
                // here, so the event is flagged rather than rejected.
                hasPossiblyValidUnparsableData = true;
                rawEvent.Data.Add("Reserved Bit 7 Set", true.ToString());
                Log.LogWarn($"Reserved bit 7 is set.  More data we don't know how to parse for event ID 0, Session Begin, with a byte value of {bits}", typeof(DreamStationAutoSVSuperComplianceParser));
            }

            return rawEvent;
        }


        /// <summary>
        /// Consumes 9 payload bytes: a two-byte relative time in seconds, a flags byte, the ambient
        /// temperature average and deviation, the humidity average and deviation, and two skipped
        /// bytes.
        /// </summary>
        private static RawEvent ParseSessionEnd(TherapySession session, DataEnumerator eventEnumerator, DreamStationAutoSVSummaryBuilder summaryBuilder, bool isSuper, out uint bytesRead, uint eventSize)
        {
            bytesRead = 0;

            RawEvent rawEvent = new RawEvent(AutoSVFC3SuperComplianceEventCodes.SessionEnd.ToString());

            DreamstationAutoSVTherapyData therapyData = session.DeviceSpecificTherapySessionData as DreamstationAutoSVTherapyData;
            if (therapyData == null)
            {
                throw new UdfException("Unexpected null value of DreamStattion AutoSV Therapy Data", UDFParserErrorType.NullThingFound);
            }

            bytesRead += 2;
            // relative is in seconds, and the cumulative value adds it to
            // session.LastEventRelativeTime. For example, 00:30:00 plus 600 seconds gives
            // 00:40:00.
            uint relative = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Relative Timestamp", TimeSpan.FromSeconds(relative).ToString());

            rawEvent.Data.Add("Cumulative Relative Timestamp", (session.LastEventRelativeTime.Add(TimeSpan.FromSeconds(relative))).ToString());

            bytesRead++;
            // Each single-byte field here is fetched with TryGetNext, which steps past the
            // previous field before reading.
            byte bits = eventEnumerator.TryGetNext();

            // Flags layout: bit 7 is the flow-sensor error, bit 6 the SD-card flag and bits 0-3
            // the stop cause. Example: 0x84 gives a flow-sensor error and cause 4,
            // AutoTimeoutStop.
            therapyData.FlowSensorErrorAtSessionEnd = (bits & 0x80) != 0; // bit 7
            rawEvent.Data.Add("Flow Sensor Error", therapyData.FlowSensorErrorAtSessionEnd.ToString());

            therapyData.SDCardNotDetectedAtSessionEnd = (bits & 0x40) != 0; // bit 6
            rawEvent.Data.Add("SD Card Not Detected At Session End", therapyData.SDCardNotDetectedAtSessionEnd.ToString());

            byte cause = (byte)(bits & 0x0F); // bits 0-3
            session.StopCondition = MapStopCondition(cause);
            rawEvent.Data.Add("Cause", session.StopCondition.ToString());

            bytesRead++;
            byte ambientTempAverage = eventEnumerator.TryGetNext();
            rawEvent.Data.Add("Ambient Temperature Average", ambientTempAverage.ToString());
            summaryBuilder.SetStatistic(CounterTypes.AmbientTempAverage, ambientTempAverage);

            bytesRead++;
            byte ambientTempStandardDeviation = eventEnumerator.TryGetNext();
            rawEvent.Data.Add("Ambient Temperature Standard Deviation", ambientTempStandardDeviation.ToString());
            summaryBuilder.SetStatistic(CounterTypes.AmbientTempStandardDeviation, ambientTempStandardDeviation);

            bytesRead++;
            byte ambientHumidityAverage = eventEnumerator.TryGetNext();
            rawEvent.Data.Add("Ambient Humidity Average", ambientHumidityAverage.ToString());
            // Humidity values are percentages, so anything above 100 aborts the packet; the
            // temperatures have no range check.
            if (ambientHumidityAverage > 100)
            {
                throw new UdfException("Bad Ambient Humidity Average in Session End", UDFParserErrorType.BadPercentage, ambientHumidityAverage);
            }
            summaryBuilder.SetStatistic(CounterTypes.AmbientHumidityAverage, ambientHumidityAverage);

            bytesRead++;
            byte ambientHumidityDeviation = eventEnumerator.TryGetNext();
            rawEvent.Data.Add("Ambient Humidity Standard Deviation", ambientHumidityDeviation.ToString());
            if (ambientHumidityDeviation > 100)
            {
                throw new UdfException("Bad Ambient Humidity Standard Deviation in Session End", UDFParserErrorType.BadPercentage, ambientHumidityDeviation);
            }
            summaryBuilder.SetStatistic(CounterTypes.AmbientHumidityStandardDeviation, ambientHumidityDeviation);

            // These two bytes are consumed and discarded but counted in bytesRead, so they are not
            // reported as unparsed trailing data.
            bytesRead++;
            eventEnumerator.TryGetNext();

            bytesRead++;
            eventEnumerator.TryGetNext();

            // TherapyOff is placed by CalcRelativeTime from the same base and relative seconds
            // used for the cumulative value above.
            session.AddEvent(new StateChangeEvent(StateChangeEventType.TherapyOff, DeviceEvent.CalcRelativeTime(session.LastEventRelativeTime, relative)));

            return rawEvent;
        }

        /// <summary>
        /// Reads a two-byte relative time and the two-byte heated-tube humidification field. It
        /// then opens a connection period on both the session and the builder, and starts a
        /// humidification period at the connect time.
        /// </summary>
        private static RawEvent ParsePatientConnect(TherapySession session, DataEnumerator eventEnumerator, DreamStationAutoSVSummaryBuilder summaryBuilder, bool isSuper, out uint bytesRead, uint eventSize)
        {
            bytesRead = 0;

            RawEvent rawEvent = new RawEvent(AutoSVFC3SuperComplianceEventCodes.PatientConnect.ToString());

            bytesRead += 2;
            uint relative = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Relative Timestamp", TimeSpan.FromSeconds(relative).ToString());

            TimeSpan patientConnectTimeSpan = session.LastEventRelativeTime.Add(TimeSpan.FromSeconds(relative));

            rawEvent.Data.Add("Cumulative Relative Timestamp", patientConnectTimeSpan.ToString());

            StateChangeEvent stateChangeEvent = new StateChangeEvent(StateChangeEventType.PatientConnect, patientConnectTimeSpan);
            session.AddEvent(stateChangeEvent);
            summaryBuilder.SetConnectStart(stateChangeEvent.EventRelativeTime);

            DreamstationAutoSVTherapyData therapyData = session.DeviceSpecificTherapySessionData as DreamstationAutoSVTherapyData;
            // Each stored prescription setting is re-emitted as a settings-change event stamped
            // with this connect time, so every connection period carries the settings.
            if (therapyData.PrescriptionSettingEvents != null)
            {
                foreach (SettingsChangeEvent sce in therapyData.PrescriptionSettingEvents)
                {
                    session.AddEvent(new SettingsChangeEvent(sce.Type, patientConnectTimeSpan, sce.Value));
                }
            }

            // StartConnection receives an absolute time: the session start plus the connect's
            // relative time.
            session.StartConnection(session.SessionStartTime + stateChangeEvent.EventRelativeTime);

            HumidificationMethod bits = (HumidificationMethod)(-1);
            int humidificationSetting = 0;
            int heatedTubeTemperature = 0;
            int heatedTubeCurrentTemperature = 0;

            // The heated-tube humidification field is counted as two bytes.
            bytesRead += 2;
            UDFv3ParsingSupport.ParseHeatedTubeHumidificationField(eventEnumerator, rawEvent, out bits, out humidificationSetting,
                                                                   out heatedTubeTemperature, out heatedTubeCurrentTemperature);

            summaryBuilder.HumidificationPeriodStarts(patientConnectTimeSpan, bits, humidificationSetting, heatedTubeTemperature, heatedTubeCurrentTemperature);

            return rawEvent;
        }

        /// <summary>
        /// Closes the open connection period. SetConnectEnd returns the connection duration, which
        /// goes both to the builder's last-connection value and to session.EndConnection.
        /// </summary>
        private static RawEvent ParsePatientDisconnect(TherapySession session, DataEnumerator eventEnumerator, DreamStationAutoSVSummaryBuilder summaryBuilder, bool isSuper, out uint bytesRead, uint eventSize)
        {
            bytesRead = 0;

            RawEvent rawEvent = new RawEvent(AutoSVFC3SuperComplianceEventCodes.PatientDisconnect.ToString());

            bytesRead += 2;
            uint relative = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Relative Timestamp", TimeSpan.FromSeconds(relative).ToString());

            TimeSpan patientDisconnectTimeSpan = session.LastEventRelativeTime.Add(TimeSpan.FromSeconds(relative));
            rawEvent.Data.Add("Cumulative Relative Timestamp", patientDisconnectTimeSpan.ToString());

            StateChangeEvent stateChangeEvent = new StateChangeEvent(StateChangeEventType.PatientDisconnect, patientDisconnectTimeSpan);
            session.AddEvent(stateChangeEvent);
            TimeSpan connectionDuration = summaryBuilder.SetConnectEnd(stateChangeEvent.EventRelativeTime);
            summaryBuilder.SetLastConnectionDuration(connectionDuration);
            session.EndConnection(connectionDuration);

            // The humidification period opened at connect is closed at the disconnect time.
            summaryBuilder.HumidificationPeriodEnds(patientDisconnectTimeSpan);

            return rawEvent;
        }

        /// <summary>
        /// Ends the current humidification period and starts a new one at the same cumulative time,
        /// using the newly read settings.
        /// </summary>
        private static RawEvent ParseHumidificationChange(TherapySession session, DataEnumerator eventEnumerator, DreamStationAutoSVSummaryBuilder summaryBuilder, bool isSuper, out uint bytesRead, uint eventSize)
        {
            bytesRead = 0;

            RawEvent rawEvent = new RawEvent(AutoSVFC3SuperComplianceEventCodes.HumidificationChange.ToString());

            bytesRead += 2;
            uint relative = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Relative Timestamp", TimeSpan.FromSeconds(relative).ToString());

            TimeSpan changeTimeSpan = session.LastEventRelativeTime.Add(TimeSpan.FromSeconds(relative));
            rawEvent.Data.Add("Cumulative Relative Timestamp", changeTimeSpan.ToString());

            // No event is added for this change, so the session's last-event time is adjusted
            // directly; later events compute their cumulative times from LastEventRelativeTime.
            session.AdjustLastEventTimeBySeconds(relative);

            summaryBuilder.HumidificationPeriodEnds(changeTimeSpan);

            HumidificationMethod bits = (HumidificationMethod)(-1);
            int humidificationSetting = 0;
            int heatedTubeTemperature = 0;
            int heatedTubeCurrentTemperature = 0;

            bytesRead += 2;
            UDFv3ParsingSupport.ParseHeatedTubeHumidificationField(eventEnumerator, rawEvent, out bits, out humidificationSetting,
                                                                   out heatedTubeTemperature, out heatedTubeCurrentTemperature);

            summaryBuilder.HumidificationPeriodStarts(changeTimeSpan, bits, humidificationSetting, heatedTubeTemperature, heatedTubeCurrentTemperature);

            return rawEvent;
        }
        #region Mapping Session Close Cause Codes for ASV FCV3

        /// <summary>
        /// Maps bits 0-3 of the SessionBegin byte. Codes 0-3, 5 and 7 are known, and every other
        /// value throws InvalidSessionStartCondition.
        /// </summary>
        private static SessionStartConditions MapStartCondition(byte cause)
        {
            SessionStartConditions startCondition = SessionStartConditions.None;

            switch (cause)
            {
                case 0x00:
                    startCondition = SessionStartConditions.Reset;
                    break;
                case 0x01:
                    startCondition = SessionStartConditions.ManualTriggerFromDevice;
                    break;
                case 0x02:
                    startCondition = SessionStartConditions.DataPortCommand;
                    break;
                case 0x03:
                    startCondition = SessionStartConditions.Watchdog;
                    break;
                case 0x05:
                    startCondition = SessionStartConditions.ContinuingTherapyAfterLastSessionEndedByPowerLoss;
                    break;
                case 0x07:
                    startCondition = SessionStartConditions.DeviceUsageStatsCollectionFailure;
                    break;
                default:
                    startCondition = SessionStartConditions.UNMAPPED;
                    throw new UdfException("Invalid Session Start Condition", UDFParserErrorType.InvalidSessionStartCondition, cause);
            }

            return startCondition;
        }

        /// <summary>
        /// Maps bits 0-3 of the SessionEnd flags byte. Codes 0, 1, 2, 4, 6, 7 and 8 are known, and
        /// every other value throws InvalidSessionStopCondition.
        /// </summary>
        private static SessionStopConditions MapStopCondition(byte cause)
        {
            SessionStopConditions stopCondition = SessionStopConditions.None;

            switch (cause)
            {
                case 0x00:
                    stopCondition = SessionStopConditions.Powerloss;
                    break;
                case 0x01:
                    stopCondition = SessionStopConditions.ManualStopFromDevice;
                    break;
                case 0x02:
                    stopCondition = SessionStopConditions.DataPortCommand;
                    break;
                case 0x04:
                    stopCondition = SessionStopConditions.AutoTimeoutStop;
                    break;
                case 0x06:
                    stopCondition = SessionStopConditions.HighPressure;
                    break;
                case 0x07:
                    stopCondition = SessionStopConditions.NoHeaterWireCurrent;
                    break;
                case 0x08:
                    stopCondition = SessionStopConditions.DeviceUsageStatsCollectionFailure;
                    break;
                default:
                    stopCondition = SessionStopConditions.UNMAPPED;
                    throw new UdfException("Invalid Session Stop Condition", UDFParserErrorType.InvalidSessionStopCondition, cause);
            }

            return stopCondition;
        }

        #endregion

        /// <summary>
        /// Reads four one-byte pressure values, each through ParseSinglePressureSetting, and
        /// accumulates them in the builder. This event must directly follow a PatientDisconnect.
        /// </summary>
        private RawEvent ParsePressureConnectionStatistics(TherapySession session, DataEnumerator eventEnumerator, DreamStationAutoSVSummaryBuilder summaryBuilder, out uint bytesRead, uint eventSize)
        {
            bytesRead = 0;

            RawEvent rawEvent = new RawEvent(AutoSVFC3SuperComplianceEventCodes.SuperPressureConnectStatistics.ToString());

            DreamstationAutoSVTherapyData therapyData = session.DeviceSpecificTherapySessionData as DreamstationAutoSVTherapyData;
            if (therapyData == null)
            {
                throw new UdfException("Unexpected null value of DreamStattion AutoSV Therapy Session", UDFParserErrorType.NullThingFound);
            }

            bytesRead++;
            // The first value is read at the current byte. The EPAP values pass 4.00, 25.00 and
            // 0.125 to ParseSinglePressureSetting, and the pressure-support values pass 0, 26.00
            // and 0.125.
            float pressure = ParseSinglePressureSetting(eventEnumerator, 4.00f, 25.00f, 0.125f);

            rawEvent.Data.Add("Ninety percent EPAP", pressure.ToString());
            summaryBuilder.AccumulateNinetyPctEPAPPressure(pressure);

            bytesRead++;
            // Each later pressure byte needs an explicit MoveNext, because
            // ParseSinglePressureSetting is handed the enumerator already positioned at the byte
            // to read.
            eventEnumerator.MoveNext();
            pressure = ParseSinglePressureSetting(eventEnumerator, 4.00f, 25.00f, 0.125f);

            rawEvent.Data.Add("Average EPAP", pressure.ToString());
            summaryBuilder.AccumulateAverageEPAP(pressure);

            bytesRead++;
            eventEnumerator.MoveNext();
            pressure = ParseSinglePressureSetting(eventEnumerator,
                                                  0.000f,
                                                  26.00f,
                                                  0.125f);

            rawEvent.Data.Add("Ninety percent PS", pressure.ToString());
            summaryBuilder.AccumulateNinetyPctPS(pressure);

            bytesRead++;
            eventEnumerator.MoveNext();
            pressure = ParseSinglePressureSetting(eventEnumerator, 0.000f, 26.00f, 0.125f);

            rawEvent.Data.Add("Average PS", pressure.ToString());
            summaryBuilder.AccumulateAveragePS(pressure);

            return rawEvent;
        }

        /// <summary>
        /// Consumes 30 payload bytes: ten two-byte counters or minute totals, three one-byte leak
        /// values, one two-byte hypopnea count and five one-byte breath values, each passed to the
        /// builder. The local apneaInMins holds every field in turn, not only apnea minutes.
        /// </summary>
        private static RawEvent ParseNonPressureConnectionStatistics(TherapySession session, DataEnumerator eventEnumerator, DreamStationAutoSVSummaryBuilder summaryBuilder, out uint bytesRead, uint eventSize)
        {
            bytesRead = 0;

            RawEvent rawEvent = new RawEvent(AutoSVFC3SuperComplianceEventCodes.SuperNonPressureConnectStatistics.ToString());

            DreamstationAutoSVTherapyData therapyData = session.DeviceSpecificTherapySessionData as DreamstationAutoSVTherapyData;
            if (therapyData == null)
            {
                throw new UdfException("Unexpected null value of DreamStattion AutoSV Therapy Session", UDFParserErrorType.NullThingFound);
            }

            bytesRead += 2;
            uint apneaInMins = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Minutes In Obstructed Airway Apnea", apneaInMins.ToString());
            // Minute fields are converted to TimeSpan before accumulation, so 45 becomes 00:45:00.
            summaryBuilder.IncrementTimeInObstructedAirwayApnea(TimeSpan.FromMinutes(apneaInMins));

            bytesRead += 2;
            // Before each two-byte field after the first, TryMoveNext steps past the previous
            // field. Single-byte fields instead use TryGetNext, which moves and reads in one call.
            eventEnumerator.TryMoveNext();
            apneaInMins = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Obstructed Airway Apnea Count", apneaInMins.ToString());
            summaryBuilder.IncrementObstructedAirwayApneaCounter(apneaInMins);

            bytesRead += 2;
            eventEnumerator.TryMoveNext();
            apneaInMins = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Minutes In Clear Airway Apnea", apneaInMins.ToString());
            summaryBuilder.IncrementTimeInClearAirwayApnea(TimeSpan.FromMinutes(apneaInMins));

            bytesRead += 2;
            eventEnumerator.TryMoveNext();
            apneaInMins = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Clear Airway Apnea Count", apneaInMins.ToString());
            summaryBuilder.IncrementClearAirwayApneaCounter(apneaInMins);

            bytesRead += 2;
            eventEnumerator.TryMoveNext();
            apneaInMins = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Minutes In Large Leak", apneaInMins.ToString());
            summaryBuilder.IncrementTimeOfLargeLeak(TimeSpan.FromMinutes(apneaInMins));

            bytesRead += 2;
            eventEnumerator.TryMoveNext();
            apneaInMins = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Minutes In Periodic Breathing", apneaInMins.ToString());
            summaryBuilder.IncrementTimeOfPeriodicBreathing(TimeSpan.FromMinutes(apneaInMins));

            bytesRead += 2;
            eventEnumerator.TryMoveNext();
            apneaInMins = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Severe Snore Count", apneaInMins.ToString());
            summaryBuilder.IncrementSevereSnoreCounter(apneaInMins);

            bytesRead += 2;
            eventEnumerator.TryMoveNext();
            apneaInMins = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Obstructed Airway Hypopnea Count", apneaInMins.ToString());
            summaryBuilder.IncrementObstructedAirwayHypopneaCounter(apneaInMins);

            bytesRead += 2;
            eventEnumerator.TryMoveNext();
            apneaInMins = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Large Leak AH Count", apneaInMins.ToString());
            summaryBuilder.IncrementLargeLeakAHCounter(apneaInMins);

            bytesRead += 2;
            eventEnumerator.TryMoveNext();
            apneaInMins = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Flow Limitation", apneaInMins.ToString());
            summaryBuilder.IncrementFlowLimitationCounter(apneaInMins);

            bytesRead += 1;
            apneaInMins = (uint)eventEnumerator.TryGetNext();
            rawEvent.Data.Add("Ninety percent Leak", apneaInMins.ToString());
            // Leak values are single bytes widened to float for the builder.
            summaryBuilder.AccumulateNinetyPctTotalLeak((float)apneaInMins);

            bytesRead += 1;
            apneaInMins = (uint)eventEnumerator.TryGetNext();
            rawEvent.Data.Add("Average Leak", apneaInMins.ToString());
            summaryBuilder.AccumulateAverageTotalLeak((float)apneaInMins);

            bytesRead += 1;
            apneaInMins = (uint)eventEnumerator.TryGetNext();
            rawEvent.Data.Add("Maximum Leak", apneaInMins.ToString());
            // Maximum leak is passed to the builder as a candidate rather than accumulated like
            // the averages.
            summaryBuilder.CandidateForMaxLeak((float)apneaInMins);

            bytesRead += 2;
            eventEnumerator.TryMoveNext();
            apneaInMins = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Clear Airway Hypopnea Count", apneaInMins.ToString());
            summaryBuilder.IncrementClearAirwayHypopneaCounter(apneaInMins);

            bytesRead += 1;
            apneaInMins = (uint)eventEnumerator.TryGetNext();
            rawEvent.Data.Add("Average Breath Rate", apneaInMins.ToString());
            summaryBuilder.AccumulateAverageBreathRate((float)apneaInMins);

            bytesRead += 1;
            apneaInMins = (uint)eventEnumerator.TryGetNext();
            // Tidal volume is stored in units of ten, so a byte of 45 yields 450.
            uint volume = (apneaInMins * 10);
            rawEvent.Data.Add("Average Tidal Volume", volume.ToString());
            summaryBuilder.AccumulateAverageTidalVolume((float)volume);

            bytesRead += 1;
            apneaInMins = (uint)eventEnumerator.TryGetNext();
            rawEvent.Data.Add("Percentage of Patient Triggered Breaths", apneaInMins.ToString());
            // Patient-triggered percentage, minute ventilation and unintended leak are passed to
            // the builder as uint without conversion to float.
            summaryBuilder.AccumulatePctPatientTriggeredBreaths(apneaInMins);

            bytesRead++;
            apneaInMins = (uint)eventEnumerator.TryGetNext();
            rawEvent.Data.Add("Average Minute Ventilation", apneaInMins.ToString());
            summaryBuilder.AccumulateAverageMinuteVentilation(apneaInMins);

            bytesRead++;
            apneaInMins = (uint)eventEnumerator.TryGetNext();
            rawEvent.Data.Add("Average Unintended System Leak", apneaInMins.ToString());
            summaryBuilder.AccumulateAverageUnintendedLeak(apneaInMins);

            return rawEvent;
        }
    }
}
