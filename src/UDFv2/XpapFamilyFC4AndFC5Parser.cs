/*
 * Turns UDF version 2 packets from one device family, at function-code versions 4 and 5, into
 * therapy data. Compliance event packets build a TherapySession. Super-compliance-details packets
 * add pressure points and therapy events to that session. Periodic packets fill pressure and flow
 * channels, and error-log and configuration packets yield diagnostics, raw events or config
 * payloads. Every parser walks the packet payload with a DataEnumerator and reads multi-byte
 * values through one shared ByteManipulator. The compliance parser must run first for a session,
 * because it stores the therapy mode, pressure settings, feature flags, patient connections and
 * duration that later parsers read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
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
using CalveLin.TherapyDataContainers.PTD.Periodic;
using CalveLin.TherapyDataContainers.PTD.Statistics;
using CalveLin.TherapyDataContainers.PTD.Statistics.SessionSummary;
using CalveLin.TherapyParsing.UDF.Decoders.UDFvN;
using Encore.Utilities;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv2
{
    /// <summary>
    /// This class is responsible for parsing all enumerations and constants which are specific to the XPAP Family 
    /// of devices or constants common to both the XPAP Family and PAP Series of devices
    /// </summary>
    public static class XpapFamilyFC4AndFC5Parser
    {
        /// <summary>
        /// Shared by every parser in the class for two- and four-byte reads and for turning a uint
        /// back into four bytes. ParseGetConfigResponsePacket builds its own instance with the same
        /// constructor argument instead of using this one.
        /// </summary>
        private static ByteManipulator byteManipulator = new ByteManipulator(true);

        /// <summary>
        /// Raw pressure bytes are counted in tenths. A byte of 85 becomes Math.Round(85 * 0.1, 1) =
        /// 8.5; the rounding to one decimal removes float noise such as 8.500001 before the value
        /// is logged or compared.
        /// </summary>
        private const float PRESSURE_SCALE = 0.1f;
        /// <summary>
        /// Two-byte ORDI values in CPAPCheckStats are also in tenths, so a raw 123 is stored as
        /// 12.3.
        /// </summary>
        private const float ORDI_SCALE = 0.1f;
        /// <summary>
        /// These bounds apply to the raw unscaled byte, before PRESSURE_SCALE. Raw 40..200 accepts
        /// 4.0 to 20.0 for CPAP, minimum and maximum pressure values, and a raw 39 (3.9) is
        /// rejected.
        /// </summary>
        private const int MIN_CPAP_PRESSURE = 40;
        private const int MAX_CPAP_PRESSURE = 200;
        /// <summary>
        /// Bi-level bounds on the raw byte: 40..250 accepts 4.0 to 25.0 for EPAP, IPAP, minimum
        /// EPAP and maximum IPAP values.
        /// </summary>
        private const int MIN_BIPAP_PRESSURE = 40;
        private const int MAX_BIPAP_PRESSURE = 250;
        /// <summary>
        /// Pressure support has only an upper bound, so raw 0 is accepted and raw 81 (8.1) is
        /// rejected.
        /// </summary>
        private const int MAX_PRESSURE_SUPPORT = 80;
        /// <summary>
        /// Checked against the ambient humidity average and standard deviation bytes at SessionEnd;
        /// a byte of 101 makes ParseSessionEnd throw.
        /// </summary>
        private const int MAX_AMBIENT_HUMIDITY = 100;

        /// <summary>
        /// Upper bounds for the three humidification fields. They are checked only in the
        /// prescription (writingRx) branch of ParseHumidificationRxField.
        /// </summary>
        private const int MAX_HEATED_TUBE_SETTING = 5;
        private const int MAX_HUMIDITY_LEVEL_SETTING = 3;
        private const int MAX_HUMIDIFIER_SETTING = 5;

        /// <summary>
        /// Parse a UDF v2 XPAP Family FC4 Event Packet containing comnpliance data, create a TherapySession
        /// containing the data in the packet, and return that session
        /// </summary>
        /// <param name="packet">The UDFv2EventPacket which we are going to parse</param>
        /// <param name="isSuper">Compliance only or Supervisory</param>
        /// <param name="deviceDiagnostics">A place to put a list of device diagnostics which are constructed.</param>
        /// <param name="fcv">The Function Code Version for the packet we are parsing, so we can parse differences because of that</param>
        /// <returns></returns>
        public static TherapySession ParseComplianceEventPacket(UDFv2EventPacket packet, bool isSuper, out List<DeviceDiagnostic> deviceDiagnostics, byte fcv)
        {
            // Creates the out list first. Within this method only AdjustTimestamp and ClockReset
            // events add diagnostics to it, so an ordinary compliance packet returns an empty
            // list.
            deviceDiagnostics = new List<DeviceDiagnostic>();
            // The packet header timestamp is the session's wall-clock origin. Every relative event
            // time in the payload is measured from it, so a connect at a cumulative 300 s starts
            // five minutes after this value.
            DateTime sessionStartTime = Conversions.CtimeStructureToDateTime(((UDFSessionPacket)packet).TimeStamp);

            // The session is built here and filled by the event parsers below; the device-specific
            // data assigned next is what later casts to
            // Q60SeriesTorchAutoAndEncoreConnectTherapyData rely on.
            TherapySession session = new TherapySession(sessionStartTime);
                      
            // this is what makes this a PAP Series session as opposed to other DeviceFamily
            session.DeviceSpecificTherapySessionData = new Q60SeriesTorchAutoAndEncoreConnectTherapyData();

            // The session ID is copied from the header; ParsePeriodicPacket later keys channel
            // sets by it, and the super-details parser reports it on a repeated packet.
            session.SessionID = ((UDFSessionPacket)packet).SessionID;

            //Statistics needed to be populated later .. using the builder and capturing the values during various event processing
            XpapFamilyFC4AndFC5SummaryBuilder builder = new XpapFamilyFC4AndFC5SummaryBuilder(session);

            // The enumerator covers only the payload: PayloadLength bytes starting at
            // UDFv2EventPacket.PayloadStart, so MoveNext returns false once the last payload byte
            // has been used.
            DataEnumerator eventEnumerator = new DataEnumerator(packet.RawUDFData, UDFv2EventPacket.PayloadStart,
                                                                packet.PayloadLength);

            //Do some validation at the end
            XpapFC4ComplianceEventCodes firstEvent = (XpapFC4ComplianceEventCodes) (-1);
            // firstEvent and lastEvent start as the out-of-range value -1 and are checked after
            // the loop; firstEvent is set once, lastEvent is overwritten by every event.
            XpapFC4ComplianceEventCodes lastEvent = (XpapFC4ComplianceEventCodes) (-1);
            bool isFirstEvent = true;
            // Incremented once for every event read, whatever its code, so after the loop it holds
            // the number of events in the packet; a value of 1 marks a single-event packet.
            int numberOfRollovers = 0;
            int numberOfSessionBegins = 0;
            int numberOfSessionEnds = 0;
            // connected and sessionOpen are the state machine that rejects unpaired events: a
            // connect while connected, a disconnect while disconnected, or a SessionEnd without an
            // open session all throw.
            bool connected = false;
            bool sessionOpen = false;

            // Each pass lands MoveNext on an event code byte and lets the matching parser read
            // that event's payload. A parser must leave the enumerator on the last byte of its
            // payload, because reading one byte too many or too few shifts every following event
            // code.
            while (eventEnumerator.MoveNext())
            {
                RawEvent eventCreated = null;

                // The code byte is kept separately because AdjustTimestamp and ClockReset store it
                // in their diagnostics after the enumerator has moved on.
                byte currentByte = eventEnumerator.CurrentByte;
                // if the byte doesn't belong to UDFv2XpapFC4ComplianceEventCodes we create an invalid enum
                XpapFC4ComplianceEventCodes currentEvent = (XpapFC4ComplianceEventCodes)(-1);
                // Only defined codes are converted; any other byte keeps the -1 value, reaches the
                // default case and throws UnknownUDFv2XpapFC4Event carrying the raw byte.
                if (Enum.IsDefined(typeof(XpapFC4ComplianceEventCodes), (int)currentByte))
                {
                    currentEvent = (XpapFC4ComplianceEventCodes)Enum.ToObject(typeof(XpapFC4ComplianceEventCodes), currentByte);
                }

                // Set before parsing, so after the loop lastEvent names the final event in the
                // packet.
                lastEvent = currentEvent;
                numberOfRollovers++;

                // ClockReset has no payload and stays on its code byte; every other event steps
                // onto its first payload byte, where ParseSessionBegin reads CurrentByte and the
                // others begin their two- or four-byte reads.
                if (currentEvent != XpapFC4ComplianceEventCodes.ClockReset)
                {
                    eventEnumerator.MoveNext();
                }

                // Each case checks the ordering rule for its event before parsing it, then calls a
                // parser that consumes the payload and returns a RawEvent, or leaves eventCreated
                // null when nothing is recorded.
                switch (currentEvent)
                {
                    case XpapFC4ComplianceEventCodes.SessionBegin:
                        // isFirstEvent is cleared only after the switch, so while the first event
                        // is being handled it is still true; a SessionBegin in any later position
                        // throws.
                        if (!isFirstEvent)
                        {
                            // SessionBegin events can only appear at the start of the packet
                            throw new UdfException("Malformed Compliance Packet", UDFParserErrorType.BadComplianceData);
                        }
                        numberOfSessionBegins++;

                        // SessionBegin also parses the prescription block, which sets the therapy
                        // mode, pressure settings, OptiStart and limited-functionality flags that
                        // the connect, disconnect and humidification parsers read afterwards.
                        eventCreated = ParseSessionBegin(session, eventEnumerator, builder, isSuper, fcv);
                        sessionOpen = true;
                        break;

                    case XpapFC4ComplianceEventCodes.SessionEnd:
                        if (!sessionOpen)
                        {
                            throw new UdfException("Malformed Compliance Packet", UDFParserErrorType.BadComplianceData);
                        }
                        // Because SessionBegin may only be first and SessionEnd needs an open
                        // session, a packet can hold at most one of each; a second SessionEnd
                        // throws since sessionOpen is already false.
                        numberOfSessionEnds++;
                        eventCreated = ParseSessionEnd(session, eventEnumerator, builder, isSuper);
                        // The summary is completed only here, after every connection's statistics
                        // have been gathered, and it is handed fcv and isSuper so version-specific
                        // statistics can be finished.
                        SessionStatisticData completeSummary = builder.CompleteSummary(fcv, isSuper);
                        session.AddStatistics(completeSummary);
                        sessionOpen = false;
                        break;

                    case XpapFC4ComplianceEventCodes.PatientConnect:
                        // Connect and disconnect must alternate strictly, starting with a connect.
                        if (connected) // back to back PatientConnect?!  Bzzzt!
                        {
                            throw new UdfException("Malformed Compliance Packet", UDFParserErrorType.BadComplianceData);
                        }

                        eventCreated = ParsePatientConnect(session, eventEnumerator, builder, isSuper);
                        connected = true;
                        break;

                    case XpapFC4ComplianceEventCodes.PatientDisconnect:
                        if (!connected)
                        {
                            throw new UdfException("Malformed Compliance Packet", UDFParserErrorType.BadComplianceData);
                        }

                        // fcv is passed because closing pressures exist only at fcv 4 and the FC5
                        // connection statistics block only at fcv 5.
                        eventCreated = ParsePatientDisconnect(session, eventEnumerator, builder, isSuper, fcv);
                        connected = false;
                        break;

                    case XpapFC4ComplianceEventCodes.Rollover:
                        // Rollover records no device event; it only advances the session's
                        // last-event time so later relative timestamps count from the new base.
                        eventCreated = ParseRollover(session, eventEnumerator);
                        break;

                    case XpapFC4ComplianceEventCodes.AdjustTimestamp:
                        {
                            if (!isFirstEvent)
                            {
                                // AdjustTimestamp events can only appear at the start of the packet
                                throw new UdfException("Malformed Compliance Packet", UDFParserErrorType.BadComplianceData);
                            }

                            // The payload is a four-byte timestamp taken before the clock was
                            // changed; it is shown as a date in the raw event and kept in the
                            // diagnostic as the same four bytes rebuilt from the uint.
                            eventCreated = new RawEvent(XpapFC4ComplianceEventCodes.AdjustTimestamp.ToString());
                            uint timeBeforeUpdate = byteManipulator.TryFourByte(eventEnumerator);
                            eventCreated.Data.Add("Time before update", Conversions.CtimeStructureToDateTime(timeBeforeUpdate).ToString());

                            // The diagnostic carries the event code byte and is stamped with the
                            // packet's session start time, not with the time read from the
                            // payload.
                            DeviceDiagnostic deviceDiagnostic = new DeviceDiagnostic(DeviceDiagnosticCategory.ParsingDetected, currentByte, sessionStartTime, byteManipulator.UintToFourByte(timeBeforeUpdate));
                            deviceDiagnostics.Add(deviceDiagnostic);
                            break;
                        }

                    case XpapFC4ComplianceEventCodes.ClockReset:
                        {
                            if (!isFirstEvent)
                            {
                                // ClockReset events can only appear at the start of the packet
                                throw new UdfException("Malformed Compliance Packet", UDFParserErrorType.BadComplianceData);
                            }

                            eventCreated = new RawEvent(XpapFC4ComplianceEventCodes.ClockReset.ToString());
                            // ClockReset has no payload, so its diagnostic carries an empty data
                            // array.
                            DeviceDiagnostic deviceDiagnostic = new DeviceDiagnostic(DeviceDiagnosticCategory.ParsingDetected, currentByte, sessionStartTime, new byte[0]);
                            deviceDiagnostics.Add(deviceDiagnostic);

                            break;
                        }

                    case XpapFC4ComplianceEventCodes.HumidificationChange:
                        // HasLimitedFunctionality is set only by ParseSessionBegin at fcv 5. When
                        // it is set, the change is skipped without a raw event or summary update,
                        // and eventCreated stays null.
                        if (((Q60SeriesTorchAutoAndEncoreConnectTherapyData)session.DeviceSpecificTherapySessionData).HasLimitedFunctionality)
                        {
                            eventEnumerator.TryMove(3); // skip the rest of the 4 byte payload
                        }
                        else
                        {
                            eventCreated = ParseHumidificationChange(session, eventEnumerator, builder);
                        }

                        break;

                    case XpapFC4ComplianceEventCodes.CPAPCheckStats:
                        // CPAPCheckStats is accepted only in supervisory packets; in a
                        // compliance-only packet it throws EventDoesNotBelongInLog.
                        if (isSuper)
                        {
                            eventCreated = ParseCPAPCheckStats(session, eventEnumerator, builder);
                        }
                        else
                        {
                            throw new UdfException("Event Does not belong in the log", UDFParserErrorType.EventDoesNotBelongInLog);
                        }
                        break;

                    default:
                        // The communication protocol is out of date?!  We don't know how to parse this!
                        throw new UdfException("Unknown UDF v2, XPAP Family, fcv 4 Event",
                                               UDFParserErrorType.UnknownUDFv2XpapFC4Event, currentByte);
                }

                // firstEvent is captured only after the first event parsed without throwing.
                if (isFirstEvent)
                {
                    firstEvent = currentEvent;
                    isFirstEvent = false;
                }

                // eventCreated is null only for a skipped HumidificationChange on a limited
                // device; every other path that reaches here has built a RawEvent.
                if (eventCreated != null)
                {
                    packet.RawEvents.Add(eventCreated);
                }
            }

            // Example: a packet holding one AdjustTimestamp passes the first check. A packet of
            // SessionBegin, PatientConnect, PatientDisconnect, SessionEnd passes the second check.
            // SessionBegin, PatientConnect, SessionEnd fails because connected is still true. A
            // packet holding only a SessionBegin counts one event and fails because its last event
            // is not a timestamp event.
            if (numberOfRollovers == 1)
            {
                // this is a timestamp adjustment packet
                if (lastEvent != XpapFC4ComplianceEventCodes.AdjustTimestamp && lastEvent != XpapFC4ComplianceEventCodes.ClockReset)
                {
                    throw new UdfException("Malformed Compliance Packet", UDFParserErrorType.BadComplianceData);
                }
            }
            else
            {
                // this is a compliance packet
                if (!(numberOfSessionBegins == 1 && numberOfSessionEnds == 1 && !connected &&
                     firstEvent == XpapFC4ComplianceEventCodes.SessionBegin && lastEvent == XpapFC4ComplianceEventCodes.SessionEnd))
                {
                    throw new UdfException("Malformed Compliance Packet", UDFParserErrorType.BadComplianceData);
                }
            }
           
            if (session.EventLog.Count > 0)
            {
                // Duration is taken from the last event time only when something was logged;
                // ParseSuperComplianceDetailsEventPacket later rejects any event whose cumulative
                // time exceeds this Duration.
                session.Duration = session.LastEventRelativeTime;
            }

            return session;
        }

        #region Event-specific Parsers

        /// <summary>
        /// SessionBegin Compliance Event
        /// </summary>
        /// <param name="session"></param>
        /// <param name="eventEnumerator"></param>
        /// <param name="summaryBuilder"></param>
        /// <param name="isSuper">Supervisory or Compliance?</param>
        /// <param name="fcv"> FC version</param>
        private static RawEvent ParseSessionBegin(TherapySession session, DataEnumerator eventEnumerator,
                                                  XpapFamilyFC4AndFC5SummaryBuilder summaryBuilder, bool isSuper, byte fcv)
        {
            // The SessionBegin payload byte carries flags and the start cause, and it is followed
            // directly by the prescription block.
            RawEvent rawEvent = new RawEvent(XpapFC4ComplianceEventCodes.SessionBegin.ToString());

            Q60SeriesTorchAutoAndEncoreConnectTherapyData q60SessionData;
            q60SessionData = session.DeviceSpecificTherapySessionData as Q60SeriesTorchAutoAndEncoreConnectTherapyData;

            // The device-specific data was assigned just before parsing began, so this check
            // guards callers that pass a session built elsewhere.
            if (q60SessionData == null)
            {
                throw new UdfException("Unexpected null value of QSeriesTherapySession", UDFParserErrorType.UnexpectedNullValue);
            }

            // Parse payload data bits
            byte payload = eventEnumerator.CurrentByte;
            // Bit 0x80 means different things by version. At fcv 4 it is the AutoCheck capability,
            // which is forced false unless the packet is supervisory. At fcv 5 it is the
            // limited-functionality flag, and AutoCheckStatsCapable is not set here.
            if (fcv == 4)
            {
                // Get AutoCheck Stats Capable bit
                q60SessionData.AutoCheckStatsCapable = isSuper && (payload & 0x80) != 0;
                rawEvent.Data.Add("AutoCheck Stats Capable", q60SessionData.AutoCheckStatsCapable.ToString());
            }
            else if (fcv == 5)
            {
                // Get HasLimitedFunctionality bit
                q60SessionData.HasLimitedFunctionality = !((payload & 0x80) == 0);
            }

            // On a limited device the SD card bit and start cause are not decoded and
            // StartCondition is left as it was.
            if ((!q60SessionData.HasLimitedFunctionality))
            {
                // Get SDCardNotInSlotAtSessionBegin bit
                q60SessionData.SDCardNotDetectedAtSessionBegin = ((payload & 0x40) != 0);
                rawEvent.Data.Add("SD Card Not Detected At Session Start",
                                 q60SessionData.SDCardNotDetectedAtSessionBegin.ToString());

                // The low nibble is the start cause. Example: payload 0x43 gives SD card not
                // detected (0x40 set) and cause 3, which MapStartCondition turns into MaskAlert.
                byte cause = (byte)(payload & 0x0F);
                session.StartCondition = MapStartCondition(cause, isSuper);
                rawEvent.Data.Add("Cause", session.StartCondition.ToString());
            }

            // Bit 0x20 is read for both versions. At fcv 4 it is GPAP capability and it also
            // drives GPAP parsing in the prescription block; at fcv 5 the same bit is stored as
            // AHI logging support.
            bool gpapCapable = ((payload & 0x20) != 0);
            switch (fcv)
            {
                case 4:
                    rawEvent.Data.Add("GPAP Capable", gpapCapable.ToString());
                    break;

                case 5:
                    // Get AHILoggingSupported bit
                    rawEvent.Data.Add("AHI Logging Supported", gpapCapable.ToString());
                    q60SessionData.AHILoggingSupported = gpapCapable; // reused the gpapCapable variable since it is same 0x20 bit
                    // Bit 0x10 at fcv 5 marks leak logging support, which decides whether
                    // ParseConnectionStatisticsForFC5 reads or skips its leak fields.
                    bool leakLogging = ((payload & 0x10) != 0);
                    q60SessionData.LeakLoggingSupported = leakLogging;
                    rawEvent.Data.Add("Leak Logging Supported", leakLogging.ToString());
                    break;
            }

            // The SessionBegin state change sits at relative time zero, before the prescription's
            // settings events are added.
            session.AddEvent(new StateChangeEvent(StateChangeEventType.SessionBegin, TimeSpan.Zero));

            // The prescription block follows the payload byte directly; on return the enumerator
            // rests on its last byte, so the main loop's next MoveNext lands on the next event
            // code.
            Dictionary<string, string> prescription = ParsePrescriptionBlock(session, eventEnumerator, gpapCapable,
                                                                              summaryBuilder, fcv);

            session.Prescription = prescription;
            // Merge adds only keys the raw event lacks, so on a name clash such as "Cause" the
            // value decoded from the SessionBegin byte is kept.
            Merge(prescription, rawEvent.Data);

            // Written for both versions as 1 or 0; at fcv 5 it reflects whatever
            // AutoCheckStatsCapable already held, since this method sets it only at fcv 4.
            summaryBuilder.SetStatistic(CounterTypes.AutoCheckStatsCapable, q60SessionData.AutoCheckStatsCapable ? (uint)1 : 0);

            return rawEvent;
        }

        /// <summary>
        /// SessionEnd Compliance Event
        /// </summary>
        /// <param name="session"></param>
        /// <param name="eventEnumerator"></param>
        /// <param name="summaryBuilder"></param>
        /// <param name="isSuper"></param>
        private static RawEvent ParseSessionEnd(TherapySession session, DataEnumerator eventEnumerator,
                                                XpapFamilyFC4AndFC5SummaryBuilder summaryBuilder, bool isSuper)
        {
            // The payload starts with a two-byte relative time, followed by five bytes: a
            // flags-and-cause byte and four ambient statistics.
            RawEvent rawEvent = new RawEvent(XpapFC4ComplianceEventCodes.SessionEnd.ToString());

            Q60SeriesTorchAutoAndEncoreConnectTherapyData q60SessionData;
            q60SessionData = session.DeviceSpecificTherapySessionData as Q60SeriesTorchAutoAndEncoreConnectTherapyData;

            if (q60SessionData == null)
            {
                throw new UdfException("Unexpected null value of QSeriesTherapySession", UDFParserErrorType.UnexpectedNullValue);
            }

            // the LSB7 is OK
            uint relativeTime = byteManipulator.TryTwoByte(eventEnumerator);

            // The delta is counted from the previous event's time, not from session start; the
            // cumulative value is what the raw event reports next.
            rawEvent.Data.Add("Relative Timestamp", TimeSpan.FromSeconds(relativeTime).ToString());

            rawEvent.Data.Add("Cumulative Relative Timestamp", session.LastEventRelativeTime.Add(TimeSpan.FromSeconds(relativeTime)).ToString());

            // On a limited device the five bytes after the timestamp are skipped, so no stop
            // condition, flow error or ambient statistics are recorded.
            if (q60SessionData.HasLimitedFunctionality)
            {
                //advance the enumerator to read the next events that are not available for OSCAR supported devices.
                eventEnumerator.TryMove(5);
            }
            else
            {
                byte currentByte = eventEnumerator.TryGetNext();
                // Example: a byte of 0x85 gives flow sensor error true (0x80), SD card detected
                // (0x40 clear) and cause 0x85 & 0x1F = 5, ClientCommunications, which throws
                // unless the packet is supervisory.
                bool flowSensorError = !((currentByte & 0x80) == 0);
                rawEvent.Data.Add("Flow Sensor Error", flowSensorError.ToString());

                q60SessionData.SDCardNotDetectedAtSessionEnd = (currentByte & 0x40) != 0;
                rawEvent.Data.Add("SD Card Not Detected At Session End",
                                 q60SessionData.SDCardNotDetectedAtSessionEnd.ToString());

                byte cause = (byte)(currentByte & 0x1F);
                session.StopCondition = MapStopCondition(cause, isSuper);
                rawEvent.Data.Add("Cause", session.StopCondition.ToString());

                // Average ambient temperature
                currentByte = eventEnumerator.TryGetNext();
                // Temperature average and standard deviation are stored as raw bytes with no range
                // check, unlike the humidity bytes below.
                rawEvent.Data.Add("Ambient Temperature Average", currentByte.ToString());
                summaryBuilder.SetStatistic(CounterTypes.AmbientTemperatureAvg, currentByte);

                // Ambient temperature standard deviation
                currentByte = eventEnumerator.TryGetNext();
                rawEvent.Data.Add("Ambient Temperature Standard Deviation", currentByte.ToString());
                summaryBuilder.SetStatistic(CounterTypes.AmbientTemperatureStd, currentByte);

                // Ambient humidity average
                currentByte = eventEnumerator.TryGetNext();
                rawEvent.Data.Add("Ambient Humidity Average", currentByte.ToString());
                // The raw event entry is added before the range check, so a failing value is still
                // recorded in the raw event before the exception.
                if (currentByte > MAX_AMBIENT_HUMIDITY)
                {
                    throw new UdfException("Bad Ambient Humidity Average in Session End", UDFParserErrorType.BadAmbientHumidityAverage, currentByte);
                }
                else
                {
                    summaryBuilder.SetStatistic(CounterTypes.AmbientHumidityAvg, currentByte);
                }

                // Ambient humidity standard deviation
                currentByte = eventEnumerator.TryGetNext();
                rawEvent.Data.Add("Ambient Humidity Standard Deviation", currentByte.ToString());
                if (currentByte > MAX_AMBIENT_HUMIDITY)
                {
                    throw new UdfException("Bad Ambient Humidity Standard Deviation in Session End", UDFParserErrorType.BadAmbientHumidityAverage, currentByte);
                }
                else
                {
                    summaryBuilder.SetStatistic(CounterTypes.AmbientHumidityStd, currentByte);
                }
            }
            // The SessionEnd state change is placed at the time DeviceEvent.CalcRelativeTime
            // derives from the last event time and this delta, and it becomes the last logged
            // event, whose time sets the session Duration.
            session.AddEvent(new StateChangeEvent(StateChangeEventType.SessionEnd,
                                                  DeviceEvent.CalcRelativeTime(session.LastEventRelativeTime,
                                                                               relativeTime)));

            return rawEvent;
        }

        /// <summary>
        /// PatientConnect compliance event
        /// </summary>
        /// <param name="session"></param>
        /// <param name="eventEnumerator"></param>
        /// <param name="summaryBuilder"></param>
        /// <param name="isSuper"></param>
        private static RawEvent ParsePatientConnect(TherapySession session, DataEnumerator eventEnumerator, XpapFamilyFC4AndFC5SummaryBuilder summaryBuilder, bool isSuper)
        {
            // The payload is a two-byte relative time, then opening pressures in supervisory
            // packets, then a humidification field or two skipped bytes.
            RawEvent rawEvent = new RawEvent(XpapFC4ComplianceEventCodes.PatientConnect.ToString());

            uint relativeTime = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Relative Timestamp", TimeSpan.FromSeconds(relativeTime).ToString());
            // Example: if the last event was at 1200 s and the delta is 300, the connect is placed
            // at 1500 s from session start.
            TimeSpan cumulativeRelativeTime = session.LastEventRelativeTime.Add(TimeSpan.FromSeconds(relativeTime));
            rawEvent.Data.Add("Cumulative Relative Timestamp", cumulativeRelativeTime.ToString());

            StateChangeEvent connectStart = new StateChangeEvent(StateChangeEventType.PatientConnect, cumulativeRelativeTime);
            session.AddEvent(connectStart);
            // The builder remembers this start so that SetConnectEnd at the matching disconnect
            // can return the connection's duration.
            summaryBuilder.SetConnectStart(connectStart.EventRelativeTime);

            // insert extra settings change events
            Q60SeriesTorchAutoAndEncoreConnectTherapyData q60SessionData = session.DeviceSpecificTherapySessionData as Q60SeriesTorchAutoAndEncoreConnectTherapyData;
            // The pressure settings saved from the prescription block are logged again at every
            // connect time, so each connection carries its own copy of the settings in force.
            if (q60SessionData.PressureSettings != null)
            {
                foreach (SettingsChangeEvent sce in q60SessionData.PressureSettings)
                {
                    session.AddEvent(new SettingsChangeEvent(sce.Type, cumulativeRelativeTime, sce.Value));
                }
            }

            // StartConnection records a wall-clock start. FindConnectionStatus and FindConnection
            // in the super-details parser match later event times against it.
            session.StartConnection(session.SessionStartTime + connectStart.EventRelativeTime);

            // Parse Opening Pressures
            if (isSuper)
            {
                // Opening pressures appear in supervisory packets of both versions; closing
                // pressures at disconnect appear only at fcv 4.
                ParseOpeningOrClosingPressures(session, eventEnumerator, summaryBuilder, rawEvent, true, cumulativeRelativeTime);
            }

            // Transient Event - Parse HumidificationField, increment HumidificationPeriodStarts statistics
            if (!q60SessionData.HasLimitedFunctionality)
            {
                // The placeholder values are overwritten by the helper's out parameters before
                // use.
                HumidificationMethod methodUsed = (HumidificationMethod)(-1);
                int heatedTubeSetting = 0;
                int humidityLevelSetting = 0;
                int humidifierSetting = 0;

                UDFv2ParsingSupport.ParseHeatedTubeHumidificationFieldForSleepAndASV4(eventEnumerator, rawEvent, out methodUsed, out heatedTubeSetting, out humidityLevelSetting, out humidifierSetting);

                // Each connection opens a humidification period with the settings just read; the
                // matching close comes from ParsePatientDisconnect or ParseHumidificationChange.
                summaryBuilder.HumidificationPeriodStarts(cumulativeRelativeTime, methodUsed, heatedTubeSetting, humidityLevelSetting, humidifierSetting);
            }
            else
            {
                // if we are limited, skip the 2 bytes that are marked with a 0
                eventEnumerator.TryMove(2);
            }

            return rawEvent;
        }

        /// <summary>
        /// PatientDisconnect Compliance Event
        /// </summary>
        /// <param name="session"></param>
        /// <param name="eventEnumerator"></param>
        /// <param name="summaryBuilder"></param>
        /// <param name="isSuper"></param>
        private static RawEvent ParsePatientDisconnect(TherapySession session, DataEnumerator eventEnumerator,
                                                       XpapFamilyFC4AndFC5SummaryBuilder summaryBuilder, bool isSuper, byte fcv)
        {
            // The payload is a two-byte relative time, optionally closing pressures, then
            // version-specific connection statistics.
            RawEvent rawEvent = new RawEvent(XpapFC4ComplianceEventCodes.PatientDisconnect.ToString());

            uint relativeTime = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Relative Timestamp", TimeSpan.FromSeconds(relativeTime).ToString());
            TimeSpan cumulativeRelativeTime = session.LastEventRelativeTime.Add(TimeSpan.FromSeconds(relativeTime));
            rawEvent.Data.Add("Cumulative Relative Timestamp", cumulativeRelativeTime.ToString());

            StateChangeEvent connectEnd = new StateChangeEvent(StateChangeEventType.PatientDisconnect, cumulativeRelativeTime);
            session.AddEvent(connectEnd);

            // SetConnectEnd returns the length of the connection opened by the last
            // SetConnectStart, for example 1500 s to 4500 s gives 3000 s. The same duration closes
            // the session's connection and weights the averaged statistics below.
            TimeSpan connectionDuration = summaryBuilder.SetConnectEnd(connectEnd.EventRelativeTime);
            session.EndConnection(connectionDuration);

            // Parse Closing Pressures
            if (isSuper && fcv == 4)
            {
                // The three-byte closing pressure block is present only in supervisory fcv 4
                // packets.
                ParseOpeningOrClosingPressures(session, eventEnumerator, summaryBuilder, rawEvent, false, cumulativeRelativeTime);
            }

            // The humidification period is closed only on full-function devices, matching the
            // non-limited path in ParsePatientConnect that opened it.
            if (!((Q60SeriesTorchAutoAndEncoreConnectTherapyData)session.DeviceSpecificTherapySessionData).HasLimitedFunctionality)
            {
                //Transient Event - increment HumidificationPeriodEnds statistics
                summaryBuilder.HumidificationPeriodEnds(cumulativeRelativeTime);
            }

            // The two conditions are independent: a supervisory fcv 4 packet reads only the FC4
            // block, a compliance fcv 5 packet only the FC5 block, and a supervisory fcv 5 packet
            // reads both, FC4 layout first.
            if (isSuper)
            {
                ParseConnectionStatisticsForFC4(session, eventEnumerator, connectionDuration, summaryBuilder, rawEvent);
            }

            if (fcv == 5)
            {
                ParseConnectionStatisticsForFC5(session, eventEnumerator, connectionDuration, summaryBuilder, rawEvent);
            }

            return rawEvent;
        }

        /// <summary>
        /// Rollover Compliance Event
        /// </summary>
        /// <param name="session"></param>
        /// <param name="eventEnumerator"></param>
        private static RawEvent ParseRollover(TherapySession session, DataEnumerator eventEnumerator)
        {
            RawEvent rawEvent = new RawEvent(XpapFC4ComplianceEventCodes.Rollover.ToString());

            // Rollover exists only to carry a time delta that would not fit in an ordinary event's
            // two-byte timestamp.
            uint relativeTime = byteManipulator.TryTwoByte(eventEnumerator); // LSB10(3)
            rawEvent.Data.Add("Relative Timestamp", TimeSpan.FromSeconds(relativeTime).ToString());

            rawEvent.Data.Add("Cumulative Relative Timestamp", session.LastEventRelativeTime.Add(TimeSpan.FromSeconds(relativeTime)).ToString());

            // Example: Rollover 60000 followed by a connect with delta 10000 places the connect
            // 70000 s after the previous event time, because the connect adds its delta to the
            // adjusted LastEventRelativeTime.
            session.AdjustLastEventTimeBySeconds(relativeTime);

            return rawEvent;
        }

        /// <summary>
        /// HumidificationChange Compliance Event
        /// </summary>
        /// <param name="session"></param>
        /// <param name="eventEnumerator"></param>
        /// <param name="summaryBuilder"></param>
        private static RawEvent ParseHumidificationChange(TherapySession session, DataEnumerator eventEnumerator, XpapFamilyFC4AndFC5SummaryBuilder summaryBuilder)
        {
            RawEvent rawEvent = new RawEvent(XpapFC4ComplianceEventCodes.HumidificationChange.ToString());

            uint relativeTime = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Relative Timestamp", TimeSpan.FromSeconds(relativeTime).ToString());
            TimeSpan cumulativeRelativeTime = session.LastEventRelativeTime.Add(TimeSpan.FromSeconds(relativeTime));
            rawEvent.Data.Add("Cumulative Relative Timestamp", cumulativeRelativeTime.ToString());

            // The time base is advanced here, unlike PatientConnect and PatientDisconnect, which
            // add a logged event instead.
            session.AdjustLastEventTimeBySeconds(relativeTime);

            // Increment HumidificationPeriodEnds statistics
            summaryBuilder.HumidificationPeriodEnds(cumulativeRelativeTime);

            // Ending the old period before reading the new settings means the builder sees one
            // period close and another open at the same cumulative time.
            HumidificationMethod methodUsed = (HumidificationMethod)(-1);
            int heatedTubeSetting = 0;
            int humidityLevelSetting = 0;
            int humidifierSetting = 0;

            // The helper reads the new humidification field from the enumerator, fills the raw
            // event and returns the method and settings that open the next period.
            UDFv2ParsingSupport.ParseHeatedTubeHumidificationFieldForSleepAndASV4(eventEnumerator, rawEvent, out methodUsed, out heatedTubeSetting, out humidityLevelSetting, out humidifierSetting);

            // Increment HumidificationPeriodStarts statistics
            summaryBuilder.HumidificationPeriodStarts(cumulativeRelativeTime, methodUsed,heatedTubeSetting, humidityLevelSetting, humidifierSetting);

            return rawEvent;
        }

        /// <summary>
        /// CPAPCheckStats Compliance Event
        /// </summary>
        /// <param name="session"></param>
        /// <param name="eventEnumerator"></param>
        /// <param name="summaryBuilder"></param>
        private static RawEvent ParseCPAPCheckStats(TherapySession session, DataEnumerator eventEnumerator, XpapFamilyFC4AndFC5SummaryBuilder summaryBuilder)
        {
            RawEvent rawEvent = new RawEvent(XpapFC4ComplianceEventCodes.CPAPCheckStats.ToString());

            uint relativeTime = byteManipulator.TryTwoByte(eventEnumerator); //LSB7
            rawEvent.Data.Add("Relative Timestamp", TimeSpan.FromSeconds(relativeTime).ToString());
            TimeSpan cumulativeRelativeTime = session.LastEventRelativeTime.Add(TimeSpan.FromSeconds(relativeTime));
            rawEvent.Data.Add("Cumulative Relative Timestamp", cumulativeRelativeTime.ToString());
            // CPAPCheckStats advances the session's time base but adds no event to the session
            // log.
            session.AdjustLastEventTimeBySeconds(relativeTime);

            // Each two-byte ORDI field is reached by one TryMoveNext before its read.
            eventEnumerator.TryMoveNext();
            uint scaledOrdiAverage = byteManipulator.TryTwoByte(eventEnumerator);
            // Example: a raw value of 250 becomes Math.Round(250 * 0.1, 1) = 25.0; the same
            // scaling applies to all four ORDI values below.
            float ordiAverage = (float)Math.Round(scaledOrdiAverage * ORDI_SCALE, 1);
            rawEvent.Data.Add("ORDI Average", ordiAverage.ToString());
            summaryBuilder.SetStatistic(MMAPTypes.ORDIAverage, ordiAverage);

            eventEnumerator.TryMoveNext();
            uint scaledOrdiStdDev = byteManipulator.TryTwoByte(eventEnumerator);
            float ordiStdDev = (float)Math.Round(scaledOrdiStdDev * ORDI_SCALE, 1);
            rawEvent.Data.Add("ORDI Standard Deviation", ordiStdDev.ToString());
            summaryBuilder.SetStatistic(MMAPTypes.ORDIStdDev, ordiStdDev);

            eventEnumerator.TryMoveNext();
            uint scaledLongTermOrdiAverage = byteManipulator.TryTwoByte(eventEnumerator);
            float longTermOrdiAverage = (float)Math.Round(scaledLongTermOrdiAverage * ORDI_SCALE, 1);
            rawEvent.Data.Add("ORDI Long Term Average", longTermOrdiAverage.ToString());
            summaryBuilder.SetStatistic(MMAPTypes.LongTermORDIAverage, longTermOrdiAverage);

            eventEnumerator.TryMoveNext();
            uint scaledLongTermOrdiStdDev = byteManipulator.TryTwoByte(eventEnumerator);
            float longTermOrdiStdDev = (float)Math.Round(scaledLongTermOrdiStdDev * ORDI_SCALE, 1);
            rawEvent.Data.Add("ORDI Long Term Standard Deviation", longTermOrdiStdDev.ToString());
            summaryBuilder.SetStatistic(MMAPTypes.LongTermORDIStdDev, longTermOrdiStdDev);

            // The last byte packs a condition code and two flags. Example: 0x2C gives condition
            // (0x2C >> 4) & 0x0F = 2, long-term stats used (bit 3 set) and ORDI stats used (bit 2
            // set).
            byte currentByte = eventEnumerator.TryGetNext();
            int conditionCode = (currentByte >> 4) & 0x0F;
            rawEvent.Data.Add("Patient Condition", conditionCode.ToString());
            summaryBuilder.SetStatistic(CounterTypes.PatientConditionCode, (uint)conditionCode);

            bool usedLongTermStats = ((currentByte >> 3) & 0x01) == 1;
            // The boolean text is lowercased here, so these two entries read "true" or "false"
            // rather than "True" or "False".
            rawEvent.Data.Add("Use Long Term ORDI Stats", usedLongTermStats.ToString().ToLower());
            summaryBuilder.SetStatistic(CounterTypes.UseLongTermORDIStats, (uint)(usedLongTermStats ? 1 : 0));

            bool usedOrdiStats = ((currentByte >> 2) & 0x01) == 1;
            rawEvent.Data.Add("Use ORDI Stats", usedOrdiStats.ToString().ToLower());
            summaryBuilder.SetStatistic(CounterTypes.UseORDIStats, (uint)(usedOrdiStats ? 1 : 0));

            return rawEvent;
        }

        #endregion

        #region Utility Methods

        /// <summary>
        /// Depending on connect (true) or disconnect (false) Parse Closing Pressures, create Pressure
        /// Point Events and add them to the log.  Also, in case OptiStart is enabled, add Adaptive Threshold
        /// Pressure Point Events to the log.
        /// </summary>
        /// <param name="session"></param>
        /// <param name="eventEnumerator"></param>
        /// <param name="summaryBuilder"></param>
        /// <param name="rawEvent"></param>
        /// <param name="connect"></param>
        /// <param name="timeOffsetFromSessionStart"></param>
        private static void ParseOpeningOrClosingPressures(TherapySession session, DataEnumerator eventEnumerator, XpapFamilyFC4AndFC5SummaryBuilder summaryBuilder,
            RawEvent rawEvent, bool connect, TimeSpan timeOffsetFromSessionStart)
        {
            // If this is a single pressure mode, then calculate Opening/Closing Pressure directly from LSB2
            if (CalveLin.TherapyDataContainers.DataParsing.Common.TherapyModeUtilities.IsSinglePressureMode(session.TherapyMode))
            {
                // In single-pressure modes the block holds one CPAP byte followed by a byte this
                // method steps over.
                float cpapPressure = ParseSingleCPAP(eventEnumerator);
                rawEvent.Data.Add("CPAPPressure", cpapPressure.ToString());

                // ParseSingleCPAP throws on a raw byte outside 40..200, so an out-of-range opening
                // or closing pressure aborts the whole packet.
                eventEnumerator.TryMoveNext();//advance enumerator to read adaptive threshold pressure
            }
            else // otherwise compute it from LSB3 and LSB4 (for bi-level modes)
            {
                // In bi-level modes the block holds EPAP then IPAP, each range-checked against
                // 40..250.
                float pressure = ParseSingleBiPAPPressure(eventEnumerator);
                rawEvent.Data.Add("EPAPPressure", pressure.ToString());
                pressure = ParseSingleBiPAPPressure(eventEnumerator);
                rawEvent.Data.Add("IPAPPressure", pressure.ToString());
            }

            // OptiStartEnabled was stored by ParsePrescriptionBlock, so the prescription must have
            // been parsed before any connect or disconnect of the session.
            Q60SeriesTorchAutoAndEncoreConnectTherapyData q60SessionData;

            q60SessionData = session.DeviceSpecificTherapySessionData as Q60SeriesTorchAutoAndEncoreConnectTherapyData;

            //In case OptiStart is enbled, adaptive threshold pressure need to be read
            if (q60SessionData.OptiStartEnabled)
            {
                // The third position of the block holds the adaptive threshold pressure when
                // OptiStart is on and is skipped otherwise, so the block spans three positions in
                // every mode.
                float adaptiveThresholdPressure = CalveLin.TherapyDataContainers.DataParsing.Common.TherapyModeUtilities.IsSinglePressureMode(session.TherapyMode) ? ParseSingleCPAP(eventEnumerator) : ParseSingleBiPAPPressure(eventEnumerator);
                rawEvent.Data.Add("AdaptiveThresholdPressure", adaptiveThresholdPressure.ToString());

                //AT is being recorded as part of summary which will be used in RespUseData as AdaptiveThresholdPressureSetting.
                if (summaryBuilder.FindStatistic(MMAPTypes.AdaptiveThresholdPressureSetting) == null)
                {
                    // Only the first adaptive threshold seen in the session is kept as the setting
                    // statistic; later opening or closing values are logged as events only.
                    summaryBuilder.SetStatistic(MMAPTypes.AdaptiveThresholdPressureSetting, adaptiveThresholdPressure);
                }

                // Each pressure point takes the next value of the session's shared sequence
                // counter; a connect places the point at the connection Start and a disconnect at
                // its End.
                session.AddEvent(new PressurePointEvent(PressurePointEventType.AdaptiveThreshold, timeOffsetFromSessionStart, adaptiveThresholdPressure,
                    connect ? EventLocationWithinSession.Start : EventLocationWithinSession.End,
                    q60SessionData.PressurePointSequenceCounter++));
            }
            else
            {
                // OptiStart is off, so the byte is stepped over and nothing is logged for it.
                eventEnumerator.TryMoveNext();//advance enumerator to read gpap state
            }
        }

        /// <summary>
        /// Maps the UDF start condition to one of the standardized ones
        /// </summary>
        /// <param name="cause"></param>
        /// <param name="isSuper"></param>
        /// <returns></returns>
        private static SessionStartConditions MapStartCondition(byte cause, bool isSuper)
        {
            // Every cause 0..7 overwrites this initial value; any other value throws, so the
            // initial value is never returned.
            SessionStartConditions startCondition = SessionStartConditions.UserUnspecified;

            // The cause comes from the four low bits of the SessionBegin byte, so values 8..15
            // reach the default case and throw BadSessionStartCondition.
            switch (cause)
            {
                case 0: // Power on
                    startCondition = SessionStartConditions.DevicePowerOn;
                    break;

                case 1: // Menu
                    startCondition = SessionStartConditions.SettingsViaMenu;
                    break;

                case 2: // Heated tube
                    startCondition = SessionStartConditions.HeatedTube;
                    break;

                case 3: // Mask alert
                    startCondition = SessionStartConditions.MaskAlert;
                    break;

                // Client communication is accepted only in supervisory packets; in compliance
                // packets it throws with the cause value.
                case 4: // Client communication (disallowed in compliance)
                    startCondition = SessionStartConditions.ClientCommunications;
                    if (!isSuper)
                    {
                        throw new UdfException("Invalid Session Start Condition", UDFParserErrorType.BadSessionStartCondition,
                                               cause);
                    }
                    break;

                case 5: // Vangard/Blue
                    startCondition = SessionStartConditions.UserInterfaceButton;
                    break;

                case 6: // Clock reset
                    startCondition = SessionStartConditions.ClockReset;
                    break;

                case 7: // Diagnostic restart
                    startCondition = SessionStartConditions.DiagnosticRestart;
                    break;

                // The assignment before the throw has no effect on the result because the method
                // exits through the exception.
                default:
                    startCondition = SessionStartConditions.Unknown;
                    throw new UdfException("Invalid Session Start Condition", UDFParserErrorType.BadSessionStartCondition,
                                           cause);
            }

            return startCondition;
        }

        /// <summary>
        /// Maps the UDF session stop condition to one of the standardized ones
        /// </summary>
        /// <param name="cause"></param>
        /// <param name="isSuper"></param>
        /// <returns></returns>
        private static SessionStopConditions MapStopCondition(byte cause, bool isSuper)
        {
            // The cause is the low five bits of the SessionEnd byte, so 0..31 can arrive; values
            // 0..8 map and 9..31 throw BadSessionStopCondition.
            SessionStopConditions sessionStopCondition = SessionStopConditions.UserUnspecified;

            switch (cause)
            {
                case 0: // Fan Off
                    sessionStopCondition = SessionStopConditions.DevicePowerOff;
                    break;

                case 1: // Menu
                    sessionStopCondition = SessionStopConditions.SettingsViaMenu;
                    break;

                case 2: // Power button
                    sessionStopCondition = SessionStopConditions.UserInterfaceButton;
                    break;

                case 3: // Mask alert
                    sessionStopCondition = SessionStopConditions.MaskAlert;
                    break;

                case 4: // Lamp Foul
                    sessionStopCondition = SessionStopConditions.LampFoul;
                    break;

                // As with the start cause, client communication is valid only in supervisory
                // packets.
                case 5: // Client communication (disallowed in compliance)
                    sessionStopCondition = SessionStopConditions.ClientCommunications;
                    if (!isSuper)
                    {
                        throw new UdfException("Invalid Session Stop Condition", UDFParserErrorType.BadSessionStopCondition, cause);
                    }
                    break;

                case 6: // Air Filter Timeout
                    sessionStopCondition = SessionStopConditions.FilterTimeOut;
                    break;

                case 7: // Battery low shutdown
                    sessionStopCondition = SessionStopConditions.BatteryLowShutdown;
                    break;

                case 8: // End of therapy day
                    sessionStopCondition = SessionStopConditions.EndOfTherapyDay;
                    break;

                default:
                    sessionStopCondition = SessionStopConditions.Unknown;
                    throw new UdfException("Invalid Session Stop Condition", UDFParserErrorType.BadSessionStopCondition, cause);
            }

            return sessionStopCondition;
        }

        /// <summary>
        /// Parse connection-specific statistics from a PatientDisconnect event for an FC4 packet, add/increment
        /// those statistics, and construct raw event entries.
        /// </summary>
        /// <param name="session"></param>
        /// <param name="eventEnumerator"></param>
        /// <param name="connectionDuration"></param>
        /// <param name="summaryBuilder"></param>
        /// <param name="rawEvent"></param>
        private static void ParseConnectionStatisticsForFC4(TherapySession session, DataEnumerator eventEnumerator,
            TimeSpan connectionDuration, XpapFamilyFC4AndFC5SummaryBuilder summaryBuilder, RawEvent rawEvent)
        {
            // Used for supervisory packets: four mode-dependent pressure bytes, eleven two-byte
            // counters and three leak bytes, all read in a fixed order.
            Q60SeriesTorchAutoAndEncoreConnectTherapyData q60SessionData = session.DeviceSpecificTherapySessionData as Q60SeriesTorchAutoAndEncoreConnectTherapyData;
            if (q60SessionData == null)
            {
                throw new UdfException("Unexpected null value of QSeriesTherapySession", UDFParserErrorType.UnexpectedNullValue);
            }

            // All four bytes are read before the mode is known. If the mode matches none of the
            // branches below, the bytes are consumed but not recorded, so the fields that follow
            // stay aligned.
            byte[] extraFourBytes = new byte[4];

            for (int i = 0; i < extraFourBytes.Length; i++)
            {
                extraFourBytes[i] = eventEnumerator.TryGetNext();
            }

            float pressure;
            // The mode tests run in order and the first match wins, so a session that is both a
            // CPAP check mode and an auto mode takes only the last-CPAP reading.
            if (CalveLin.TherapyDataContainers.DataParsing.Common.TherapyModeUtilities.IsCPAPCheckMode(session.TherapyMode, session.TherapyModeVariant))
            {
                // Example: a byte of 112 becomes 11.2; the builder keeps it as a candidate for the
                // session's last CPAP value.
                pressure = (float)Math.Round((extraFourBytes[0] * PRESSURE_SCALE), 1);
                rawEvent.Data.Add("Last CPAP Pressure", pressure.ToString());
                summaryBuilder.CandidateForLastCpap(pressure);
            }
            else if (CalveLin.TherapyDataContainers.DataParsing.Common.TherapyModeUtilities.IsAutoCPAPMode(session.TherapyMode) || CalveLin.TherapyDataContainers.DataParsing.Common.TherapyModeUtilities.IsAutoTrialMode(session.TherapyMode, session.TherapyModeVariant))
            {
                // Auto CPAP and AutoTrial modes use all four bytes: minimum and maximum titrated
                // pressure, 90th percentile pressure and average pressure. The last two are passed
                // with the connection duration so the builder can weight them across connections.
                pressure = (float)Math.Round((extraFourBytes[0] * PRESSURE_SCALE), 1);
                rawEvent.Data.Add("Minimum Titrated CPAP Pressure", pressure.ToString());
                summaryBuilder.CandidateForMinTitratedCpap(pressure);

                pressure = (float)Math.Round((extraFourBytes[1] * PRESSURE_SCALE), 1);
                rawEvent.Data.Add("Maximum Titrated CPAP Pressure", pressure.ToString());
                summaryBuilder.CandidateForMaxTitratedCpap(pressure);

                pressure = (float)Math.Round((extraFourBytes[2] * PRESSURE_SCALE), 1);
                rawEvent.Data.Add("Ninety percent Pressure", pressure.ToString());
                summaryBuilder.AccumulateNinetyPctCPAPPressure(pressure, connectionDuration);

                pressure = (float)Math.Round((extraFourBytes[3] * PRESSURE_SCALE), 1);
                rawEvent.Data.Add("Average Pressure", pressure.ToString());
                summaryBuilder.ComputeAveragePressure(pressure,connectionDuration);
            }
            else if (CalveLin.TherapyDataContainers.DataParsing.Common.TherapyModeUtilities.IsAutoBiPAPMode(session.TherapyMode))
            {
                // Auto bi-level modes reuse the four bytes for maximum titrated EPAP and IPAP and
                // the 90th percentile EPAP and IPAP.
                pressure = (float)Math.Round((extraFourBytes[0] * PRESSURE_SCALE), 1);
                rawEvent.Data.Add("Maximum Titrated EPAP Pressure", pressure.ToString());
                summaryBuilder.CandidateForMaxTitratedEpap(pressure);

                pressure = (float)Math.Round((extraFourBytes[1] * PRESSURE_SCALE), 1);
                rawEvent.Data.Add("Maximum Titrated IPAP Pressure", pressure.ToString());
                summaryBuilder.CandidateForMaxTitratedIpap(pressure);

                pressure = (float)Math.Round((extraFourBytes[2] * PRESSURE_SCALE), 1);
                rawEvent.Data.Add("Ninety percent EPAP Pressure", pressure.ToString());
                summaryBuilder.AccumulateNinetyPctEPAPPressure(pressure, connectionDuration);

                pressure = (float)Math.Round((extraFourBytes[3] * PRESSURE_SCALE), 1);
                rawEvent.Data.Add("Ninety percent IPAP Pressure", pressure.ToString());
                summaryBuilder.AccumulateNinetyPctIPAPPressure(pressure, connectionDuration);
            }

            // Eleven two-byte fields follow in a fixed order, each reached with one TryMoveNext.
            // The variable timeInMinutes is reused for counts as well as minutes, so only the
            // field label says which unit a value has.
            eventEnumerator.TryMoveNext();
            uint timeInMinutes = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Minutes In Obstructed Airway Apnea", timeInMinutes.ToString());
            summaryBuilder.IncrementTimeInObstructedAirwayApnea(TimeSpan.FromMinutes(timeInMinutes));

            eventEnumerator.TryMoveNext();
            timeInMinutes = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Obstructed Airway Apnea Count", timeInMinutes.ToString());
            summaryBuilder.IncrementObstructedAirwayApneaCounter(timeInMinutes);

            eventEnumerator.TryMoveNext();
            timeInMinutes = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Minutes In Clear Airway Apnea", timeInMinutes.ToString());
            summaryBuilder.IncrementTimeInClearAirwayApnea(TimeSpan.FromMinutes(timeInMinutes));

            eventEnumerator.TryMoveNext();
            timeInMinutes = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Clear Airway Apnea Count", timeInMinutes.ToString());
            summaryBuilder.IncrementClearAirwayApneaCounter(timeInMinutes);

            eventEnumerator.TryMoveNext();
            timeInMinutes = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Minutes In Variable Breathing", timeInMinutes.ToString());
            summaryBuilder.IncrementTimeOfVariableBreathing(TimeSpan.FromMinutes(timeInMinutes));

            eventEnumerator.TryMoveNext();
            timeInMinutes = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Minutes In Large Leak", timeInMinutes.ToString());
            summaryBuilder.IncrementTimeOfLargeLeak(TimeSpan.FromMinutes(timeInMinutes));

            eventEnumerator.TryMoveNext();
            timeInMinutes = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Minutes In Periodic Breathing", timeInMinutes.ToString());
            summaryBuilder.IncrementTimeOfPeriodicBreathing(TimeSpan.FromMinutes(timeInMinutes));

            eventEnumerator.TryMoveNext();
            timeInMinutes = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Severe Snore Count", timeInMinutes.ToString());
            summaryBuilder.IncrementSevereSnoreCounter(timeInMinutes);

            eventEnumerator.TryMoveNext();
            timeInMinutes = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Hypopnea Count", timeInMinutes.ToString());
            summaryBuilder.IncrementHypopneaCounter(timeInMinutes);

            // The large-leak count goes into the raw event only; no summary statistic is updated
            // for it.
            eventEnumerator.TryMoveNext();
            timeInMinutes = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Large Leak AH Count", timeInMinutes.ToString());

            eventEnumerator.TryMoveNext();
            timeInMinutes = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("RERA Count", timeInMinutes.ToString());
            summaryBuilder.IncrementReraCounter(timeInMinutes);

            eventEnumerator.TryMoveNext();
            timeInMinutes = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Flow Limitation", timeInMinutes.ToString());
            summaryBuilder.IncrementFlowLimitationCounter(timeInMinutes);

            // The last three bytes are leak values stored as raw unscaled bytes; the array slot 0
            // is reused only as a holder.
            extraFourBytes[0] = eventEnumerator.TryGetNext();
            rawEvent.Data.Add("Ninety percent Leak", extraFourBytes[0].ToString());
            summaryBuilder.AccumulateNinetyPctTotalLeak(extraFourBytes[0], connectionDuration);

            extraFourBytes[0] = eventEnumerator.TryGetNext();
            rawEvent.Data.Add("Average Leak", extraFourBytes[0].ToString());
            summaryBuilder.AccumulateAverageTotalLeak(extraFourBytes[0], connectionDuration);

            extraFourBytes[0] = eventEnumerator.TryGetNext();
            rawEvent.Data.Add("Maximum Leak", extraFourBytes[0].ToString());
            summaryBuilder.CandidateForMaxLeak(extraFourBytes[0]);
        }

        /// <summary>
        /// Parse connection-specific statistics from a PatientDisconnect event for an FC5 packet, add/increment
        /// those statistics, and construct raw event entries.
        /// </summary>
        /// <param name="session"></param>
        /// <param name="eventEnumerator"></param>
        /// <param name="connectionDuration"></param>
        /// <param name="summaryBuilder"></param>
        /// <param name="rawEvent"></param>
        private static void ParseConnectionStatisticsForFC5(TherapySession session, DataEnumerator eventEnumerator,
            TimeSpan connectionDuration, XpapFamilyFC4AndFC5SummaryBuilder summaryBuilder, RawEvent rawEvent)
        {
            // Used at fcv 5: four mode-dependent pressure bytes, then an AHI group and a leak
            // group, each read or skipped according to the SessionBegin flags.
            Q60SeriesTorchAutoAndEncoreConnectTherapyData q60SessionData = session.DeviceSpecificTherapySessionData as Q60SeriesTorchAutoAndEncoreConnectTherapyData;
            if (q60SessionData == null)
            {
                throw new UdfException("Unexpected null value of QSeriesTherapySession", UDFParserErrorType.UnexpectedNullValue);
            }

            // As in the FC4 reader, the four pressure bytes are consumed regardless of mode.
            byte[] extraFourBytes = new byte[4];

            for (int i = 0; i < extraFourBytes.Length; i++)
            {
                extraFourBytes[i] = eventEnumerator.TryGetNext();
            }

            float pressure;
            if (CalveLin.TherapyDataContainers.DataParsing.Common.TherapyModeUtilities.IsCPAPCheckMode(session.TherapyMode, session.TherapyModeVariant))
            {
                pressure = (float)Math.Round((extraFourBytes[0] * PRESSURE_SCALE), 1);
                rawEvent.Data.Add("Last CPAP Pressure", pressure.ToString());
                summaryBuilder.CandidateForLastCpap(pressure);
            }
            else if (CalveLin.TherapyDataContainers.DataParsing.Common.TherapyModeUtilities.IsAutoCPAPMode(session.TherapyMode) || CalveLin.TherapyDataContainers.DataParsing.Common.TherapyModeUtilities.IsAutoTrialMode(session.TherapyMode, session.TherapyModeVariant) 
                      || session.TherapyMode == TherapyModes.ASVAutomatic /* AutoBilevel in FC5*/)
            {
                // ASVAutomatic, the mode produced for limited fcv 5 devices, joins the auto CPAP
                // branch and fills the same four titration and pressure statistics.
                pressure = (float)Math.Round((extraFourBytes[0] * PRESSURE_SCALE), 1);
                rawEvent.Data.Add("Minimum Titrated CPAP Pressure", pressure.ToString());
                summaryBuilder.CandidateForMinTitratedCpap(pressure);

                pressure = (float)Math.Round((extraFourBytes[1] * PRESSURE_SCALE), 1);
                rawEvent.Data.Add("Maximum Titrated CPAP Pressure", pressure.ToString());
                summaryBuilder.CandidateForMaxTitratedCpap(pressure);

                pressure = (float)Math.Round((extraFourBytes[2] * PRESSURE_SCALE), 1);
                rawEvent.Data.Add("Ninety percent Pressure", pressure.ToString());
                summaryBuilder.AccumulateNinetyPctCPAPPressure(pressure, connectionDuration);

                pressure = (float)Math.Round((extraFourBytes[3] * PRESSURE_SCALE), 1);
                rawEvent.Data.Add("Average Pressure", pressure.ToString());
                summaryBuilder.ComputeAveragePressure(pressure, connectionDuration);
            }
            
            // Holds either a count or a time in minutes, depending on the field being read.
            uint eventCountOrTimeInMins;
            // With AHI logging on, the group is two two-byte values; limited devices report a
            // combined apnea count and full devices an obstructed-apnea count, and the second
            // value is the hypopnea count in both cases.
            if (q60SessionData.AHILoggingSupported)
            {
                eventEnumerator.TryMoveNext();
                eventCountOrTimeInMins = byteManipulator.TryTwoByte(eventEnumerator);

                if (q60SessionData.HasLimitedFunctionality)
                {
                    rawEvent.Data.Add("Apnea Count", eventCountOrTimeInMins.ToString());
                    summaryBuilder.IncrementApneaCounter(eventCountOrTimeInMins);

                    eventEnumerator.TryMoveNext();
                }
                else
                {
                    rawEvent.Data.Add("Obstructed Airway Apnea Count", eventCountOrTimeInMins.ToString());
                    summaryBuilder.IncrementObstructedAirwayApneaCounter(eventCountOrTimeInMins);

                    eventEnumerator.TryMoveNext();
                }

                eventCountOrTimeInMins = byteManipulator.TryTwoByte(eventEnumerator);
                rawEvent.Data.Add("Hypopnea Count", eventCountOrTimeInMins.ToString());
                summaryBuilder.IncrementHypopneaCounter(eventCountOrTimeInMins);
            }
            else
            {
                // Without AHI logging the two two-byte fields are stepped over so the leak group
                // stays aligned.
                eventEnumerator.TryMove(4);
            }
            
            // With leak logging on, the group is a two-byte large-leak time in minutes followed by
            // three single-byte leak values.
            if (q60SessionData.LeakLoggingSupported)
            {
                eventEnumerator.TryMoveNext();
                eventCountOrTimeInMins = byteManipulator.TryTwoByte(eventEnumerator);
                rawEvent.Data.Add("Minutes In Large Leak", eventCountOrTimeInMins.ToString());
                summaryBuilder.IncrementTimeOfLargeLeak(TimeSpan.FromMinutes(eventCountOrTimeInMins));

                extraFourBytes[0] = eventEnumerator.TryGetNext();
                rawEvent.Data.Add("Ninety percent Leak", extraFourBytes[0].ToString());
                summaryBuilder.AccumulateNinetyPctTotalLeak(extraFourBytes[0], connectionDuration);

                extraFourBytes[0] = eventEnumerator.TryGetNext();
                rawEvent.Data.Add("Average Leak", extraFourBytes[0].ToString());
                summaryBuilder.AccumulateAverageTotalLeak(extraFourBytes[0], connectionDuration);

                extraFourBytes[0] = eventEnumerator.TryGetNext();
                rawEvent.Data.Add("Maximum Leak", extraFourBytes[0].ToString());
                summaryBuilder.CandidateForMaxLeak(extraFourBytes[0]);
            }
            else
            {
                // Without leak logging the five positions of the group are stepped over.
                eventEnumerator.TryMove(5);
            }
        }

        /// <summary>
        /// Reads the prescription that follows the SessionBegin byte: a mode byte, a five-byte
        /// pressure block, then either eight skipped positions on limited devices or the
        /// version-specific ramp, comfort, humidity, resistance and other fields. It logs the
        /// pressure settings, stores them for later connects, and returns the decoded settings as
        /// text.
        /// </summary>
        private static Dictionary<string, string> ParsePrescriptionBlock(TherapySession session, DataEnumerator eventEnumerator,
                                                                         bool gpapCapable,
                                                                         XpapFamilyFC4AndFC5SummaryBuilder summaryBuilder, byte fcv)
        {
            // Every helper below adds text entries to this dictionary with Add, so a key written
            // twice would throw.
            Dictionary<string, string> settings = new Dictionary<string, string>();

            Q60SeriesTorchAutoAndEncoreConnectTherapyData q60SessionData;
            q60SessionData = session.DeviceSpecificTherapySessionData as Q60SeriesTorchAutoAndEncoreConnectTherapyData;

            // fcv 5 has its own mode table, which depends on the limited-functionality flag set
            // from the SessionBegin byte just before this call.
            if (fcv == 5)
            {
                session.TherapyMode = ParseTherapyModeSettingFC5(eventEnumerator, settings, q60SessionData);
            }
            else
            {
                session.TherapyMode = ParseTherapyModeSetting(eventEnumerator, settings);
            }

            // The builder learns the mode before the pressure block is parsed;
            // ParseComfortFeatureSettingsWhenReadingRx may replace it later with a
            // comfort-adjusted mode.
            summaryBuilder.SetMode(session.TherapyMode);

            bool optiStartEnabled = false;
            // writingRx is false here, so every pressure value is range-checked and every setting
            // present in the block is emitted as an event.
            List<SettingsChangeEvent> pressureSettings = ParsePressureSettings(session.TherapyMode, eventEnumerator, settings, false, gpapCapable, summaryBuilder, fcv, out optiStartEnabled);

            //Store pressure setting in session data, which will be used during next connect
            if (q60SessionData != null)
            {
                // Kept so ParsePatientConnect can log the same settings at each connect, and so
                // ParseOpeningOrClosingPressures knows whether an adaptive threshold byte is
                // present.
                q60SessionData.PressureSettings = pressureSettings;
                q60SessionData.OptiStartEnabled = optiStartEnabled; // set this so we can parse the patient connect packet
            }

            // Each settings event is logged at relative time zero and copied into the matching
            // summary statistic.
            foreach (SettingsChangeEvent sce in pressureSettings)
            {
                session.AddEvent(sce);

                switch (sce.Type)
                {
                    case SettingsChangeEventType.EPAPSetting:
                        summaryBuilder.SetStatistic(MMAPTypes.EPAPSetting, sce.Value);
                        break;

                    case SettingsChangeEventType.IPAPSetting:
                        summaryBuilder.SetStatistic(MMAPTypes.IPAPSetting, sce.Value);
                        break;

                    case SettingsChangeEventType.MinPressureSetting:
                        summaryBuilder.SetStatistic(MMAPTypes.MinPressureSetting, sce.Value);
                        break;

                    case SettingsChangeEventType.MaxPressureSetting:
                        summaryBuilder.SetStatistic(MMAPTypes.MaxPressureSetting, sce.Value);
                        break;

                    case SettingsChangeEventType.CPAPValue:
                        summaryBuilder.SetStatistic(MMAPTypes.CPAPValue, sce.Value);
                        break;

                    case SettingsChangeEventType.MinEPAPSetting:
                        summaryBuilder.SetStatistic(MMAPTypes.MinEPAPSetting, sce.Value);
                        break;

                    case SettingsChangeEventType.MaxIPAPSetting:
                        summaryBuilder.SetStatistic(MMAPTypes.MaxIPAPSetting, sce.Value);
                        break;

                    // Pressure-support settings are logged as events but produce no summary
                    // statistic.
                    case SettingsChangeEventType.MinPressureSupportSetting:
                    case SettingsChangeEventType.MaxPressureSupportSetting:
                        break;

                    // Any other event type throws; ParsePressureSettings creates only the types
                    // listed above, including CPAPValue for an interleaf session with GPAP active.
                    default:
                        throw new UdfException("Unknown pressure setting type", UDFParserErrorType.BadPressureSettingType, sce);
                }
            }

            // Limited devices carry the remaining fields as eight positions that are stepped over
            // without decoding.
            if (q60SessionData.HasLimitedFunctionality)
            {
                eventEnumerator.TryMove(8);//advance enumerator to read next events that are not available for OSCAR supported devices.
            }
            else
            {
                // The order of the calls below follows the byte order of the block; each helper
                // consumes its own bytes, so moving one call would misread every later field.
                ParseRampSettings(eventEnumerator, settings, false);
                ParseComfortFeatureSettingsWhenReadingRx(session, summaryBuilder, eventEnumerator, settings, fcv);
                ParseHumidificationRxField(eventEnumerator, summaryBuilder, settings, false);
                ParseResistanceSettings(eventEnumerator, settings, false);
                // Returns Reserved 0 For FC5
                if (fcv == 4)
                {
                    ParseAltitudeSetting(eventEnumerator, settings, false);
                }

                // The miscellaneous-enable byte is decoded only at fcv 4; at fcv 5 it is stepped
                // over.
                if (fcv == 4)
                {
                    ParseMiscEnableSettings(eventEnumerator, settings, fcv);
                }
                else
                {
                    eventEnumerator.TryMoveNext();
                }

                // Removed in FC5
                if (fcv == 4)
                {
                    ParseTimeZoneOffsetSettings(eventEnumerator, settings, false);
                }

                // The AutoTrial duration byte is present in both versions.
                ParseAutoTrialDuration(eventEnumerator, settings, false);

                if (fcv == 4)
                {
                    // Removed in FC5
                    ParseBiLevelTrialDuration(eventEnumerator, settings, false);
                    // At fcv 4 five reserved positions close the block.
                    eventEnumerator.TryMove(5); // Reserved 0
                }
            }
            return settings;
        }

        /// <summary>
        /// Decodes the mode byte used for fcv 4 prescriptions and for SetConfig prescriptions of
        /// either version.
        /// </summary>
        private static TherapyModes ParseTherapyModeSetting(DataEnumerator eventEnumerator, Dictionary<string, string> settings)
        {
            byte currentByte = eventEnumerator.TryGetNext();
            // Only the top three bits carry the mode. Example: 0x45 gives (0x45 >> 5) & 0x7 = 2,
            // AutoCPAP. The low five bits are not read, but the byte is consumed, so
            // ParsePressureSettings starts on the following byte.
            int unparsedTherapyMode = (currentByte >> 5) & 0x7;
            // A fix was added for Therapy Mode 36 because it needs to be validated within FC4 and FC5 (for AutoBilevel Mode)
            TherapyModes therapyMode = TherapyModes.Unknown;
            switch (unparsedTherapyMode)
            {
                case 0: // CPAP
                    therapyMode = TherapyModes.CPAP;
                    break;

                case 1: // BiLevel
                    therapyMode = TherapyModes.BiLevel;
                    break;

                case 2: // AutoCPAP
                    therapyMode = TherapyModes.AutoCPAP;
                    break;

                case 3: // AutoBiLevel
                    therapyMode = TherapyModes.AutoBilevel;
                    break;

                case 4: // CPAPCheck
                    therapyMode = TherapyModes.CPAPCheck; // Wed Interleaf Var FC4
                    break;

                case 5: // AutoCPAPCheck
                    therapyMode = TherapyModes.AutoCPAPCheckInterleaf; // Corr - Wed Interleaf Auto FC4
                    break;

                // Values 6 and 7 have no mode in this table and throw BadTherapyModeValueRx.
                default:
                    throw new UdfException("Bad Therapy Mode Rx value", UDFParserErrorType.BadTherapyModeValueRx, unparsedTherapyMode);
            }

            settings.Add("Therapy Mode", therapyMode.ToString());
            return therapyMode;
        }

        /// <summary>
        /// Same bit layout as ParseTherapyModeSetting, but the accepted values depend on the
        /// limited-functionality flag.
        /// </summary>
        private static TherapyModes ParseTherapyModeSettingFC5(DataEnumerator eventEnumerator, Dictionary<string, string> settings, Q60SeriesTorchAutoAndEncoreConnectTherapyData q60AndTorchAutoSeriesTherapyData)
        {
            byte currentByte = eventEnumerator.TryGetNext();
            int unparsedTherapyMode = (currentByte >> 5) & 0x7;
            // A fix was added for Therapy Mode 36 because it needs to be validated within FC4 and FC5 (for AutoBilevel Mode)
            TherapyModes therapyMode = TherapyModes.Unknown;
            // A limited device accepts only mode value 3, which becomes ASVAutomatic; any other
            // value throws.
            if (q60AndTorchAutoSeriesTherapyData.HasLimitedFunctionality)
            {
                if (unparsedTherapyMode == 3)
                {
                    therapyMode = TherapyModes.ASVAutomatic;
                }    
                else
                {
                    throw new UdfException("Bad Therapy Mode Rx value", UDFParserErrorType.BadTherapyModeValueRx, unparsedTherapyMode);
                }
            }
            else
            {
                // A full-function fcv 5 device has no case for value 3, so auto bi-level is
                // rejected here and only CPAP, bi-level, auto CPAP and the two check modes are
                // accepted.
                switch (unparsedTherapyMode)
                {
                    case 0: // CPAP
                        therapyMode = TherapyModes.CPAP;
                        break;

                    case 1: // BiLevel
                        therapyMode = TherapyModes.BiLevel;
                        break;

                    case 2: // AutoCPAP
                        therapyMode = TherapyModes.AutoCPAP;
                        break;

                    case 4: // CPAPCheck
                        therapyMode = TherapyModes.CPAPCheck; // Wed Interleaf Var FC4
                        break;

                    case 5: // AutoCPAPCheck
                        therapyMode = TherapyModes.AutoCPAPCheckInterleaf; // Corr - Wed Interleaf Auto FC4
                        break;

                    default:
                        throw new UdfException("Bad Therapy Mode Rx value", UDFParserErrorType.BadTherapyModeValueRx, unparsedTherapyMode);
                }
            }
            settings.Add("Therapy Mode", therapyMode.ToString());
            return therapyMode;
        }

        /// <summary>
        /// Reads the five-byte pressure block for the given mode. With writingRx false, as for
        /// compliance data, every value is range-checked and emitted. With writingRx true, as for
        /// SetConfig, a modify bit chooses which values are written and the range checks are
        /// skipped. optiStartEnabled stays false unless an fcv 4 auto mode sets it.
        /// </summary>
        private static List<SettingsChangeEvent> ParsePressureSettings(TherapyModes therapyMode, DataEnumerator eventEnumerator, Dictionary<string, string> settings, bool writingRx,
            bool gpapCapable, XpapFamilyFC4AndFC5SummaryBuilder summaryBuilder, byte fcv, out bool optiStartEnabled)
        {
            // Settings events are returned to the caller and logged there; this method itself adds
            // only text entries and GPAP statistics.
            List<SettingsChangeEvent> eventsCreated = new List<SettingsChangeEvent>();
            optiStartEnabled = false;
            switch (therapyMode)
            {
                // Limited devices carry no readable pressure settings, so the block is stepped
                // over and an empty list is returned.
                case TherapyModes.ASVAutomatic:
                    eventEnumerator.TryMove(5);//advance enumerator to read next events that are not available for OSCAR supported devices.
                    break;

                // In CPAP mode the block is the CPAP value, three zero bytes and a flag byte: five
                // positions in total.
                case TherapyModes.CPAP:
                    SettingsChangeEvent cpapPressureSetting = ParseSinglePressureSetting(eventEnumerator,
                                                                                          SettingsChangeEventType.CPAPValue,
                                                                                          writingRx);
                    // The three positions after the CPAP value are stepped over in both branches,
                    // so the flag byte read next is the fifth byte of the block.
                    eventEnumerator.TryMove(3);     // skip the E/I settings which are 0
                    if (!writingRx)
                    {
                        eventsCreated.Add(cpapPressureSetting);
                        settings.Add("CPAPSetting",
                                     cpapPressureSetting.Value.ToString(CultureInfo.InvariantCulture));

                        // At fcv 4 bit 0x08 of the flag byte tells whether GPAP is active, but
                        // only when the SessionBegin byte reported GPAP capability; at fcv 5 the
                        // byte is read and ignored.
                        byte variableCpapByte = eventEnumerator.TryGetNext();
                        if (fcv == 4)
                        {
                            if (gpapCapable)
                            {
                                bool gpapActive = !((variableCpapByte & 0x08) == 0);
                                summaryBuilder.SetStatistic(CounterTypes.GPAP, gpapActive ? (uint)1 : 0);

                                settings.Add("GPAPActive", gpapActive.ToString(CultureInfo.InvariantCulture).ToLowerInvariant());
                            }
                        }

                    }
                    else // prescription
                    {
                        // In a SetConfig prescription the CPAP value is reported only when its
                        // modify bit 0x80 is set, and no settings event is returned in this
                        // branch.
                        byte parsedByte = eventEnumerator.TryGetNext();

                        bool modifyCPAP = (parsedByte & 0x80) != 0;
                        settings.Add("ModifyCPAP", modifyCPAP.ToString(CultureInfo.InvariantCulture).ToLowerInvariant());
                        if (modifyCPAP)
                        {
                            settings.Add("CPAPSetting",
                                         cpapPressureSetting.Value.ToString(CultureInfo.InvariantCulture));
                        }

                        // GPAP flags nest in this byte: 0x04 modify, then 0x01 enable, then 0x02
                        // reset, each read only when the previous one is set.
                        if (gpapCapable)
                        {
                            bool modifyGPAP = (parsedByte & 0x04) != 0;
                            settings.Add("ModifyGPAP", modifyGPAP.ToString(CultureInfo.InvariantCulture).ToLowerInvariant());
                            if (modifyGPAP)
                            {
                                bool enableGPAP = (parsedByte & 0x01) != 0;
                                settings.Add("EnableGPAP", enableGPAP.ToString(CultureInfo.InvariantCulture).ToLowerInvariant());
                                if (enableGPAP)
                                {
                                    bool resetGPAP = (parsedByte & 0x02) != 0;
                                    settings.Add("ResetGPAP", resetGPAP.ToString(CultureInfo.InvariantCulture).ToLowerInvariant());
                                }
                            }
                        }
                    }
                    break;

                // In bi-level mode the block is EPAP, IPAP, two zero pressure-support bytes and
                // one further byte: five positions.
                case TherapyModes.BiLevel:
                    SettingsChangeEvent epapPressureSetting = ParseSinglePressureSetting(eventEnumerator,
                                                                                          SettingsChangeEventType.EPAPSetting,
                                                                                          writingRx);
                    SettingsChangeEvent ipapPressureSetting = ParseSinglePressureSetting(eventEnumerator,
                                                                                          SettingsChangeEventType.IPAPSetting,
                                                                                          writingRx);

                    // Both pressures have already been read, so these two steps land on the fifth
                    // byte of the block.
                    eventEnumerator.TryMove(2); // skip the min/max PS settings which are 0
                    if (!writingRx)
                    {
                        eventsCreated.Add(epapPressureSetting);
                        settings.Add("EPAPSetting",
                                     epapPressureSetting.Value.ToString(CultureInfo.InvariantCulture));

                        eventsCreated.Add(ipapPressureSetting);
                        settings.Add("IPAPSetting",
                                     ipapPressureSetting.Value.ToString(CultureInfo.InvariantCulture));

                        eventEnumerator.TryMoveNext(); // skip the torch comfort byte
                    }
                    else // prescription
                    {
                        // In a SetConfig prescription bits 0x80 and 0x40 select whether EPAP and
                        // IPAP are written; unselected values are read but neither returned nor
                        // reported.
                        byte parsedByte = eventEnumerator.TryGetNext();

                        bool modifyEPAP = (parsedByte & 0x80) != 0;
                        settings.Add("ModifyEPAP", modifyEPAP.ToString(CultureInfo.InvariantCulture).ToLowerInvariant());

                        bool modifyIPAP = (parsedByte & 0x40) != 0;
                        settings.Add("ModifyIPAP", modifyIPAP.ToString(CultureInfo.InvariantCulture).ToLowerInvariant());

                        if (modifyEPAP)
                        {
                            eventsCreated.Add(epapPressureSetting);
                            settings.Add("EPAPSetting",
                                         epapPressureSetting.Value.ToString(CultureInfo.InvariantCulture));
                        }

                        if (modifyIPAP)
                        {
                            eventsCreated.Add(ipapPressureSetting);
                            settings.Add("IPAPSetting",
                                         ipapPressureSetting.Value.ToString(CultureInfo.InvariantCulture));
                        }
                    }
                    break;

                case TherapyModes.AutoCPAP:
#pragma warning disable 612,618
                case TherapyModes.CPAPCheck:
#pragma warning restore 612,618
                    // Auto CPAP and CPAP check share a layout: minimum, maximum, two zero bytes
                    // and an option byte.
                    SettingsChangeEvent minPressureSetting = ParseSinglePressureSetting(eventEnumerator,
                                                                                         SettingsChangeEventType.
                                                                                             MinPressureSetting,
                                                                                         writingRx);
                    SettingsChangeEvent maxPressureSetting = ParseSinglePressureSetting(eventEnumerator,
                                                                                         SettingsChangeEventType.
                                                                                             MaxPressureSetting,
                                                                                         writingRx);
                    
                    eventEnumerator.TryMove(2); // skip the E/I settings following these, 0's in this therapy mode
                    
                    // Option byte layout: 0x80 modify minimum, 0x40 modify maximum, 0x20 OptiStart
                    // enable and 0x10 set meaning leave OptiStart unchanged. Example: 0xE0 at fcv
                    // 4 modifies both pressures and turns OptiStart on.
                    byte opt = eventEnumerator.TryGetNext();
                    bool modifyMinPressure = (opt & 0x80) != 0;
                    // When reading compliance data the modify bits are ignored and both pressures
                    // are always returned.
                    if ((!writingRx || modifyMinPressure))
                    {
                        eventsCreated.Add(minPressureSetting);
                        settings.Add("Minimum Pressure",
                                     minPressureSetting.Value.ToString(CultureInfo.InvariantCulture));
                    }
                    
                    bool modifyMaxPressure = (opt & 0x40) != 0;
                    if ((!writingRx || modifyMaxPressure))
                    {
                        eventsCreated.Add(maxPressureSetting);
                        settings.Add("Maximum Pressure",
                                     maxPressureSetting.Value.ToString(CultureInfo.InvariantCulture));
                    }
                    
                    if (writingRx)
                    {
                        settings.Add("ModifyMinPressure", modifyMinPressure.ToString(CultureInfo.InvariantCulture).ToLowerInvariant());
                        settings.Add("ModifyMaxPressure", modifyMaxPressure.ToString(CultureInfo.InvariantCulture).ToLowerInvariant());
                    }

                    // Returns This Value is Reserved 0 in FC5
                    if (fcv == 4)
                    {
                        // At fcv 4 a clear 0x10 bit means OptiStart is being set. In compliance
                        // data the enable bit is always read, so optiStartEnabled reflects bit
                        // 0x20 whatever bit 0x10 holds.
                        bool modifyOptistart = ((opt & 0x10) == 0);
                        if (!writingRx || modifyOptistart)
                        {
                            optiStartEnabled = !((opt & 0x20) == 0);
                            settings.Add("EnableOptiStart", optiStartEnabled.ToString(CultureInfo.InvariantCulture).ToLowerInvariant());
                        }

                        if (writingRx)
                        {
                            settings.Add("OptiStartNoChange", (!modifyOptistart).ToString(CultureInfo.InvariantCulture).ToLowerInvariant());
                        }
                    }
                    break;

                case TherapyModes.AutoBilevel:  //NOTE: AutoBILevel is NOT applicable for FC5
                    // Bytes  5 thru 8 - min/max IPAP/PS (in that order) 
                    // NOTE: odd that min PS is BEFORE max PS in the prescription block, but max PS is BEFORE min PS in compliance events, 

                    if (fcv == 5)
                    {
                        throw new UdfException("AutoBILevel is not applicable for XPAP FCV5");
                    }

                    // At fcv 4 the block is four pressures, minimum EPAP, maximum IPAP, minimum
                    // and maximum pressure support, each range-checked when reading, followed by
                    // one option byte.
                    SettingsChangeEvent minEpapSetting = ParseSinglePressureSetting(eventEnumerator,
                                                                                     SettingsChangeEventType.MinEPAPSetting,
                                                                                     writingRx);
                    SettingsChangeEvent maxIpapSetting = ParseSinglePressureSetting(eventEnumerator,
                                                                                     SettingsChangeEventType.MaxIPAPSetting,
                                                                                     writingRx);
                    SettingsChangeEvent minPsSetting = ParseSinglePressureSetting(eventEnumerator,
                                                                                   SettingsChangeEventType.
                                                                                       MinPressureSupportSetting,
                                                                                   writingRx);
                    SettingsChangeEvent maxPsSetting = ParseSinglePressureSetting(eventEnumerator,
                                                                                   SettingsChangeEventType.
                                                                                       MaxPressureSupportSetting,
                                                                                   writingRx);

                    // Modify bits 0x80 to 0x10 follow the order of the four pressures; bit 0x08
                    // enables OptiStart and a clear 0x04 means OptiStart is being set.
                    byte optByte = eventEnumerator.TryGetNext();
                    bool modifyMinEpap = (optByte & 0x80) != 0;
                    if ((!writingRx || modifyMinEpap))
                    {
                        eventsCreated.Add(minEpapSetting);
                        settings.Add("MinEPAPSetting",
                                     minEpapSetting.Value.ToString(CultureInfo.InvariantCulture));
                    }

                    bool modifyMaxIpap = (optByte & 0x40) != 0;
                    if ((!writingRx || modifyMaxIpap))
                    {
                        eventsCreated.Add(maxIpapSetting);
                        settings.Add("MaxIPAPSetting",
                                     maxIpapSetting.Value.ToString(CultureInfo.InvariantCulture));
                    }

                    bool modifyMinPs = (optByte & 0x20) != 0;
                    if ((!writingRx || modifyMinPs))
                    {
                        eventsCreated.Add(minPsSetting);
                        settings.Add("MinPressureSupportSetting",
                                     minPsSetting.Value.ToString(CultureInfo.InvariantCulture));
                    }

                    bool modifyMaxPs = (optByte & 0x10) != 0;
                    if ((!writingRx || modifyMaxPs))
                    {
                        eventsCreated.Add(maxPsSetting);
                        settings.Add("MaxPressureSupportSetting",
                                     maxPsSetting.Value.ToString(CultureInfo.InvariantCulture));
                    }

                    if (writingRx)
                    {
                        settings.Add("ModifyMinEPAP", modifyMinEpap.ToString(CultureInfo.InvariantCulture).ToLowerInvariant());
                        settings.Add("ModifyMaxIPAP", modifyMaxIpap.ToString(CultureInfo.InvariantCulture).ToLowerInvariant());
                        settings.Add("ModifyMinPS", modifyMinPs.ToString(CultureInfo.InvariantCulture).ToLowerInvariant());
                        settings.Add("ModifyMaxPS", modifyMaxPs.ToString(CultureInfo.InvariantCulture).ToLowerInvariant());
                    }

                    // Returns This Value is Reserved 0 in FC5
                    bool modifyOptiStart = (optByte & 0x04) == 0;
                    // As in the auto CPAP branch, compliance data always yields the OptiStart
                    // state from bit 0x08.
                    if (!writingRx || modifyOptiStart)
                    {
                        optiStartEnabled = !((optByte & 0x08) == 0);
                        settings.Add("EnableOptiStart", optiStartEnabled.ToString(CultureInfo.InvariantCulture).ToLowerInvariant());
                    }

                    if (writingRx)
                    {
                        settings.Add("OptiStartNoChange", (!modifyOptiStart).ToString(CultureInfo.InvariantCulture).ToLowerInvariant());
                    }

                    break;
#pragma warning disable 612,618
                case TherapyModes.AutoCPAPCheckInterleaf: // Wed Interleaf Auto FC5 Rx
                    // Compliance layout for the interleaf mode: minimum, maximum, baseline, a 90th
                    // percentile byte and a byte with the GPAP bit.
                    if (!writingRx) // Compliance event - recorded
                    {
                        SettingsChangeEvent minCPAPCheckPressureSetting = ParseSinglePressureSetting(eventEnumerator,
                                                                                                   SettingsChangeEventType.
                                                                                                       MinPressureSetting,
                                                                                                   writingRx);
                        SettingsChangeEvent maxCPAPCheckPressureSetting = ParseSinglePressureSetting(eventEnumerator,
                                                                                                   SettingsChangeEventType.
                                                                                                       MaxPressureSetting,
                                                                                                   writingRx);
                        // A baseline of 0 means the 90 percent AutoTrial pressure is used instead
                        // of a fixed value.
                        byte baselineCPAPCheckPressure = eventEnumerator.TryGetNext();

                        float pressureSetting = (float)Math.Round((baselineCPAPCheckPressure * PRESSURE_SCALE), 1);
                        settings.Add("BaselineCPAPCheckSetting",
                                     baselineCPAPCheckPressure == 0
                                         ? "Use 90 Percent AutoTrial Pressure"
                                         : pressureSetting.ToString(CultureInfo.InvariantCulture));

                        // Example: baseline 0 and next byte 95 leave pressureSetting at 9.5. A
                        // nonzero baseline such as 80 keeps 8.0 and steps over the 90th percentile
                        // byte.
                        if (baselineCPAPCheckPressure == 0) // read 90% Pressure
                        {
                            byte ninetyPctCPAPCheckPressure = eventEnumerator.TryGetNext();
                            pressureSetting = (float)Math.Round((ninetyPctCPAPCheckPressure * PRESSURE_SCALE), 1);
                            settings.Add("NinetyPctCPAPCheckSetting",
                                        pressureSetting.ToString(CultureInfo.InvariantCulture));
                        }
                        else // advance the enumerator to skip the next byte for 90% pressure.
                        {
                            eventEnumerator.TryMoveNext();
                        }

                        //  GPAP Handling
                        bool gpapActive = false;
                        // The GPAP byte is always consumed. Its bit 0x08 is read only at fcv 4 on
                        // a GPAP-capable device, so at fcv 5 gpapActive stays false.
                        byte variableCpapByte = eventEnumerator.TryGetNext();
                        if (gpapCapable && fcv == 4) //gpap can't be on by default for FC5
                        {
                            gpapActive = !((variableCpapByte & 0x08) == 0);
                            summaryBuilder.SetStatistic(CounterTypes.GPAP, gpapActive ? (uint)1 : 0);

                            settings.Add("GPAPActive", gpapActive.ToString(CultureInfo.InvariantCulture).ToLowerInvariant());
                        }

                        // With GPAP active a single CPAPValue setting at pressureSetting, baseline
                        // or 90th percentile, replaces the minimum and maximum settings; otherwise
                        // both are returned as events.
                        if (gpapCapable && gpapActive != false)
                        {
                            eventsCreated.Add(new SettingsChangeEvent(SettingsChangeEventType.CPAPValue,
                                                                       TimeSpan.Zero, pressureSetting));
                        }
                        else
                        {
                            eventsCreated.Add(minCPAPCheckPressureSetting);
                            settings.Add("MinCPAPCheckSetting",
                                         minCPAPCheckPressureSetting.Value.ToString(CultureInfo.InvariantCulture));

                            eventsCreated.Add(maxCPAPCheckPressureSetting);
                            settings.Add("MaxCPAPCheckSetting",
                                         maxCPAPCheckPressureSetting.Value.ToString(CultureInfo.InvariantCulture));
                        }
                    }
                    else // Prescriptions
                    {
                        // SetConfig layout for the interleaf mode: two skipped pressures, the
                        // baseline, a skipped 90th percentile byte and a flag byte, five positions
                        // in all.
                        eventEnumerator.TryMove(2); // dont care cpapmax, but want to move past this
                        byte baselineCPAPCheckPressure = eventEnumerator.TryGetNext();
                        float pressureSetting = (float)Math.Round((baselineCPAPCheckPressure * PRESSURE_SCALE), 1);

                        eventEnumerator.TryMoveNext(); // skipped the next byte past 90% pressure
                        // Bit 0x80 selects whether the baseline is reported; the GPAP bits use the
                        // same nested layout as in CPAP mode but only at fcv 4.
                        byte parsedByte = eventEnumerator.TryGetNext();

                        bool modifyBaselineCPAP = (parsedByte & 0x80) != 0;
                        settings.Add("ModifyBaselineCPAP", modifyBaselineCPAP.ToString(CultureInfo.InvariantCulture).ToLowerInvariant());
                        if (modifyBaselineCPAP)
                        {
                            settings.Add("BaselineCPAPCheckSetting",
                                         baselineCPAPCheckPressure == 0
                                             ? "Use 90 Percent AutoTrial Pressure"
                                             : pressureSetting.ToString(CultureInfo.InvariantCulture));
                        }

                        if (gpapCapable && fcv == 4)
                        {
                            bool modifyGPAP = (parsedByte & 0x04) != 0;
                            settings.Add("ModifyGPAP", modifyGPAP.ToString(CultureInfo.InvariantCulture).ToLowerInvariant());
                            if (modifyGPAP)
                            {
                                bool enableGPAP = (parsedByte & 0x01) != 0;
                                settings.Add("EnableGPAP", enableGPAP.ToString(CultureInfo.InvariantCulture).ToLowerInvariant());
                                if (enableGPAP)
                                {
                                    bool resetGPAP = (parsedByte & 0x02) != 0;
                                    settings.Add("ResetGPAP", resetGPAP.ToString(CultureInfo.InvariantCulture).ToLowerInvariant());
                                }
                            }
                        }
                    }
                    break;
#pragma warning restore 612,618
                // Modes without a pressure layout here, for example the comfort-adjusted modes,
                // throw BadTherapyModeValueRx.
                default:
                    throw new UdfException("Bad Therapy Mode Rx value", UDFParserErrorType.BadTherapyModeValueRx, therapyMode);
            }

            return eventsCreated;
        }

        /// <summary>
        /// Reads one pressure byte and scales it by 0.1. Range checks run only when reading
        /// compliance data; a SetConfig value is returned unchecked.
        /// </summary>
        private static SettingsChangeEvent ParseSinglePressureSetting(DataEnumerator eventEnumerator,
                                                                      SettingsChangeEventType pressureType,
                                                                      bool writingRx)
        {
            // LSB1 presssure setting
            byte unscaledPressure = eventEnumerator.TryGetNext();
            // Example: raw 85 gives 8.5. The event is created at relative time zero; callers add
            // it to the log or re-log it at connect times.
            float pressure = (float)Math.Round((unscaledPressure * PRESSURE_SCALE), 1);

            //If we are reading the pressure setting from Rx, we should check for the bounds
            if (!writingRx)
            {
                // Example: raw 30 (3.0) as a CPAP value throws BadCPAPPressureValue, while the
                // same byte as a pressure-support value passes because that type has only an upper
                // bound.
                switch (pressureType)
                {
                    case SettingsChangeEventType.CPAPValue:
                    case SettingsChangeEventType.MaxPressureSetting:
                    case SettingsChangeEventType.MinPressureSetting:
                        if (unscaledPressure < MIN_CPAP_PRESSURE || unscaledPressure > MAX_CPAP_PRESSURE)
                        {
                            throw new UdfException("Bad CPAP Pressure Rx value", UDFParserErrorType.BadCPAPPressureValue,
                                                   pressure);
                        }
                        break;

                    case SettingsChangeEventType.IPAPSetting:
                    case SettingsChangeEventType.EPAPSetting:
                    case SettingsChangeEventType.MinEPAPSetting:
                    case SettingsChangeEventType.MaxIPAPSetting:
                        if (unscaledPressure < MIN_BIPAP_PRESSURE || unscaledPressure > MAX_BIPAP_PRESSURE)
                        {
                            throw new UdfException("Bad Bi-PAP Pressure Rx value", UDFParserErrorType.BadBiPAPPressureValue,
                                                   pressure);
                        }
                        break;

                    case SettingsChangeEventType.MinPressureSupportSetting:
                    case SettingsChangeEventType.MaxPressureSupportSetting:
                        if (unscaledPressure > MAX_PRESSURE_SUPPORT)
                        {
                            throw new UdfException("Bad Max Pressure Support Rx value", UDFParserErrorType.BadPressureSupportValue,
                                                   pressure);
                        }
                        break;
                }
            }

            return new SettingsChangeEvent(pressureType, TimeSpan.Zero, pressure);
        }

        /// <summary>
        /// Reads two bytes: a ramp time and a ramp start pressure.
        /// </summary>
        private static void ParseRampSettings(DataEnumerator eventEnumerator, Dictionary<string, string> settings, bool writingRx)
        {
            uint byteParsed = eventEnumerator.TryGetNext(); // Read the Time Ramp Setting
            bool modify = true;
            // In a SetConfig prescription bit 0x80 is the modify flag, and the ramp time is
            // validated only when it is set. Compliance data always validates it.
            if (writingRx)
            {
                modify = ((byteParsed & 0x80) != 0);
                settings.Add("Modify Ramp Time", modify.ToString(CultureInfo.InvariantCulture).ToLowerInvariant());
            }

            if (modify)
            {
                // The low seven bits are the ramp time and must be a multiple of 5 no larger than
                // 45. Example: 0x8F gives 15 and passes; 17 fails because (17 / 5) * 5 = 15. A
                // value of 0 passes and is shown as "Disabled".
                uint unscaledRampValue = byteParsed & 0x7F;

                settings.Add("Ramp Time",
                             unscaledRampValue == 0
                                 ? "Disabled"
                                 : unscaledRampValue.ToString(CultureInfo.InvariantCulture));

                // The entry is added before the check, so a rejected value has already been
                // written to the settings when the exception is thrown.
                if (unscaledRampValue > 45 || (unscaledRampValue / 5) * 5 != unscaledRampValue)
                {
                    throw new UdfException("Bad Ramp Time Rx value", UDFParserErrorType.BadRampTimeValue, unscaledRampValue);
                }
            }

            // The start-pressure byte is read whether or not the ramp time was modified; a scaled
            // value of 0 is shown as "Disabled".
            byte unscaledPressure = eventEnumerator.TryGetNext(); // Read the Pressure Ramp Setting
            float pressure = (float)Math.Round((unscaledPressure * PRESSURE_SCALE), 1);

            settings.Add("Ramp Start Pressure",
                         pressure == 0 ? "Disabled" : pressure.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// SetConfig variant of the comfort byte: the decoded values are discarded and only the
        /// text entries written into settings remain.
        /// </summary>
        private static void ParseComfortFeatureSettingsWhenWritingRx(DataEnumerator eventEnumerator,
                                                                     Dictionary<string, string> settings)
        {
            bool comfortEnable;
            XpapFC4AndFC5ComfortTypeCodes comfortType;
            byte comfortSetting; // not used

            ExtractComfortFeatureSettings(eventEnumerator, settings, true, out comfortEnable, out comfortType,
                                          out comfortSetting);
        }

        /// <summary>
        /// FC4: If comfortEnable is true, we need to use the resulting comfortType to
        /// figure out the therapy mode of our session, which means this one line of bytes in the UDF constitutes
        /// a therapy mode change.  We need to throw another StateChangeEvent in the log at the place the bytes
        /// appear, as well as update our session's therapyMode field and adjust other summary material based
        /// on the therapy mode at whatever point in time it is.  Since we are currently positioned at the point
        /// at which we discovered the end of the Prescription block, the comfort bytes can be thought of as coming
        /// immediately after the prescription block for the purposes of Therapy Mode determination (i.e. no effect
        /// on summaries we already created at the Prescription block).
        /// </summary>
        /// <param name="session"></param>
        /// <param name="summaryBuilder"></param>
        /// <param name="eventEnumerator"></param>
        /// <param name="settings"></param>
        private static void ParseComfortFeatureSettingsWhenReadingRx(TherapySession session, XpapFamilyFC4AndFC5SummaryBuilder summaryBuilder,
            DataEnumerator eventEnumerator, Dictionary<string, string> settings, byte fcv)
        {
            bool comfortEnable;
            XpapFC4AndFC5ComfortTypeCodes comfortType;
            byte comfortSetting;

            ExtractComfortFeatureSettings(eventEnumerator, settings, false, out comfortEnable, out comfortType,
                                          out comfortSetting);

            // Only an enabled comfort feature can change the mode; a disabled one leaves the mode
            // and the ramp statistic untouched.
            if (comfortEnable) // modify therapy mode
            {
                TherapyModes currentMode = session.TherapyMode;
                TherapyModes revisedMode = TherapyModes.Unknown;

                // The new mode depends on the pairing of current mode and comfort type; an
                // unsupported pairing throws BadComfortTypeForMode.
                switch (currentMode)
                {
                    case TherapyModes.CPAP:
                        switch (comfortType)
                        {
                            case XpapFC4AndFC5ComfortTypeCodes.SoftPAP:
                                revisedMode = TherapyModes.SoftPAP;
                                break;

                            case XpapFC4AndFC5ComfortTypeCodes.SoftTrac:
                                revisedMode = TherapyModes.SoftTrac;
                                break;

                            case XpapFC4AndFC5ComfortTypeCodes.P_TRx:
                                revisedMode = TherapyModes.P_TRx;
                                break;

                            default:
                                throw new UdfException("Comfort Type incompatible with Therapy Mode", UDFParserErrorType.BadComfortTypeForMode,
                                    comfortType);
                        }
                        break;

                    case TherapyModes.AutoCPAP:
                        switch (comfortType)
                        {
                            case XpapFC4AndFC5ComfortTypeCodes.SoftPAP:
                                revisedMode = TherapyModes.AutoPAP;
                                break;

                            case XpapFC4AndFC5ComfortTypeCodes.SoftTrac:
                                revisedMode = TherapyModes.AutoSoftTrac;
                                break;

                            case XpapFC4AndFC5ComfortTypeCodes.SmartStop:
                                revisedMode = TherapyModes.SmartStopAuto;
                                break;
                            
                            // P_TRx with auto CPAP is accepted only at fcv 5; at fcv 4 it falls to
                            // the default case and throws.
                            case XpapFC4AndFC5ComfortTypeCodes.P_TRx when fcv == 5:
                                revisedMode = TherapyModes.AutoP_TRx; //Wed Interleaf Auto FC5 only
                                break;
                            default:
                            throw new UdfException("Comfort Type incompatible with Therapy Mode", UDFParserErrorType.BadComfortTypeForMode,
                                    comfortType);
                        }
                        break;

                    case TherapyModes.CPAPCheck:// Wed Interleaf Var FC4
                        switch (comfortType)
                        {
                            case XpapFC4AndFC5ComfortTypeCodes.SoftPAP:
                                revisedMode = TherapyModes.SoftPAPInterleaf;
                                break;

                            case XpapFC4AndFC5ComfortTypeCodes.SoftTrac:
                                revisedMode = TherapyModes.SoftStopInterleaf;
                                break;

                            default:
                                throw new UdfException("Comfort Type incompatible with Therapy Mode", UDFParserErrorType.BadComfortTypeForMode,
                                    comfortType);
                        }
                        break;

#pragma warning disable 612,618
                    case TherapyModes.AutoCPAPCheckInterleaf: // Corr - Wed Interleaf Auto FC4
#pragma warning restore 612,618
                        switch (comfortType)
                        {
                            case XpapFC4AndFC5ComfortTypeCodes.SoftPAP:
                                revisedMode = TherapyModes.AutoPAPInterleaf;
                                break;
                            
                            case XpapFC4AndFC5ComfortTypeCodes.SoftTrac:
                                revisedMode = TherapyModes.AutoSoftStopInterleaf;
                                break;

                            default:
                                throw new UdfException("Comfort Type incompatible with Therapy Mode", UDFParserErrorType.BadComfortTypeForMode,
                                    comfortType);
                        }
                        break;

                    case TherapyModes.BiLevel:
                        switch (comfortType)
                        {
                            case XpapFC4AndFC5ComfortTypeCodes.SoftPAP:
                                revisedMode = TherapyModes.BilevelWspo2;
                                break;

                            case XpapFC4AndFC5ComfortTypeCodes.SoftStop:
                                revisedMode = TherapyModes.BilevelSoftStop;
                                break;

                            default:
                                throw new UdfException("Comfort Type incompatible with Therapy Mode", UDFParserErrorType.BadComfortTypeForMode, 
                                    comfortType);
                        }
                        break;

                    case TherapyModes.AutoBilevel:
                        switch (comfortType)
                        {
                            case XpapFC4AndFC5ComfortTypeCodes.SoftPAP:
                                revisedMode = TherapyModes.AutoBilevelWspo2;
                                break;

                            case XpapFC4AndFC5ComfortTypeCodes.SoftStop:
                                revisedMode = TherapyModes.AutoBilevelSoftStop;
                                break;

                            default:
                                throw new UdfException("Comfort Type incompatible with Therapy Mode", UDFParserErrorType.BadComfortTypeForMode,
                                    comfortType);
                        }
                        break;

                    // These modes cannot be modified with comfort bits
                    case TherapyModes.ASV:
                    // For these modes, and for any current mode without a case, revisedMode stays
                    // Unknown, so the mode is kept but the comfort setting is still logged below.
                    case TherapyModes.BilevelWspo2:
                        break;
                }

                // A changed mode is also pushed to the builder, so statistics finished later use
                // the comfort-adjusted mode.
                if (revisedMode != TherapyModes.Unknown) // we made a therapy mode change!
                {
                    session.TherapyMode = revisedMode;
                    summaryBuilder.SetMode(session.TherapyMode);
                }

                // The comfort setting, 1..3 or 1..4 for SmartStop, is logged as a Ramp settings
                // event at time zero and as the RampSetting statistic.
                session.AddEvent(new SettingsChangeEvent(SettingsChangeEventType.Ramp, TimeSpan.Zero, comfortSetting));
                summaryBuilder.SetStatistic(MMAPTypes.RampSetting, (float)comfortSetting);
            }
        }

        /// <summary>
        /// Decodes the comfort byte: 0x80 enable, 0x40 lock, bits 5..3 type, bits 2..0 setting.
        /// Example: 0x9A gives enabled, unlocked, type code 3 and setting 2.
        /// </summary>
        private static void ExtractComfortFeatureSettings(DataEnumerator eventEnumerator, Dictionary<string, string> settings, bool writingRx,
            out bool comfortEnable, out XpapFC4AndFC5ComfortTypeCodes comfortType, out byte comfortSetting)
        {
            byte parsedByte = eventEnumerator.TryGetNext();
            // When the feature is disabled only the enable entry is written, and the out values
            // stay at type -1 and setting 0.
            comfortEnable = !((parsedByte & 0x80) == 0);

            settings.Add("Comfort Feature Enabled", comfortEnable.ToString(CultureInfo.InvariantCulture));
            // The out parameters get defaults before any decoding, so callers receive defined
            // values on every return path.
            comfortType = (XpapFC4AndFC5ComfortTypeCodes)(-1);
            comfortSetting = 0;
            if (comfortEnable)
            {
                bool comfortLocked = !((parsedByte & 0x40) == 0);

                settings.Add("Comfort Feature Locked",
                             comfortLocked.ToString(CultureInfo.InvariantCulture));

                // Three bits can give 0..7; a value the enum does not define keeps -1 and throws
                // BadComfortTypeValueRx after its text has been written to settings.
                int unparsedComfortType = (parsedByte >> 3) & 0x07;

                comfortType = (XpapFC4AndFC5ComfortTypeCodes)(-1);
                if (Enum.IsDefined(typeof(XpapFC4AndFC5ComfortTypeCodes), unparsedComfortType))
                {
                    comfortType = (XpapFC4AndFC5ComfortTypeCodes)Enum.ToObject(typeof(XpapFC4AndFC5ComfortTypeCodes), unparsedComfortType);
                }

                settings.Add("Comfort Type", comfortType.ToString());

                if (comfortType == (XpapFC4AndFC5ComfortTypeCodes)(-1))
                {
                    throw new UdfException("Bad Comfort Type Rx value", UDFParserErrorType.BadComfortTypeValueRx,
                                           comfortType);
                }

                // A setting of 0 means "No Change" in a SetConfig prescription and is rejected in
                // compliance data.
                comfortSetting = (byte)(parsedByte & 0x07);

                if (comfortSetting == 0)
                {
                    if (writingRx)
                    {
                        settings.Add("Comfort Setting", "No Change");
                    }
                    else
                    {
                        throw new UdfException("Bad Comfort Setting Rx value", UDFParserErrorType.BadComfortSettingValueRx,
                                               comfortSetting);
                    }
                }
                else
                {
                    settings.Add("Comfort Setting", comfortSetting.ToString(CultureInfo.InvariantCulture));

                    // SmartStop allows settings up to 4, every other type up to 3, so a setting of
                    // 4 passes only for SmartStop.
                    if (comfortType == XpapFC4AndFC5ComfortTypeCodes.SmartStop)
                    {
                        if (comfortSetting > 4)
                        {
                            throw new UdfException("Bad Comfort Setting Rx value", UDFParserErrorType.BadComfortSettingValueRx,
                                                   comfortSetting);
                        }
                    }
                    else
                    {
                        if (comfortSetting > 3)
                        {
                            throw new UdfException("Bad Comfort Setting Rx value", UDFParserErrorType.BadComfortSettingValueRx,
                                                   comfortSetting);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// summaryBuilder is used only in the compliance branch, which is why
        /// ParseSetConfigRequestPacket can pass null.
        /// </summary>
        private static void ParseHumidificationRxField(DataEnumerator eventEnumerator, XpapFamilyFC4AndFC5SummaryBuilder summaryBuilder,
            Dictionary<string, string> settings, bool writingRx)
        {
            int heatedTubeSetting = 0;
            int humidityLevelSetting = 0;
            int humidifierSetting = 0;
            // Compliance data uses the shared field parser and opens a humidification period at
            // time zero; SetConfig data is decoded here from two interleaved bytes.
            if (!writingRx)
            {
                HumidificationMethod methodUsed = (HumidificationMethod)(-1);

                // A null raw event is passed, so the helper's output arrives only through its out
                // parameters.
                UDFv2ParsingSupport.ParseHeatedTubeHumidificationFieldForSleepAndASV4(eventEnumerator, null, out methodUsed, out heatedTubeSetting, out humidityLevelSetting, out humidifierSetting);

                summaryBuilder.HumidificationPeriodStarts(TimeSpan.Zero, methodUsed, heatedTubeSetting, humidityLevelSetting, humidifierSetting);

                // Make them available to oscar
                settings.Add("HumidificationMethod", methodUsed.ToString());

                // None and Humidifier both report the humidifier setting, HeatedTubeHumidifier
                // reports the tube and humidity levels, and any other method adds only its name.
                switch (methodUsed)
                {
                    case HumidificationMethod.None:
                    case HumidificationMethod.Humidifier:
                        settings.Add("HumidifierSetting", humidifierSetting.ToString(CultureInfo.InvariantCulture));
                        break;

                    case HumidificationMethod.HeatedTubeHumidifier:
                        settings.Add("HeatedTubeSetting", heatedTubeSetting.ToString(CultureInfo.InvariantCulture));
                        settings.Add("HumidityLevelSetting", humidityLevelSetting.ToString(CultureInfo.InvariantCulture));
                        break;
                }
            }
            else // Prescription
            {
                // the humidity fields are interleaved across two bytes
                byte currentByte = eventEnumerator.TryGetNext(); // as much of this byte as we care about
                byte nextByte = eventEnumerator.TryGetNext(); // just for the over-write bit

                // Bit 0x80 of the second byte gates the whole field; when clear, nothing beyond
                // the modify flag is reported.
                bool overWrite = !((nextByte & 0x80) == 0);
                settings.Add("ModifyHumidificationField", overWrite.ToString(CultureInfo.InvariantCulture).ToLowerInvariant());
                if (overWrite)
                {
                    int revisedHumidifierMode = (nextByte >> 6) & 0x01;
                    settings.Add("HumidifierMode", (revisedHumidifierMode == 0 ? "SystemOne" : "Classic"));

                    bool heatedTubeDisabled = (nextByte & 0x20) != 0;
                    settings.Add("HeatedTubeDisable", heatedTubeDisabled.ToString(CultureInfo.InvariantCulture).ToLowerInvariant());

                    if (!heatedTubeDisabled)
                    {
                        // The tube setting spans both bytes: the two low bits of the second byte
                        // supply its upper bits and the top bit of the first byte its lowest bit.
                        // Example: first 0xB4, second 0x81 gives tube (1 << 1) + 1 = 3, humidity
                        // level (0xB4 >> 4) & 7 = 3 and humidifier 0xB4 & 7 = 4, all within
                        // limits.
                        heatedTubeSetting = ((nextByte & 0x03) << 1) + ((currentByte >> 7) & 0x01);
                        settings.Add("HeatedTubeSetting", heatedTubeSetting.ToString(CultureInfo.InvariantCulture));
                        if (heatedTubeSetting > MAX_HEATED_TUBE_SETTING)
                        {
                            throw new UdfException("Bad Heated Tube setting", UDFParserErrorType.BadHeatedTubeSetting, heatedTubeSetting);
                        }

                        // A tube setting of 0 forces the humidity level to 0 whatever the bits
                        // hold.
                        if (heatedTubeSetting == 0)
                        {
                            humidityLevelSetting = 0;
                        }
                        else
                        {
                            humidityLevelSetting = (currentByte >> 4) & 0x7;
                        }
                        settings.Add("HumidityLevelSetting", humidityLevelSetting.ToString(CultureInfo.InvariantCulture));
                        if (humidityLevelSetting > MAX_HUMIDITY_LEVEL_SETTING)
                        {
                            throw new UdfException("Bad Humidity Level setting", UDFParserErrorType.BadHumidityLevelSetting, humidityLevelSetting);
                        }
                    }

                    // The humidifier setting is decoded whenever the field is modified, even when
                    // the heated tube is disabled.
                    humidifierSetting = currentByte & 0x07;
                    settings.Add("HumidifierSetting", humidifierSetting.ToString(CultureInfo.InvariantCulture));
                    if (humidifierSetting > MAX_HUMIDIFIER_SETTING)
                    {
                        throw new UdfException("Bad Humidifier setting", UDFParserErrorType.BadHumidifierSetting, humidifierSetting);
                    }
                }
            }
        }

        /// <summary>
        /// Reads one byte shared by mask resistance, in the upper bits, and tubing type, in the low
        /// three bits.
        /// </summary>
        private static void ParseResistanceSettings(DataEnumerator eventEnumerator, Dictionary<string, string> settings, bool writingRx)
        {
            byte currentByte = eventEnumerator.TryGetNext();
            bool modifyMaskResistance = true;
            // In a SetConfig prescription bit 0x80 decides whether the resistance fields are
            // reported; compliance data always reports them.
            if (writingRx)
            {
                modifyMaskResistance = ((currentByte & 0x80) != 0);
                settings.Add("Modify Mask Resistance", modifyMaskResistance.ToString(CultureInfo.InvariantCulture).ToLowerInvariant());
            }

            if (!writingRx || modifyMaskResistance)
            {
                bool lockResistanceSetting = !((currentByte & 0x40) == 0);
                settings.Add("Lock Mask Resistance", lockResistanceSetting.ToString(CultureInfo.InvariantCulture).ToLowerInvariant());

                // Bits 5..3 give 0..7; values 6 and 7 throw BadMaskResistanceSetting after the
                // entry is written.
                int maskResistanceSetting = (currentByte >> 3) & 0x7;
                settings.Add("Mask Resistance Setting", maskResistanceSetting.ToString(CultureInfo.InvariantCulture));

                if (maskResistanceSetting > 5)
                {
                    throw new UdfException("Bad Mask Resistance Setting in Rx", UDFParserErrorType.BadMaskResistanceSetting, maskResistanceSetting);
                }
            }

            // The same byte is passed on, so the tubing fields do not consume another byte.
            ParseTubingType(currentByte, settings, writingRx);
        }

        /// <summary>
        /// Decodes tubing bits from a byte the caller has already read: 0x04 modify in SetConfig,
        /// 0x02 lock and 0x01 type.
        /// </summary>
        private static void ParseTubingType(byte currentByte, Dictionary<string, string> settings, bool writingRx)
        {
            bool modifyTubingType = true;
            if (writingRx)
            {
                modifyTubingType = ((currentByte & 0x04) != 0);
                settings.Add("Modify Tubing Type", modifyTubingType.ToString(CultureInfo.InvariantCulture).ToLowerInvariant());
            }
            if (!writingRx || modifyTubingType)
            {
                // When reading compliance data the lock and type are always reported.
                bool lockTubingTypeSetting = (currentByte & 0x02) != 0;
                settings.Add("Lock Tubing Type", lockTubingTypeSetting.ToString(CultureInfo.InvariantCulture).ToLowerInvariant());

                int tubingTypeSetting = currentByte & 0x01;
                settings.Add("Tubing Type Setting", tubingTypeSetting.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Reads one altitude byte. Values above 3 throw, except that in a SetConfig prescription 0
        /// means "No Change" and skips the check.
        /// </summary>
        private static void ParseAltitudeSetting(DataEnumerator eventEnumerator, Dictionary<string, string> settings,
                                                 bool writingRx)
        {
            uint byteParsed = eventEnumerator.TryGetNext(); // Read the Altitude Setting

            bool noChange = false;
            if (writingRx)
            {
                // Only SetConfig data gives 0 this meaning; in compliance data 0 is reported as
                // the altitude value 0.
                noChange = (byteParsed == 0);
            }

            settings.Add("Altitude", noChange
                                         ? "No Change"
                                         : byteParsed.ToString(CultureInfo.InvariantCulture));

            // Example: a byte of 4 throws in both modes, while 0 from compliance data passes as
            // altitude 0.
            if (!noChange && byteParsed > 3)
            {
                throw new UdfException("Bad Altitude Setting Rx value", UDFParserErrorType.BadAltitudeSetting,
                                       byteParsed);
            }
        }

        /// <summary>
        /// Reads one byte. At fcv 4 it holds three two-bit options and a screen flag; at any
        /// version bit 0 holds the resistance-view flag.
        /// </summary>
        private static void ParseMiscEnableSettings(DataEnumerator eventEnumerator, Dictionary<string, string> settings, byte fcv)
        {
            byte currentByte = eventEnumerator.TryGetNext();

            switch (fcv)
            {
                case 4:
                    // Each two-bit field maps 0 to Disable, 1 to Enable and 2 to No Change, and 3
                    // throws. Example: 0x56 gives Auto On 1, Auto Off (0x56 >> 4) & 3 = 1 and Mask
                    // Alert (0x56 >> 2) & 3 = 1, all Enable, with bit 1 set and bit 0 clear.
                    int unscaledAutoOn = (currentByte >> 6) & 0x3;
                    switch (unscaledAutoOn)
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
                            throw new UdfException("Bad Auto On Rx value", UDFParserErrorType.BadAutoOnValue, unscaledAutoOn);
                    }

                    int unscaledAutoOff = (currentByte >> 4) & 0x3;
                    switch (unscaledAutoOff)
                    {
                        case 0:
                            settings.Add("Auto Off", "Disable");
                            break;

                        case 1:
                            settings.Add("Auto Off", "Enable");
                            break;

                        case 2:
                            settings.Add("Auto Off", "No Change");
                            break;

                        default:
                            throw new UdfException("Bad Auto Off Rx value", UDFParserErrorType.BadAutoOffValue, unscaledAutoOff);
                    }

                    int unscaledMaskAlert = (currentByte >> 2) & 0x3;
                    switch (unscaledMaskAlert)
                    {
                        case 0:
                            settings.Add("Mask Alert", "Disable");
                            break;

                        case 1:
                            settings.Add("Mask Alert", "Enable");
                            break;

                        case 2:
                            settings.Add("Mask Alert", "No Change");
                            break;

                        default:
                            throw new UdfException("Bad Mask Alert Rx value", UDFParserErrorType.BadMaskAlertValue,
                                                   unscaledMaskAlert);
                    }

                    bool allowUserToViewOptionalScreens = !((currentByte & 0x02) == 0);
                    settings.Add("Allow User To View Optional Screens", allowUserToViewOptionalScreens.ToString(CultureInfo.InvariantCulture));
                    break;
            }

            // This flag is read for every version, including fcv 5 SetConfig requests where the
            // rest of the byte is not decoded.
            bool allowPatientToViewResistanceType = !((currentByte & 0x01) == 0);
            settings.Add("Allow Patient To View Resistance Type", allowPatientToViewResistanceType.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Reads one byte; the offset sits in bits 7..1 and, in SetConfig data, bit 7 also serves
        /// as the modify flag.
        /// </summary>
        private static void ParseTimeZoneOffsetSettings(DataEnumerator eventEnumerator, Dictionary<string, string> settings, bool writingRx)
        {
            byte currentByte = eventEnumerator.TryGetNext();
            bool modifyTimeZoneOffset = true;
            if (writingRx)
            {
                modifyTimeZoneOffset = ((currentByte & 0x80) != 0);
                settings.Add("Modify TimeZone", modifyTimeZoneOffset.ToString(CultureInfo.InvariantCulture).ToLowerInvariant());
            }

            if (modifyTimeZoneOffset) // NOTE: This value is interesting, per delayed function commands, if this bit is set, it means the timezone hasn't changed (as opposed to modification)
            {
                // Example: 0x14 gives (0x14 >> 1) & 0x7F = 10. In compliance data the offset is
                // always reported.
                int timeZoneOffset = (currentByte >> 1) & 0x7F;
                settings.Add("Time Zone Offset", timeZoneOffset.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Reads one byte whose low seven bits are the AutoTrial duration, with bit 7 as the modify
        /// flag in SetConfig data.
        /// </summary>
        private static void ParseAutoTrialDuration(DataEnumerator eventEnumerator, Dictionary<string, string> settings, bool writingRx)
        {
            uint byteParsed = eventEnumerator.TryGetNext();

            bool modify = true;
            if (writingRx)
            {
                modify = ((byteParsed & 0x80) != 0);
                settings.Add("Modify AutoTrial Duration", modify.ToString(CultureInfo.InvariantCulture).ToLowerInvariant());
            }

            if (modify)
            {
                uint duration = byteParsed & 0x7F; // Day not supported currently
                settings.Add("AutoTrialDuration", duration.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Both bytes are always consumed, but entries are added only for SetConfig data;
        /// compliance data passes through this method without any setting being recorded.
        /// </summary>
        private static void ParseBiLevelTrialDuration(DataEnumerator eventEnumerator, Dictionary<string, string> settings, bool writingRx)
        {
            byte currentByte = eventEnumerator.TryGetNext();
            byte durationInDays = eventEnumerator.TryGetNext(); // days counter isn't bit-encoded 

            bool modifyBiLevelTrialDuration = true;
            // With bit 0x80 set, bit 0x40 picks the trial type and the second byte gives the
            // duration in days as a plain count.
            if (writingRx)
            {
                modifyBiLevelTrialDuration = ((currentByte & 0x80) != 0);
                settings.Add("Modify BiLevel Trial Duration", modifyBiLevelTrialDuration.ToString(CultureInfo.InvariantCulture).ToLowerInvariant());
                if (modifyBiLevelTrialDuration)
                {
                    int trialType = (currentByte >> 6) & 0x01;
                    settings.Add("BiLevelTrialType", (trialType == 0 ? "BiLevelTrial" : "AutoBiLevelTrial"));
                    settings.Add("Duration in days", durationInDays.ToString(CultureInfo.InvariantCulture));
                }
            }
        }

        /// <summary>
        /// Parse a UDF v2 XPAP Family FC4 SuperComplianceDetails Event Packet containing "super" data, and add the
        /// data contained within to a TherapySession which was passed in.  The session should already have had Compliance
        /// data added via a prior call.
        /// </summary>
        /// <param name="packet">The UDFv2EventPacket which we are going to parse</param>
        /// <param name="session">The TherapySession into which we should stuff any event log data</param>
        public static void ParseSuperComplianceDetailsEventPacket(UDFv2EventPacket packet, TherapySession session)
        {
            // The session must come from ParseComplianceEventPacket, which supplied the
            // device-specific data, connections, mode and Duration that this method relies on.
            Q60SeriesTorchAutoAndEncoreConnectTherapyData qSessionData;
            qSessionData = session.DeviceSpecificTherapySessionData as Q60SeriesTorchAutoAndEncoreConnectTherapyData;

            if (qSessionData == null)
            {
                throw new UdfException("Missing device-specific portion of the TherapySession object",
                                       UDFParserErrorType.UnexpectedNullValue);
            }
            else if (qSessionData.ContainsSuperComplianceDetailsContent)
            {
                // ContainsSuperComplianceDetailsContent is set at the end of a successful parse,
                // so a second packet for the same session is rejected here.
                throw new UdfException("Multiple SCD packets with same session ID", UDFParserErrorType.RepeatedSessionID, session.SessionID);
            }

            // Events are collected in a local list and merged into the session log only after the
            // loop, so an exception partway leaves session.EventLog unchanged, though raw events
            // already added to the packet remain.
            Dictionary<PressureType, SnoreCounter> snoreCounters = new Dictionary<PressureType, SnoreCounter>();
            IList<DeviceEvent> eventLog = new List<DeviceEvent>();
            TimeSpan eventRelativeTime = TimeSpan.Zero;
            TimeSpan ninetyPctPressureTime = TimeSpan.Zero;
            // The previous pressure point of each kind is kept so synthetic points can be
            // generated between consecutive points; each is reset at a connection End so no
            // interpolation spans two connections.
            PressurePointEvent prevCPAPPP = null;
            PressurePointEvent prevIPAPPP = null;
            PressurePointEvent prevEPAPPP = null;
            TimeSpan prevTimeOffset = TimeSpan.Zero;
            // These drive a time-weighted average CPAP: accumulatedPressureTime holds the pressure
            // currently in force, with -1 meaning none yet, accumulatedPressure sums pressure
            // times seconds, and totalSummedPressureTime sums seconds.
            float accumulatedPressureTime = -1.0f;
            float accumulatedPressure = 0;
            float totalSummedPressureTime = 0;

            DataEnumerator eventEnumerator = new DataEnumerator(packet.RawUDFData, UDFv2EventPacket.PayloadStart,
                                                                packet.PayloadLength);

            while (eventEnumerator.MoveNext())
            {
                // The byte is cast without a definition check; an undefined code reaches the
                // default case and throws UnknownUDFv2XpapFC4Event.
                XpapFC4SuperComplianceDetailsEventCodes eventCode = (XpapFC4SuperComplianceDetailsEventCodes)eventEnumerator.CurrentByte;
                // create our RawEvent object now
                RawEvent rawEvent = new RawEvent(eventCode.ToString());

                // Every event except PureSnoreFrequencies carries a two-byte delta that is added
                // to eventRelativeTime, so the running time advances across the whole packet.
                if (eventCode != XpapFC4SuperComplianceDetailsEventCodes.PureSnoreFrequencies) // event 0x12 doesn't have a timestamp (not sure this is TORCH22141025)
                {
                    // move past the event code
                    eventEnumerator.TryMoveNext();
                    // the next two bytes are the relative timestamp
                    TimeSpan relativeTimestamp = TimeSpan.FromSeconds(byteManipulator.TryTwoByte(eventEnumerator));
                    rawEvent.Data.Add("Relative Timestamp", relativeTimestamp.ToString());

                    // it's relative to our last events, so add it to those values
                    eventRelativeTime += relativeTimestamp;
                    rawEvent.Data.Add("Cumulative Relative Timestamp", eventRelativeTime.ToString());
                }

                // placeholder for events belonging to the event log
                PressurePointEvent currentCPAPPP;
                EventLocationWithinSession cplcCPAP;
                PressurePointEvent currentIPAPPP;
                PressurePointEvent currentEPAPPP;
                EventLocationWithinSession cplcBiPAP;
                switch (eventCode)
                {
                    case XpapFC4SuperComplianceDetailsEventCodes.CPAPPressure:
                        float cpapPressure = ParseSingleCPAP(eventEnumerator);
                        rawEvent.Data.Add("CPAPPressure", cpapPressure.ToString());

                        if (!TherapyModeUtilities.IsSinglePressureMode(session.TherapyMode))
                        {
                            throw new UdfException("Bad Pressure type", UDFParserErrorType.BadPressureType);
                        }

                        // Points outside every patient connection come back as Excluded and are
                        // dropped from the log, though their raw event is still recorded.
                        cplcCPAP = FindConnectionStatus(eventRelativeTime, session);
                        if (cplcCPAP != EventLocationWithinSession.Overlapping && cplcCPAP != EventLocationWithinSession.Excluded)
                        {
                            currentCPAPPP = new PressurePointEvent(PressurePointEventType.PressurePoint, eventRelativeTime, cpapPressure, cplcCPAP, qSessionData.PressurePointSequenceCounter++);
                            eventLog.Add(currentCPAPPP);

                            // Example: CPAP 10.0 at a Start at 100 s, 12.0 at 400 s and 11.0 at an
                            // End at 700 s. At 400 s 10 × 300 is added, at 700 s 12 × 300, giving
                            // 6600 / 600 = 11.0. A Start point sets the pressure without adding
                            // the time since the previous connection.
                            if (TherapyModeUtilities.IsCPAPMode(session.TherapyMode, session.TherapyModeVariant) || TherapyModeUtilities.IsCPAPCheckMode(session.TherapyMode, session.TherapyModeVariant))
                            {
                                if (cplcCPAP != EventLocationWithinSession.Start && accumulatedPressureTime != -1.0f)
                                {
                                    float consecutiveSeconds = (float)(eventRelativeTime - prevTimeOffset).TotalSeconds;
                                    accumulatedPressure += accumulatedPressureTime * consecutiveSeconds;
                                    totalSummedPressureTime += consecutiveSeconds;
                                }

                                accumulatedPressureTime = cpapPressure;
                                prevTimeOffset = eventRelativeTime;
                            }

                            if (prevCPAPPP != null)
                            {
                                GenerateExtraPressurePointsIfNeeded(prevCPAPPP, currentCPAPPP, qSessionData, eventLog);
                            }

                            // After an End point no previous point is kept, so the next
                            // connection's first point is not joined to this one.
                            prevCPAPPP = (cplcCPAP == EventLocationWithinSession.End) ? null : currentCPAPPP;
                        }
                        break;

                    case XpapFC4SuperComplianceDetailsEventCodes.BiPAPPressure:
                        if (!TherapyModeUtilities.IsBiLevelMode(session.TherapyMode))
                        {
                            throw new UdfException("Bad Pressure type", UDFParserErrorType.BadPressureType);
                        }

                        float epapPressure = ParseSingleBiPAPPressure(eventEnumerator);
                        rawEvent.Data.Add("EPAPPressure", epapPressure.ToString());
                        float ipapPressure = ParseSingleBiPAPPressure(eventEnumerator);
                        rawEvent.Data.Add("IPAPPressure", ipapPressure.ToString());

                        // EPAP and IPAP points are paired at the same time but chained separately,
                        // each with its own previous point for interpolation.
                        cplcBiPAP = FindConnectionStatus(eventRelativeTime, session);
                        if (cplcBiPAP != EventLocationWithinSession.Overlapping && cplcBiPAP != EventLocationWithinSession.Excluded)
                        {
                            currentEPAPPP = new PressurePointEvent(PressurePointEventType.EPAP, eventRelativeTime, epapPressure, cplcBiPAP, qSessionData.PressurePointSequenceCounter++);
                            eventLog.Add(currentEPAPPP);

                            if (prevEPAPPP != null)
                            {
                                GenerateExtraPressurePointsIfNeeded(prevEPAPPP, currentEPAPPP, qSessionData, eventLog);
                            }

                            prevEPAPPP = (cplcBiPAP == EventLocationWithinSession.End) ? null : currentEPAPPP;

                            currentIPAPPP = new PressurePointEvent(PressurePointEventType.IPAP, eventRelativeTime, ipapPressure, cplcBiPAP, qSessionData.PressurePointSequenceCounter++);
                            eventLog.Add(currentIPAPPP);

                            if (prevIPAPPP != null)
                            {
                                GenerateExtraPressurePointsIfNeeded(prevIPAPPP, currentIPAPPP, qSessionData, eventLog);
                            }

                            prevIPAPPP = (cplcBiPAP == EventLocationWithinSession.End) ? null : currentIPAPPP;
                        }
                        break;

                    case XpapFC4SuperComplianceDetailsEventCodes.AdaptiveThresholdPressure:
                        // The adaptive threshold uses the CPAP or the bi-level range check
                        // according to the session's mode.
                        float adaptiveThresholdPressure = TherapyModeUtilities.IsSinglePressureMode(session.TherapyMode) ? ParseSingleCPAP(eventEnumerator) : ParseSingleBiPAPPressure(eventEnumerator);
                        rawEvent.Data.Add("AdaptiveThresholdPressure", adaptiveThresholdPressure.ToString());

                        EventLocationWithinSession cplcAT = FindConnectionStatus(eventRelativeTime, session);
                        if (cplcAT != EventLocationWithinSession.Overlapping && cplcAT != EventLocationWithinSession.Excluded)
                        {
                            eventLog.Add(new PressurePointEvent(PressurePointEventType.AdaptiveThreshold, eventRelativeTime, adaptiveThresholdPressure, 
                                cplcAT, qSessionData.PressurePointSequenceCounter++));
                        }
                        break;

                    case XpapFC4SuperComplianceDetailsEventCodes.TimingBreath:
                        // The byte counts tenths of a second and is rounded to whole seconds.
                        // Example: 47 gives Math.Round(4.7) = 5 s, and 25 gives 2 s because
                        // Math.Round rounds halves to even. The event is backdated by that
                        // duration.
                        byte duration = eventEnumerator.TryGetNext();
                        rawEvent.Data.Add("Duration", duration.ToString());
                        TimeSpan durationInSeconds = TimeSpan.FromSeconds((byte)Math.Round(duration * 0.1));
                        eventLog.Add(new DurationBasedTherapyEvent(DurationBasedTherapyEventType.TMV, eventRelativeTime - durationInSeconds, durationInSeconds));
                        break;

                    case XpapFC4SuperComplianceDetailsEventCodes.Obstructed:
                        // The byte is the seconds since the event began, so the event is placed at
                        // the current cumulative time minus that value; the cases below follow the
                        // same pattern.
                        TimeSpan secondsSinceEventBegan = TimeSpan.FromSeconds(eventEnumerator.TryGetNext());
                        rawEvent.Data.Add("Seconds Since Event Began", secondsSinceEventBegan.ToString());
                        eventLog.Add(new TherapyEvent(TherapyEventType.Obstructed,eventRelativeTime - secondsSinceEventBegan));
                        break;

                    case XpapFC4SuperComplianceDetailsEventCodes.PartialObstruction:
                        secondsSinceEventBegan = TimeSpan.FromSeconds(eventEnumerator.TryGetNext());
                        rawEvent.Data.Add("Seconds Since Event Began", secondsSinceEventBegan.ToString());
                        eventLog.Add(new TherapyEvent(TherapyEventType.Flow2, eventRelativeTime - secondsSinceEventBegan));
                        break;
                        
                    case XpapFC4SuperComplianceDetailsEventCodes.HeatNotOn:
                        secondsSinceEventBegan = TimeSpan.FromSeconds(eventEnumerator.TryGetNext());

                        rawEvent.Data.Add("Seconds Since Event Began", secondsSinceEventBegan.ToString());
                        eventLog.Add(new TherapyEvent(TherapyEventType.HeatedTubeNotOn, eventRelativeTime - secondsSinceEventBegan));
                        break;

                    case XpapFC4SuperComplianceDetailsEventCodes.HeatChangedToNotOn:
                        eventLog.Add(new TherapyEvent(TherapyEventType.HeatedTubeTurnedNotOn, eventRelativeTime));
                        break;

                    case XpapFC4SuperComplianceDetailsEventCodes.Large:
                        secondsSinceEventBegan = TimeSpan.FromSeconds(eventEnumerator.TryGetNext());

                        rawEvent.Data.Add("Seconds Since Event Began", secondsSinceEventBegan.ToString());

                        eventLog.Add(new TherapyEvent(TherapyEventType.LargeLeakAH, eventRelativeTime - secondsSinceEventBegan));
                        break;

                    case XpapFC4SuperComplianceDetailsEventCodes.PressureChange:
                        secondsSinceEventBegan = TimeSpan.FromSeconds(eventEnumerator.TryGetNext());

                        rawEvent.Data.Add("Seconds Since Event Began", secondsSinceEventBegan.ToString());

                        eventLog.Add(new TherapyEvent(TherapyEventType.OpeningAirway, eventRelativeTime - secondsSinceEventBegan));
                        break;

                    case XpapFC4SuperComplianceDetailsEventCodes.StopBreathingOrTooFewBreathsPerMinute:
                        // Here the byte counts seconds since the event ended, and the event is
                        // placed at that earlier time.
                        TimeSpan secondsSinceEventEnded = TimeSpan.FromSeconds(eventEnumerator.TryGetNext());

                        rawEvent.Data.Add("Seconds Since Event Ended", secondsSinceEventEnded.ToString());

                        eventLog.Add(new TherapyEvent(TherapyEventType.StopNotBreathing, eventRelativeTime - secondsSinceEventEnded));
                        break;

                    case XpapFC4SuperComplianceDetailsEventCodes.PeriodicBreathing:
                        // parsed into the raw event only, nothing goes to the event log
                        TimeSpan eventDuration = TimeSpan.FromSeconds(eventEnumerator.TryGetNext());
                        rawEvent.Data.Add("Duration", eventDuration.ToString());
                        secondsSinceEventBegan = TimeSpan.FromSeconds(eventEnumerator.TryGetNext());
                        rawEvent.Data.Add("Seconds Since Event Began", secondsSinceEventBegan.ToString());
                        break;

                    case XpapFC4SuperComplianceDetailsEventCodes.HeatChangedToOn:
                        eventLog.Add(new TherapyEvent(TherapyEventType.HeatedTubeTurnedOn, eventRelativeTime));
                        break;

                    case XpapFC4SuperComplianceDetailsEventCodes.TooMuchSnore:
                    case XpapFC4SuperComplianceDetailsEventCodes.VeryLong:
                    case XpapFC4SuperComplianceDetailsEventCodes.ReallyLong:
                        // parse a two byte unscaled duration, one byte unscaled secondsLapsed
                        eventEnumerator.TryMoveNext();
                        // The two-byte duration counts units of two seconds. Example: at 1000 s
                        // with a value of 45 and 10 s lapsed, the event spans 90 s starting at
                        // 1000 − 90 − 10 = 900 s.
                        uint unscaledDuration = byteManipulator.TryTwoByte(eventEnumerator);
                        TimeSpan scaledDuration = TimeSpan.FromSeconds(unscaledDuration * 2);
                        rawEvent.Data.Add("DurationInSeconds", scaledDuration.ToString());
                        TimeSpan secondsLapsed = TimeSpan.FromSeconds(eventEnumerator.TryGetNext());

                        rawEvent.Data.Add("Seconds Since Event Ended", secondsLapsed.ToString());
                        DurationBasedTherapyEventType type = DurationBasedTherapyEventType.ObstructiveApneaEvent;
                        switch (eventCode)
                        {
                            case XpapFC4SuperComplianceDetailsEventCodes.TooMuchSnore:
                                type = DurationBasedTherapyEventType.TreatingObstruction;
                             break;

                            case XpapFC4SuperComplianceDetailsEventCodes.VeryLong:
                                type = DurationBasedTherapyEventType.TooLongOfRecovery;
                                break;

                            case XpapFC4SuperComplianceDetailsEventCodes.ReallyLong:
                                type = DurationBasedTherapyEventType.PostEventRecovery;
                                break;
                        }
                        // type starts as ObstructiveApneaEvent, but each of the three codes
                        // reaching this case sets its own type.
                        eventLog.Add(new DurationBasedTherapyEvent(type, eventRelativeTime - scaledDuration - secondsLapsed, scaledDuration));
                        break;

                    case XpapFC4SuperComplianceDetailsEventCodes.LeakAndSnoreFrequencies:
                        // Parse one byte unscaled ave total leak, next byte unscaled snore count
                        PatientConnection connectionForLeak = session.FindConnection(session.SessionStartTime + eventRelativeTime - TimeSpan.FromSeconds(1));

                        // The connection is looked up one second before the event time; with none
                        // found, the three bytes of leak, snore and pressure are stepped over.
                        if (connectionForLeak == null) // this was seen to be invalid enough that it is easier just to skip
                        {
                            // advance the enumerator to skip 3 bytes (leak/snore frequencies + one extra)
                            eventEnumerator.TryMove(3);
                        }
                        else
                        {
                            // Leak, snore and pressure values are placed at the later of the
                            // previous record's time and the connection start. Example: previous
                            // record 600 s, connection start 900 s, current record 1200 s places
                            // the values at 900 s; the next record at 1500 s places them at 1200
                            // s.
                            TimeSpan adjustedEventRelativeTime = ninetyPctPressureTime;
                            if (connectionForLeak.ConnectionStart - session.SessionStartTime >= ninetyPctPressureTime)
                            {
                                adjustedEventRelativeTime = connectionForLeak.ConnectionStart - session.SessionStartTime;
                            }

                            byte leakMinMax = eventEnumerator.TryGetNext();
                            rawEvent.Data.Add("Average Total Leak", leakMinMax.ToString());
              
                            FlowEvent minEvent = new FlowEvent(FlowEventType.TotalLeak, adjustedEventRelativeTime, leakMinMax);
                            minEvent.UDFLeakRangeMin = minEvent.UDFLeakRangeMax = leakMinMax;
                            eventLog.Add(minEvent);

                            byte snoreCount = eventEnumerator.TryGetNext();
                            rawEvent.Data.Add("Snore Count", snoreCount.ToString());
                            if (snoreCount != 0)
                            {
                                eventLog.Add(new TherapyEvent(TherapyEventType.Snore, adjustedEventRelativeTime, snoreCount));
                            }
                            // The third byte is the average pressure in tenths, so 95 gives 9.5;
                            // it is logged without a range check.
                            float avgPressure = (float)Math.Round(eventEnumerator.TryGetNext() * 0.1f, 1);
                            rawEvent.Data.Add("Average Pressure", avgPressure.ToString());
                            eventLog.Add(new PressureChangeEvent(PressureChangeEventType.PressureAverage, adjustedEventRelativeTime, avgPressure));

                            // This record's time becomes the placement time for the next record's
                            // values.
                            ninetyPctPressureTime = eventRelativeTime;
                        }
                        break;

                    case XpapFC4SuperComplianceDetailsEventCodes.PureSnoreFrequencies:
                        // get the pressure type
                        byte unscaledPressureType = eventEnumerator.TryGetNext();
                        rawEvent.Data.Add("Pressure Type", unscaledPressureType.ToString());
                        // The type byte maps 0 to CPAP, 1 to EPAP and 2 to IPAP; larger values
                        // throw.
                        if (unscaledPressureType > 2)
                        {
                            throw new UdfException("Bad Pressure type", UDFParserErrorType.BadPressureSettingType, unscaledPressureType);
                        }

                        PressureType pressureType = unscaledPressureType == 1 ? PressureType.EPAP : (unscaledPressureType == 0 ? PressureType.CPAP : PressureType.IPAP);

                        // CPAP counts are accepted only in single-pressure modes and EPAP or IPAP
                        // counts only in bi-level modes.
                        if (pressureType == PressureType.CPAP && !TherapyModeUtilities.IsSinglePressureMode(session.TherapyMode))
                        {
                            throw new UdfException("Bad Pressure type", UDFParserErrorType.BadPressureType);
                        }
                        else if ((pressureType == PressureType.IPAP || pressureType == PressureType.EPAP) && !TherapyModeUtilities.IsBiLevelMode(session.TherapyMode))
                        {
                            throw new UdfException("Bad Pressure type", UDFParserErrorType.BadPressureType);
                        }
                        
                        // see if we have seen this pressure type before
                        SnoreCounter thisCounter = null;
                        // One SnoreCounter per pressure type is created on first use and reused by
                        // later records of that type.
                        if (!snoreCounters.TryGetValue(pressureType, out thisCounter))
                        {
                            // we have not, so construct it now
                            thisCounter = new SnoreCounter(pressureType);
                            snoreCounters.Add(pressureType, thisCounter);
                        }

                        float actualPressure = pressureType == PressureType.CPAP ? ParseSingleCPAP(eventEnumerator) : ParseSingleBiPAPPressure(eventEnumerator);

                        rawEvent.Data.Add("Pressure Value", actualPressure.ToString());
                        // The pressure is rounded to a whole number for the counter key: 8.5
                        // becomes 8 and 9.5 becomes 10, since Math.Round rounds halves to even.
                        uint scaledPressure = (uint)Math.Round(actualPressure);

                        eventEnumerator.TryMoveNext(); // in a nutshell, we're going past the spare second byte

                        // The snore count is a two-byte value added at that rounded pressure; the
                        // counters feed the histogram built after the loop.
                        uint snoreCounterValue = byteManipulator.TryTwoByte(eventEnumerator);

                        rawEvent.Data.Add("Number of Snores", snoreCounterValue.ToString());

                        // add this <pressure, snoreCounterValue) to our structure
                        thisCounter.AddSnoreAtPresure(scaledPressure, snoreCounterValue);
                        break;

                    case XpapFC4SuperComplianceDetailsEventCodes.Reserved:
                        break;

                    default:
                        // The communication protocol is out of date?!  We don't know how to parse this!
                        throw new UdfException("Unknown UDF, XPAP, FCV 4 Event",
                                               UDFParserErrorType.UnknownUDFv2XpapFC4Event, eventCode);
                }

                // The average CPAP statistic is rewritten after every event while the mode is CPAP
                // or CPAP check, so its final value covers all accumulated intervals; with no
                // interval yet it is 0.
                TherapyDeviceSummary wrapper = session.TherapyDeviceSummary;
                if (wrapper != null)
                {
                    if (TherapyModeUtilities.IsCPAPMode(session.TherapyMode, session.TherapyModeVariant) || TherapyModeUtilities.IsCPAPCheckMode(session.TherapyMode, session.TherapyModeVariant))
                    {
                        wrapper.SetStatistic(MMAPTypes.AverageCPAP, totalSummedPressureTime == 0.0f ? 0.0f : accumulatedPressure / totalSummedPressureTime);
                    }
                }

                // if we successfully managed to build a raw event, add it to the packet.
                if (rawEvent != null)
                {
                    packet.RawEvents.Add(rawEvent);
                }

                    // throw if this event's timestamp is out of bounds, unless it's 0x12 Pure Snore List
                if (eventCode != XpapFC4SuperComplianceDetailsEventCodes.PureSnoreFrequencies && eventRelativeTime > session.Duration)
                {
                    // Checked after the raw event is recorded, so the offending event appears in
                    // the packet's raw events before the exception; snore frequency records carry
                    // no timestamp and are exempt.
                    throw new UdfException("Event's timestamp puts it outside the session", UDFParserErrorType.EventTimestampOutOfBounds, eventCode);
                }
            }

            // Merged events come after the compliance events and are then ordered by
            // Utility.StableSort.
            session.EventLog.AddRange(eventLog);
            Utility.StableSort(session.EventLog); // merge/sort the log

            // The pressure and snore histogram is built only for auto modes, from the counters
            // collected above.
            if (TherapyModeUtilities.IsAutoMode(session.TherapyMode, session.TherapyModeVariant))
            {
                UDFvNParsingSupport.ConstructSessionHistogram(session, snoreCounters);
            }

            // Set only after everything above succeeded, so a packet that threw does not mark the
            // session as processed.
            qSessionData.ContainsSuperComplianceDetailsContent = true; // make sure we don't process more than once for this session
        }

        /// <summary>
        /// This method takes as an argument the offset (timestamp) into a particular therapy session, and the session
        /// object.  It returns the state of the connections, if any that exist in the session that was passed in as 
        /// an argument relative to the wall-clock time that resulted from adding the offset into this session object.
        /// Basically, what we need to do is to compute wall-clock time for our current event and determine if that time
        /// coincides with a connection start or end, is inside a connection, or is outside all connections.
        /// </summary>
        /// <param name="offsetIntoSession"></param>
        /// <param name="session"></param>
        /// <returns></returns>
        private static EventLocationWithinSession FindConnectionStatus(TimeSpan offsetIntoSession, TherapySession session)
        {
            // Excluded is returned when the session has no connection list or the time falls in no
            // connection.
            EventLocationWithinSession returnValue = EventLocationWithinSession.Excluded; // guilty until proven innocent

            if (session.PatientConnections != null)
            {
                DateTime elapsedTime;
                elapsedTime = session.SessionStartTime + offsetIntoSession;

                // Connections are checked in list order and the first match decides; each check
                // uses exact DateTime equality for the start and end.
                foreach (PatientConnection connectionEvent in session.PatientConnections)
                {
                    // Example: a connection starting at session start + 100 s and lasting 200 s
                    // gives Start at 100 s, End at 300 s, Middle at 150 s and Excluded at 350 s.
                    if (elapsedTime == connectionEvent.ConnectionStart)
                    {
                        returnValue = EventLocationWithinSession.Start;
                        break;
                    }
                    else if (elapsedTime == connectionEvent.ConnectionStart + connectionEvent.ConnectionDuration)
                    {
                        returnValue = EventLocationWithinSession.End;
                        break;
                    }
                    else if (elapsedTime > connectionEvent.ConnectionStart && elapsedTime < connectionEvent.ConnectionStart + connectionEvent.ConnectionDuration)
                    {
                        returnValue = EventLocationWithinSession.Middle;
                        break;
                    }
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Parse a UDF v2 XPAP Family FC4 periodic data packet, store the data contained within in a periodic channel in the UDFDownload
        /// </summary>
        /// <param name="packet">The UDFv2PeriodicPacket to parse</param>
        /// <param name="session">The session associated with the periodic data channel</param>
        /// <param name="udfDownload">UDFDownload object to hold periodic data channel</param>
        public static void ParsePeriodicPacket(UDFv2PeriodicPacket packet, TherapySession session, UDFDownload udfDownload)
        {
            // determine if we have a pressure data (channel 0) as well as a flow data (channel 1) packet here
            bool isFlowData = packet.NumberOfChannels > 1;
            // More than one channel means the packet holds flow data after the pressure data;
            // validation runs before any sample is read, with the expectations for two channels or
            // for one.
            if (isFlowData)
            {
                uint[] twoChannelsAtTwoHZ = { 1, 1 };
                UDFv2ParsingSupport.ValidatePeriodicPacket(packet, session, true, 2, 2, twoChannelsAtTwoHZ);
            }
            else // let's validate just the first scenario
            {
                uint[] oneChannelAtTwoHZ = { 1 };
                UDFv2ParsingSupport.ValidatePeriodicPacket(packet, session, true, 2, 1, oneChannelAtTwoHZ);
            }

            // find any existing periodic channels in our UDFDownload
            PeriodicChannel pressureChannel = null;
            PeriodicChannel flowChannel = null;
            List<Channel> allChannels = null;
            // Channel sets are keyed by session ID; when a set exists, its channels are reused so
            // successive packets append to the same channels.
            if (!udfDownload.ChannelSets.TryGetValue(session.SessionID, out allChannels))
            {
                // we didnt find a channel set, so start a new one and add it to our persistence layer
                allChannels = new List<Channel>();
                udfDownload.ChannelSets.Add(session.SessionID, allChannels);
            }
            else
            {
                // find an existing pressure channel
                pressureChannel = udfDownload.FindPeriodicChannel(session.SessionID, PeriodicChannelTypes.Pressure);
                if (isFlowData)
                {
                    // find an existing flow channel
                    flowChannel = udfDownload.FindPeriodicChannel(session.SessionID, PeriodicChannelTypes.FlowRate);
                }
            }

            // A missing channel is created from the first packet seen. Example: one second per
            // data record and two samples per record give 1 × 1000 / 2 = 500 ms per sample, using
            // integer division.
            if (pressureChannel == null)
            {
                // compute sample time in milliseconds 
                uint sampleTime = packet.SecondsPerDataRecord * 1000 / packet.ChannelDescriptors[0].SamplesPerDataRecord;
                // assert range to size is [-128, +127]
                PeriodicChannelInfo pressureChannelInfo = new PeriodicChannelInfo(sampleTime, PeriodicChannelTypes.Pressure, sbyte.MinValue, sbyte.MaxValue);
                pressureChannel = new PeriodicChannel(pressureChannelInfo);
                allChannels.Add(pressureChannel);
            }

            // The flow channel is created only for packets that carry flow data, using the second
            // channel descriptor's sample count.
            if (isFlowData && flowChannel == null)
            {
                // compute sample time in milliseconds 
                uint sampleTime = packet.SecondsPerDataRecord * 1000 / packet.ChannelDescriptors[1].SamplesPerDataRecord;
                // assert range to size is [0, +255]
                PeriodicChannelInfo flowChannelInfo = new PeriodicChannelInfo(sampleTime, PeriodicChannelTypes.FlowRate, byte.MinValue, byte.MaxValue);
                flowChannel = new PeriodicChannel(flowChannelInfo);
                allChannels.Add(flowChannel);
            }

            // Samples are gathered into lists first and handed to the channels once all records
            // are read.
            List<byte> pressureData = new List<byte>();
            List<byte> flowData = new List<byte>(); // even if not used, warms up
            // Reading starts at the packet's payload start and advances one byte per sample.
            int i = packet.PayloadStart;

            // Each data record holds all of its pressure samples, then all of its flow samples.
            // Example: two records of two samples each are laid out P P F F P P F F.
            for (int currentDataRecord = 0; currentDataRecord < packet.NumberOfDataRecords; currentDataRecord++)
            {
                for (int currentSample = 0; currentSample < (int)packet.ChannelDescriptors[0].SamplesPerDataRecord; currentSample++)
                {
                    pressureData.Add(packet.RawUDFData[i++]);
                }

                if (isFlowData)
                {
                    for (int currentSample = 0; currentSample < (int)packet.ChannelDescriptors[1].SamplesPerDataRecord; currentSample++)
                    {
                        flowData.Add(packet.RawUDFData[i++]);
                    }
                }
            }

            // The packet timestamp is the time origin passed with the samples to each channel.
            DateTime sessionStartTime = Conversions.CtimeStructureToDateTime(packet.TimeStamp);
            UDFv2ParsingSupport.AddDataToChannel(pressureData, true, sessionStartTime, pressureChannel);

            if (isFlowData)
            {
                UDFv2ParsingSupport.AddDataToChannel(flowData, false, sessionStartTime, flowChannel);
            }

            // Marks the session as having periodic data once this packet's samples have been
            // added.
            session.HasPeriodicData = true;
        }

        /// <summary>
        /// Method to read XPAP Family Error Logs into strongly typed instances of DeviceDiagnostic.  Needed this entry point because they
        /// are common to all devices within the XPAP Family.
        /// </summary>
        /// <param name="eventPacket">The UDFv2EventPacket that came down for an Error Log event</param>
        /// <returns></returns>
        public static List<DeviceDiagnostic> ParseXpapErrorLogPacket(UDFv2EventPacket eventPacket)
        {
            // Each record is nine bytes: an event code, a four-byte timestamp and a four-byte
            // address; one diagnostic and one raw event are produced per record.
            List<DeviceDiagnostic> returnValue = new List<DeviceDiagnostic>();

            DataEnumerator eventEnumerator = new DataEnumerator(eventPacket.RawUDFData, UDFv2EventPacket.PayloadStart,
                                                                eventPacket.PayloadLength);
            // The loop runs until the payload is exhausted, reading one record per pass.
            while (eventEnumerator.MoveNext())
            {
                byte eventCode = eventEnumerator.CurrentByte;
                RawEvent rawEvent = new RawEvent("Event 0x" + eventCode.ToString("X2"));

                eventEnumerator.TryMoveNext();
                // TryMoveNext steps past the code byte before the four-byte timestamp read, and
                // again before the address read.
                DateTime timeStamp = Conversions.CtimeStructureToDateTime(byteManipulator.TryFourByte(eventEnumerator));
                rawEvent.Data.Add("Time Stamp", timeStamp.ToString());

                eventEnumerator.TryMoveNext();
                uint eventAddress = byteManipulator.TryFourByte(eventEnumerator);
                // The "X2" format gives at least two hex digits, so larger addresses print with as
                // many digits as they need.
                rawEvent.Data.Add("Address", "0x" + eventAddress.ToString("X2"));

                // The address is re-encoded as four bytes for the diagnostic, alongside the code
                // and timestamp.
                DeviceDiagnostic deviceEvent = new DeviceDiagnostic(DeviceDiagnosticCategory.XPAPFamilyErrorLog,
                                                                    eventCode, timeStamp, byteManipulator.UintToFourByte(eventAddress));

                returnValue.Add(deviceEvent);

                eventPacket.RawEvents.Add(rawEvent);
            }

            return returnValue;
        }

        /// <summary>
        /// Parse a packet that is UDFv2 and contains a SetConfigRequest payload.
        /// </summary>
        /// NOTE: This method does not get all of encountered UDFv2 Events
        /// <param name="udfPacket">The UDFPacket(really, the UDFv2SetConfigRequestPacket) which we are going to parse</param>
        /// <param name="fcv"> FC version</param>
        public static void ParseSetConfigRequestPacket(UDFPacket udfPacket, byte fcv)
        {
            // The first payload byte selects the configuration parameter, and the rest of the
            // payload is decoded according to it.
            UDFv2SetConfigRequestPacket packet = udfPacket as UDFv2SetConfigRequestPacket;

            DataEnumerator eventEnumerator = new DataEnumerator(packet.RawUDFData, UDFv2SetConfigRequestPacket.PayloadStart,
                                                                packet.PayloadLength);

            packet.ConfigurationParameter = eventEnumerator.TryGetNext();
            XpapFC4ConfigurationParameters paramValue = (XpapFC4ConfigurationParameters)(-1);
            // An undefined parameter byte keeps -1 and reaches the default case, which throws
            // UnexpectedXpapFC4ConfigID.
            if (Enum.IsDefined(typeof(XpapFC4ConfigurationParameters), packet.ConfigurationParameter))
            {
                paramValue = (XpapFC4ConfigurationParameters)Enum.ToObject(typeof(XpapFC4ConfigurationParameters), packet.ConfigurationParameter);
            }

            switch (paramValue)
            {
                case XpapFC4ConfigurationParameters.Prescription:
                    RawEvent prescription = new RawEvent("Prescription");
                    packet.RawEvents.Add(prescription);

                    // The prescription is decoded with the same helpers as the compliance block
                    // but with writingRx true, so modify bits decide what is reported.
                    TherapyModes therapyMode = ParseTherapyModeSetting(eventEnumerator, prescription.Data);

                    // in 3.2 / 3.5 type devices, we don't add these settings change events to our log, but
                    // we do set up these therapy settings in our summary block

                    bool optiStart;
                    // GPAP capability is assumed true and no summary builder is passed; with
                    // writingRx true none of the pressure branches touch the builder, and the
                    // returned events are discarded.
                    ParsePressureSettings(therapyMode, eventEnumerator, prescription.Data, true, true, null, fcv, out optiStart);
                    // The ramp, comfort, humidity, resistance and remaining helpers run in the
                    // byte order of the request, so their call order matters.
                    ParseRampSettings(eventEnumerator, prescription.Data, true);

                    // in 3.2 type devices, this is how we determine the real mode, since the mode is reset upon expiration of this value.
                    // this is a little complex, sadly, as this takes some work to interpret.  the first thing we need to check is
                    // whether this byte has all zeroes.  if it does, then this is going to be ignored by the device and we don't
                    // need to act up off this change
                    ParseComfortFeatureSettingsWhenWritingRx(eventEnumerator, prescription.Data);

                    // A null builder is passed because the prescription branch of
                    // ParseHumidificationRxField does not use it.
                    ParseHumidificationRxField(eventEnumerator, null, prescription.Data, true);

                    if (fcv == 4)
                    {
                        ParseResistanceSettings(eventEnumerator, prescription.Data, true);
                    }
                    // FC5 works slightly differently
                    else if (fcv == 5)
                    {
                        // At fcv 5 the tubing bits are taken from the top two bits of this byte;
                        // shifting right by 6 moves them into the low positions ParseTubingType
                        // reads.
                        byte byte11 = eventEnumerator.TryGetNext(); // get 2 bits (Tubing type)
                        byte11 >>= 6;
                        ParseTubingType(byte11, prescription.Data, true);
                    }

                    // Reserved 0 in FC5
                    if (fcv == 4)
                    {
                        ParseAltitudeSetting(eventEnumerator, prescription.Data, true);
                    }

                    // Unlike the compliance prescription block, this byte is decoded for both
                    // versions.
                    ParseMiscEnableSettings(eventEnumerator, prescription.Data, fcv);

                    // Removed in FC5
                    if (fcv == 4)
                    {
                        ParseTimeZoneOffsetSettings(eventEnumerator, prescription.Data, true);
                    }

                    // The AutoTrial duration byte is present in both versions, followed at fcv 4
                    // by the BiLevel trial bytes and five reserved positions.
                    ParseAutoTrialDuration(eventEnumerator, prescription.Data, true);

                    if (fcv == 4)
                    {
                        ParseBiLevelTrialDuration(eventEnumerator, prescription.Data, true);
                        eventEnumerator.TryMove(5); // Reserved 0
                    }

                    break;

                case XpapFC4ConfigurationParameters.MaskReminderMessage:
                    RawEvent maskReminderMessage = new RawEvent("MaskReminderMessage");
                    packet.RawEvents.Add(maskReminderMessage);

                    // Bit 0x40 marks a text-only change, which hides the enable flag and period;
                    // bit 0x80 enables the reminder.
                    byte byte3 = eventEnumerator.TryGetNext();
                    bool changeTextOnly = !((byte3 & 0x40) == 0);
                    maskReminderMessage.Data.Add("ChangeTextOnly", changeTextOnly.ToString().ToLower());
                    bool enableReminder = !((byte3 & 0x80) == 0);

                    if (!changeTextOnly) // byte 3 not valid if only changing message string
                    {
                        maskReminderMessage.Data.Add("Enabled", enableReminder.ToString().ToLower());
                    }

                    eventEnumerator.TryMoveNext();
                    // The two-byte period is always consumed but checked against 1..365 only when
                    // the reminder is enabled and not a text-only change.
                    uint scaledReminderPeriod = byteManipulator.TryTwoByte(eventEnumerator);
                    if (!changeTextOnly) // bytes 4, 5 not valid if only changing message string
                    {
                        if (enableReminder) // bytes 4, 5 not valid if reminder not enabled
                        {
                            maskReminderMessage.Data.Add("Period", scaledReminderPeriod.ToString());
                            if (scaledReminderPeriod < 1 || scaledReminderPeriod > 365) // lower limits
                            {
                                throw new UdfException("Bad Period field", UDFParserErrorType.BadInstantMessagePeriod, scaledReminderPeriod);
                            }
                        }
                    }

                    // A length byte gives the number of message bytes that follow; each is read
                    // one at a time.
                    byte byte6 = eventEnumerator.TryGetNext();
                    maskReminderMessage.Data.Add("Length", byte6.ToString());
                    byte[] array7to50 = new byte[byte6];

                    for (int i = 0; i < byte6; i++)
                    {
                        array7to50[i] = eventEnumerator.TryGetNext();
                    }

                    // Encoding.ASCII turns any byte above 0x7F into "?" in the reported message.
                    maskReminderMessage.Data.Add("Message", Encoding.ASCII.GetString(array7to50));
                    break;

                case XpapFC4ConfigurationParameters.TextMessage:
                    RawEvent instantMessage = new RawEvent("InstantMessage");
                    packet.RawEvents.Add(instantMessage);

                    // The instant message is just a length byte followed by that many ASCII bytes.
                    byte byte1 = eventEnumerator.TryGetNext();
                    instantMessage.Data.Add("Length", byte1.ToString());
                    byte[] array2to50 = new byte[byte1];

                    for (int i = 0; i < byte1; i++)
                    {
                        array2to50[i] = eventEnumerator.TryGetNext();
                    }

                    instantMessage.Data.Add("Message", Encoding.ASCII.GetString(array2to50));
                    break;

                default:
                    throw new UdfException("Unexpected Config Param ID", UDFParserErrorType.UnexpectedXpapFC4ConfigID, paramValue);
            }
        }

        /// <summary>
        /// Method to parse a UDFv2 Get Config Request packet.  We don't intend to build RawEvent lists of these packets in this method
        /// because this call is beginning to get redundant, as our udfv2 Config Request packet processing should catch Get Config Request
        /// in its case statement, process there, and this method will now only be used within tests.  Hence, rather than perform any work
        /// in this method, we merely validate the contents of the payload.
        /// </summary>
        /// <param name="packet"></param>
        public static void ParseGetConfigRequestPacket(UDFv2GetConfigRequestPacket packet)
        {
            // Only validates the single parameter byte and records its name; nothing else in the
            // payload is read.
            DataEnumerator eventEnumerator = new DataEnumerator(packet.RawUDFData, UDFv2GetConfigRequestPacket.PayloadStart,
                                                packet.PayloadLength);

            XpapFC4ConfigurationParameters param = (XpapFC4ConfigurationParameters)(-1);
            // The byte is converted to the parameter enum through ParsingSupport.ConvertIntToEnum,
            // passed the invalid-parameter message and error type.
            ParsingSupport.ConvertIntToEnum(eventEnumerator.TryGetNext(), "Invalid config parameter number",
                                            UDFParserErrorType.UnexpectedXpapFC4ConfigID, out param);

            RawEvent getConfigRequest = new RawEvent("Parsed Data");
            getConfigRequest.Data.Add("Config Param", param.ToString());
            packet.RawEvents.Add(getConfigRequest);

        }

        /// <summary>
        /// Method to parse a UDF v2 Get Config Response payload from an XPAP Family device.  Will merely do validation because UDFDownload
        /// provides the needed support for construction of a strongly-typed UDFGetConfigResponse instance.
        /// </summary>
        /// <param name="packet"></param>
        /// <param name="udfDownload"></param>
        /// <param name="fcv"> FC version</param>
        public static void ParseGetConfigResponsePacket(UDFv2GetConfigResponsePacket packet, UDFDownload udfDownload, byte fcv)
        {
            // Only a NoError status has a payload to decode; any other status is stored as a NAK
            // response with just that status.
            if (packet.ConfigStatus == ConfigStatusType.NoError)
            {
                DataEnumerator dataEnumerator = new DataEnumerator(packet.RawUDFData, UDFv2GetConfigResponsePacket.PayloadStart,
                                                 packet.PayloadLength);

                // parse the first byte, check for validity within the current context
                byte byte1 = dataEnumerator.TryGetNext();
                XpapFC4ConfigurationParameters param = (XpapFC4ConfigurationParameters)(-1);
                ParsingSupport.ConvertIntToEnum(byte1, "Invalid config parameter number", 
                                                UDFParserErrorType.UnexpectedXpapFC4ConfigID, out param);

                // TherapyStatus is the only parameter this response parser accepts; any other
                // throws UnexpectedXpapFC4ConfigID.
                if (param == XpapFC4ConfigurationParameters.TherapyStatus)
                {
                    // great, create our RawEvent
                    RawEvent therapyStatus = new RawEvent("Parsed Data");
                    therapyStatus.Data.Add("Config Param", param.ToString());
                    // A separate manipulator instance is built with the same constructor argument
                    // as the shared one.
                    ByteManipulator manipulator = new ByteManipulator(true); // LSB7

                    string stringValue = null; // used to hold all the values
                    // Each value goes into two places: the deviceStatus dictionary returned
                    // through ConfigPayloads and the raw event.
                    Dictionary<DevicePropertyNames, string> deviceStatus = new Dictionary<DevicePropertyNames, string>();

                    // The read position is advanced before the first two-byte field, the total
                    // AutoTrial days, which is followed by single-byte issued and used day counts.
                    dataEnumerator.TryMoveNext();
                    stringValue = manipulator.TryTwoByte(dataEnumerator).ToString();
                    deviceStatus.Add(DevicePropertyNames.AutoTrialTotalDays, stringValue);
                    therapyStatus.Data.Add("TotalAutoTrialDays", stringValue);

                    byte byte8 = dataEnumerator.TryGetNext();
                    stringValue = byte8.ToString();
                    deviceStatus.Add(DevicePropertyNames.AutoTrialRxDaysIssued, stringValue);
                    therapyStatus.Data.Add("AutoTrialRxDaysIssued", stringValue);

                    stringValue = dataEnumerator.TryGetNext().ToString();
                    deviceStatus.Add(DevicePropertyNames.AutoTrialRxDaysUsed, stringValue);
                    therapyStatus.Data.Add("AutoTrialRxDaysUsed", stringValue);

                    // all of these values in the same byte #11
                    byte byte11 = dataEnumerator.TryGetNext();

                    // 75(3) - LSB1(3)
                    bool inAutoCheckMode = !((byte11 & 0x08) == 0); // value is "In AutoCheck Mode"
                    // Flags are stored as "1" or "0" in deviceStatus but as "True" or "False" in
                    // the raw event.
                    deviceStatus.Add(DevicePropertyNames.IsInAutoCheckMode, inAutoCheckMode ? "1" : "0");
                    therapyStatus.Data.Add("IsInAutoCheckMode", inAutoCheckMode.ToString());

                    // 75(2) - LSB1(2)
                    bool inAutoTrialMode = !((byte11 & 0x04) == 0); // "In AutoTrial Mode"
                    deviceStatus.Add(DevicePropertyNames.IsInAutoTrialMode, inAutoTrialMode ? "1" : "0");
                    therapyStatus.Data.Add("IsInAutoTrialMode", inAutoTrialMode.ToString());

                    // 75(1) - LSB1(1)
                    bool continuousTherapyHoursAchieved = !((byte11 & 0x02) == 0); // same as continuous minimum therapy
                    deviceStatus.Add(DevicePropertyNames.ContinuousTherapyHoursAchieved, continuousTherapyHoursAchieved ? "1" : "0");
                    therapyStatus.Data.Add("ContinuousTherapyHoursAchieved", continuousTherapyHoursAchieved.ToString());

                    // 75(0) - LSB1(0)
                    bool minimumTherapyHoursAchieved = !((byte11 & 0x01) == 0);
                    deviceStatus.Add(DevicePropertyNames.MinimumTherapyHoursAchieved, minimumTherapyHoursAchieved ? "1" : "0"); 
                    therapyStatus.Data.Add("MinimumTherapyHoursAchieved", minimumTherapyHoursAchieved.ToString());
                     

                    // The four-byte BiLevel trial expiration exists only at fcv 4; at fcv 5 the
                    // capability byte follows directly.
                    if (fcv == 4)
                    {
                        dataEnumerator.TryMoveNext();
                        stringValue = manipulator.TryFourByte(dataEnumerator).ToString();
                        deviceStatus.Add(DevicePropertyNames.BiLevelTrialExpiration, stringValue);
                        therapyStatus.Data.Add("BiLevelTrialExpiration", stringValue);
                    }

                    // The capability byte holds GPAP, auto bi-level trial and bi-level trial flags
                    // at fcv 4, and AutoTrial and AutoCheck flags at both versions.
                    byte byte16 = dataEnumerator.TryGetNext();

                    if (fcv == 4)
                    {
                        bool gpapCapable = !((byte16 & 0x10) == 0);
                        deviceStatus.Add(DevicePropertyNames.GPAPCapable, gpapCapable ? "1" : "0");
                        therapyStatus.Data.Add("GPAPCapable", gpapCapable.ToString());

                        bool autoBiLevelTrialCapable = !((byte16 & 0x08) == 0);
                        deviceStatus.Add(DevicePropertyNames.AutoBiLevelTrialCapable, autoBiLevelTrialCapable ? "1" : "0");
                        therapyStatus.Data.Add("AutoBiLevelTrialCapable", autoBiLevelTrialCapable.ToString());

                        // during a class of service change, these are combined into BiLevelTrialCapable
                        bool bilevelTrialCapable = !((byte16 & 0x04) == 0);
                        deviceStatus.Add(DevicePropertyNames.BiLevelTrialCapable, bilevelTrialCapable ? "1" : "0");
                        therapyStatus.Data.Add("BiLevelTrialCapable", bilevelTrialCapable.ToString());
                    }

                    // Bits 0x02 and 0x01 are read for both versions.
                    bool autoTrialCapable = !((byte16 & 0x02) == 0);
                    deviceStatus.Add(DevicePropertyNames.AutoTrialCapable, autoTrialCapable ? "1" : "0");
                    therapyStatus.Data.Add("AutoTrialCapable", autoTrialCapable.ToString());

                    bool autoCheckCapable = !((byte16 & 0x01) == 0);
                    deviceStatus.Add(DevicePropertyNames.AutoCheckCapable, autoCheckCapable ? "1" : "0");
                    therapyStatus.Data.Add("AutoCheckCapable", autoCheckCapable.ToString());

                    UDFvNDeviceStatusGetConfigResponse response = new UDFvNDeviceStatusGetConfigResponse();
                    response.DeviceStatus = deviceStatus;
                    udfDownload.ConfigPayloads.Add(response);
                    packet.RawEvents.Add(therapyStatus);
                }
                else
                {
                    throw new UdfException("Unexpected Config Param ID", UDFParserErrorType.UnexpectedXpapFC4ConfigID, param);
                }
            }
            else // a NAK response
            {
                // A NAK keeps only the status; no payload bytes are read.
                UDFGetConfigResponseNAK response = new UDFGetConfigResponseNAK();
                response.ConfigStatus = packet.ConfigStatus;
                udfDownload.ConfigPayloads.Add(response);
            }
        }


        /// <summary>
        /// Reads one CPAP byte and always range-checks it, whatever the caller is parsing. Example:
        /// 200 gives 20.0 and passes; 201 throws BadCPAPPressureValue.
        /// </summary>
        private static float ParseSingleCPAP(DataEnumerator eventEnumerator)
        {
            byte cpapByte = eventEnumerator.TryGetNext();
            float cpapValue = (float)Math.Round((cpapByte * PRESSURE_SCALE), 1);

            // The exception carries the scaled value, for example 3.9 for a raw 39.
            if (cpapByte < MIN_CPAP_PRESSURE || cpapByte > MAX_CPAP_PRESSURE)
            {
                throw new UdfException("Bad CPAP value", UDFParserErrorType.BadCPAPPressureValue,
                                       cpapValue);
            }

            return cpapValue;
        }

        

        /// <summary>
        /// Reads one bi-level pressure byte and always range-checks it against 40..250; raw 251
        /// throws BadBiPAPPressure with 25.1.
        /// </summary>
        private static float ParseSingleBiPAPPressure(DataEnumerator eventEnumerator)
        {
            byte unscaledBiPAPPressure = eventEnumerator.TryGetNext();
            float scaledBiPAPPressure = (float)Math.Round((unscaledBiPAPPressure * PRESSURE_SCALE), 1);
            if (unscaledBiPAPPressure < MIN_BIPAP_PRESSURE || unscaledBiPAPPressure > MAX_BIPAP_PRESSURE)
            {
                throw new UdfException("Bad BiPAP Pressure Value", UDFParserErrorType.BadBiPAPPressure,
                                       scaledBiPAPPressure);
            }
            return scaledBiPAPPressure;
        }

        /// <summary>
        /// Copies entries from source into destination only where the key is absent, so existing
        /// destination values win; a null dictionary on either side makes this a no-op.
        /// </summary>
        private static void Merge(Dictionary<string, string> source, Dictionary<string, string> destination)
        {
            if (source != null && destination != null)
            {
                foreach (KeyValuePair<string, string> pair in source)
                {
                    if (!destination.ContainsKey(pair.Key))
                    {
                        destination.Add(pair.Key, pair.Value);
                    }
                }
            }
        }

        /// <summary>
        /// For Wed+ TORCH-t software, for Auto (AutoBi, AutoCPAP only), if we have a ramp of >0.5 between an EPAP or CPAP pressure
        /// point event and the one immediately succeeding it (or Max PAP Test Event for HYP191), we need to insert some extra, synthetic
        /// pressure points to keep the overall therapy sensical.  Must not be called for non-Wed builds!
        /// </summary>
        /// <param name="firstPP"></param>
        /// <param name="secondPP"></param>
        /// <param name="qSessionData"></param>
        /// <param name="eventLog"></param>
        private static void GenerateExtraPressurePointsIfNeeded(PressurePointEvent firstPP, PressurePointEvent secondPP,
            Q60SeriesTorchAutoAndEncoreConnectTherapyData qSessionData, IList<DeviceEvent> eventLog)
        {
            // Times and pressures are converted to float seconds and pressure units so the points
            // can be joined by a straight line.
            float firstTime = (float)firstPP.EventRelativeTime.TotalSeconds;
            float secondTime = (float)secondPP.EventRelativeTime.TotalSeconds;

            float firstPressure = firstPP.Pressure;
            float secondPressure = secondPP.Pressure;

            // Synthetic points are added only when the points are more than 20 s apart and differ
            // by more than 0.5.
            if (secondTime - firstTime > 20.0f && Math.Abs(secondPressure - firstPressure) > 0.5f)  // differences of 0.1 or 0.2 originate within device, TORCH22133375
            {
                // Example: 8.0 at 100 s and 10.0 at 300 s give slope 2 / 200 = 0.01 per second.
                float slope = (secondPressure - firstPressure) / (secondTime - firstTime); // rise over run

                // With that slope the offset is 8.0 − 100 × 0.01 = 7.0.
                float offset = firstPressure - (firstTime * slope); // Y = offset + slope * T, so offset = Y - slope * T

                bool pressureIsIncreasing = (secondPressure > firstPressure);
                float lowerPressureBound = pressureIsIncreasing ? firstPressure : secondPressure;
                float upperPressureBound = pressureIsIncreasing ? secondPressure : firstPressure;

                // step through all the pressure values at half setting increments that lie strictly between the two PP events' pressures
                for (float pressureValue = lowerPressureBound + 0.5f; pressureValue < upperPressureBound;
                     pressureValue = pressureValue + 0.5f)
                {
                    // Each intermediate pressure is placed by solving the line for time. In the
                    // example the loop yields 8.5, 9.0 and 9.5 at (8.5 − 7.0) / 0.01 = 150 s, 200
                    // s and 250 s; a falling pressure yields times in descending order.
                    float syntheticSeconds = (float)Math.Round((pressureValue - offset) / slope);

                    // Synthetic points keep the first point's type, carry the Synthentic location
                    // and take the next sequence numbers. They are appended after the second
                    // point, and the caller's later sort orders them.
                    PressurePointEvent p = new PressurePointEvent(firstPP.Type, TimeSpan.FromSeconds(syntheticSeconds),
                        pressureValue, EventLocationWithinSession.Synthentic, qSessionData.PressurePointSequenceCounter++);

                    eventLog.Add(p);
                }
            }
        }
        #endregion
    }
}
