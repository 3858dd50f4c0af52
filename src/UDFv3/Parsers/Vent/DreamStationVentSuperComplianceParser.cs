/*
 * Decodes one UDF v3 Vent super compliance event packet into a TherapySession with device-specific
 * DreamstationVentTherapyData and summary statistics. The main method walks the payload one event
 * at a time. It looks up each event ID in the packet's event dictionary to get the payload size,
 * then dispatches to a private parser. That parser reads the fields, feeds a shared
 * DreamStationVentSummaryBuilder, adds state or settings events to the session, and returns a
 * RawEvent that is stored on the packet. Each parser reports how many payload bytes it consumed,
 * so trailing bytes it does not know can be handed on as unknown arguments. Event order is checked
 * as each event arrives, and count checks against the therapy mode run after the last event; any
 * break in structure throws MalformedCompliancePkt.
 */
using System;
using System.Collections.Generic;
using CalveLin.TherapyDataContainers;
using CalveLin.TherapyDataContainers.DataParsing.Common;
using CalveLin.TherapyDataContainers.DataParsing.UDF;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyDataContainers.PTD.Events;
using Encore.Utilities;
using Encore.Logger;
using CalveLin.TherapyDataContainers.PTD.DeviseSpecificTherapySession;
using CalveLin.TherapyDataContainers.PTD.Statistics;
using CalveLin.TherapyParsing.UDF;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv3.Parsers.Vent
{
    /// <summary>
    /// Super compliance parser for the Vent family. ParseRollover, ParseUnknownEvent,
    /// ParseUnknownArguments and ParseSinglePressureSetting are called unqualified here and come
    /// from BaseUDFV3SuperComplianceParser.
    /// </summary>
    internal class DreamStationVentSuperComplianceParser : BaseUDFV3SuperComplianceParser
    {
        /// <summary>
        /// One static ByteManipulator, built with the flag true, is shared by every instance and by
        /// the static parsers below, and reads each two-byte field.
        /// </summary>
        private static ByteManipulator byteManipulator = new ByteManipulator(true);

        #region ParseSuperComplianceEventPacket

        ///<summary>
        ///This is the main parsing method which loops through the raw data and calls specific parsers
        ///for each event type
        ///</summary>
        internal override TherapySession ParseSuperComplianceEventPacket(UDFv3EventPacket packet)
        {
            //Initialize the start time and session data based on the packet structure
            DateTime sessionStartDate = Conversions.CtimeStructureToDateTime(packet.TimeStamp);
            // Every relative time added to the session later counts from this start time, taken
            // from the packet timestamp.
            TherapySession session = new TherapySession(sessionStartDate);

            //Create the device specific therapy session to contain this data
            DreamstationVentTherapyData therapySession = new DreamstationVentTherapyData();
            // This must be set before any event parser runs, because each parser casts it back to
            // DreamstationVentTherapyData and throws SessionNull if the cast fails.
            session.DeviceSpecificTherapySessionData = therapySession;
            
            session.SessionID = packet.SessionID;

            // -- Compliance
            DreamStationVentSummaryBuilder summaryBuilder = new DreamStationVentSummaryBuilder(session);
            // Enumerates only the payload region, PayloadLength bytes from PayloadStart. Each
            // MoveNext at the loop head is expected to land on an event ID byte.
            var eventEnumerator = new DataEnumerator(packet.RawUDFData, packet.PayloadStart, packet.PayloadLength);
            // Holds the code of the event just handled and drives every ordering check. After the
            // loop it holds the last event's code, which must be SessionEnd.
            var prevEventSubCode = VentFC6SuperComplianceEventCodes.NA;
            // Set only once, to the code of the first event, which the final check requires to be
            // SessionBegin.
            var currEventSubCode = VentFC6SuperComplianceEventCodes.NA;
            var first = true;
            // The begin and end counters must each finish at exactly 1.
            var sessionBeginEventCount = 0;
            var sessionEndEventCount = 0;
            // Set by SessionBegin and cleared after SessionEnd; SessionEnd is rejected unless it
            // is set.
            var inSession = false;
            // Toggles between connect and disconnect; it must be false when the packet ends, so
            // every connection has to be closed.
            var patientConnected = false;
            var prescriptionEventFound = false;
            var alarmEventFound = false;
            // Per-event counters compared after the loop: epapCount counts PatientConnectionEPAP,
            // ipapCount counts PatientConnectionIPAP, sPapCount counts PatientConnectionPDiff,
            // cpapCount counts PatientConnectionStatistics, and psCount counts
            // PatientConnectionNonPressure.
            var epapCount = 0;
            var psCount = 0;
            var cpapCount = 0;
            var ipapCount = 0;
            var sPapCount = 0;
            // Counts closed connections; it must equal psCount, so each disconnect needs exactly
            // one non-pressure statistics event.
            var patientDisconnects = 0;
            // Latches true once any event carries unparsed data, which triggers the upgrade log
            // message at the end.
            var unparsedArguments = false;

            // The initial value is only a placeholder; TryGetValue overwrites it for every event.
            var mapEntry = new EventDictionaryEntry();

            while (eventEnumerator.MoveNext())
            {
                RawEvent rEvent = null;
                var hasUnparsedData = false;
                var curEvent = eventEnumerator.CurrentByte;
                VentFC6SuperComplianceEventCodes scEvent = VentFC6SuperComplianceEventCodes.NA;
                // IDs not defined in VentFC6SuperComplianceEventCodes stay NA and reach the
                // default branch. Being in the enum does not make an ID acceptable; the dictionary
                // lookup below decides that.
                if (Enum.IsDefined(typeof(VentFC6SuperComplianceEventCodes), (int)curEvent))
                {
                    scEvent = (VentFC6SuperComplianceEventCodes)Enum.ToObject(typeof(VentFC6SuperComplianceEventCodes), (byte)curEvent);
                }
                // Every ID must appear in the packet's event dictionary, which supplies its
                // payload size. A missing ID aborts the whole packet with UnknownEvent, even if
                // the enum knows the ID.
                if (!packet.EventDictionary.TryGetValue((uint)curEvent, out mapEntry))
                {
                    throw new UdfException("Unknown UDF v3, Vent Family, fcv 6 Event", UDFParserErrorType.UnknownEvent, curEvent);
                }
                var eventSize = mapEntry.EventSize;
                // Stepping past the ID leaves the enumerator on the first payload byte, where each
                // parser starts reading. A zero-size event has no payload, so the enumerator stays
                // on its ID and the next loop MoveNext goes straight to the following event.
                if (eventSize > 0)
                {
                    eventEnumerator.MoveNext(); //get past the event ID
                }

                // Filled only by the session begin, prescription and alarm parsers; every other
                // branch leaves it false.
                var unknownCount = false;
                // Counts the payload bytes the chosen branch consumed. It is compared with
                // eventSize after the switch to find leftover bytes.
                var bytesRead = (uint)0;
                switch (scEvent)
                    {
                        // SessionBegin is accepted only as the very first event. `first` turns
                        // false after the first event of any kind, so a later SessionBegin throws.
                        case VentFC6SuperComplianceEventCodes.SessionBegin:
                            if (!first)
                            {
                                throw new UdfException("Malformed Compliance Packet",
                                                       UDFParserErrorType.MalformedCompliancePkt);
                            }
                            sessionBeginEventCount++;
                            rEvent = ParseSessionBegin(session, eventEnumerator, true, out unknownCount, out bytesRead);
                            inSession = true;
                            break;
                        // The prescription must come directly after SessionBegin, so a packet
                        // always opens with SessionBegin followed by PatientPrescription.
                        case VentFC6SuperComplianceEventCodes.PatientPrescription:
                            if (prevEventSubCode != VentFC6SuperComplianceEventCodes.SessionBegin)
                            {
                                throw new UdfException("Malformed Super Compliance Packet",
                                                       UDFParserErrorType.MalformedCompliancePkt);
                            }
                            // The prescription and alarm parsers get their own enumerator, limited
                            // to eventSize bytes from the current position, so they cannot read
                            // into the next event. The main enumerator is then moved eventSize - 1
                            // positions to the event's last byte. For eventSize 12 it goes from
                            // payload byte 0 to byte 11, and the loop's MoveNext reaches the next
                            // ID.
                            DataEnumerator prescriptionDataEnumerator = new DataEnumerator(packet.RawUDFData, eventEnumerator.CurrentPosition, (int)eventSize);
                            rEvent = new DreamStationVentPrescriptionParser().ParsePrescriptionPacket(session, prescriptionDataEnumerator, summaryBuilder, out unknownCount);
                            // Setting bytesRead to the full size means no trailing bytes go to
                            // ParseUnknownArguments; leftovers in these two events surface only
                            // through unknownCount.
                            bytesRead = eventSize;
                            eventEnumerator.TryMove(Convert.ToInt32(bytesRead - 1));
                            prescriptionEventFound = true;
                            break;
                        // The alarm event must directly follow the prescription, which fixes the
                        // opening as SessionBegin, PatientPrescription, Alarm.
                        case VentFC6SuperComplianceEventCodes.Alarm:
                            if (prevEventSubCode != VentFC6SuperComplianceEventCodes.PatientPrescription)
                            {
                                throw new UdfException("Malformed Super Compliance Packet",
                                                       UDFParserErrorType.MalformedCompliancePkt);
                            }
                            DataEnumerator alarmDataEnumerator = new DataEnumerator(packet.RawUDFData, eventEnumerator.CurrentPosition, (int)eventSize);
                            rEvent = DreamStationVentAlarmsParser.ParseAlarmsPacket(alarmDataEnumerator, out unknownCount);
                            // Alarm settings are appended to the same session.Prescription list as
                            // the prescription entries.
                            session.Prescription.AddRange(rEvent.Data);
                            bytesRead = eventSize;
                            eventEnumerator.TryMove(Convert.ToInt32(bytesRead - 1));
                            alarmEventFound = true;
                            break;
                        case VentFC6SuperComplianceEventCodes.SessionEnd:
                            // SessionEnd is accepted only after SessionBegin has set inSession;
                            // together with the count check this allows a single end.
                            if (!inSession)
                            {
                                throw new UdfException("Malformed Compliance Packet",
                                                       UDFParserErrorType.MalformedCompliancePkt);
                            }
                            sessionEndEventCount++;
                            rEvent = ParseSessionEnd(session, eventEnumerator, summaryBuilder, true, out bytesRead);
                            inSession = true;
                            // CompleteSummary(true) turns everything the builder accumulated into
                            // session statistics. It must run after ParseSessionEnd, because that
                            // call stores the ambient temperature and humidity values on the
                            // builder first.
                            var sessionStats = summaryBuilder.CompleteSummary(true);
                            session.AddStatistics(sessionStats);
                            inSession = false;
                            break;
                        case VentFC6SuperComplianceEventCodes.PatientConnect:
                            // Connect and disconnect must alternate. A second connect without a
                            // disconnect throws, and so does a disconnect with no open connection.
                            if (patientConnected)
                            {
                                throw new UdfException("Malformed Super Compliance Packet", UDFParserErrorType.MalformedCompliancePkt);
                            }
                            rEvent = ParsePatientConnect(session, eventEnumerator, summaryBuilder, true, out bytesRead);
                            patientConnected = true;
                            break;
                        case VentFC6SuperComplianceEventCodes.PatientDisconnect:
                            if (!patientConnected)
                            {
                                throw new UdfException("Malformed Super Compliance Packet", UDFParserErrorType.MalformedCompliancePkt);
                            }
                            rEvent = ParsePatientDisconnect(session, eventEnumerator, summaryBuilder, true, out bytesRead);
                            patientConnected = false;
		                    // Incremented per closed connection; compared with the number of
		                    // non-pressure statistics events after the loop.
		                    patientDisconnects++;
		                    break;
                        case VentFC6SuperComplianceEventCodes.PatientConnectionStatistics:
                            // CPAP statistics are accepted only directly after a disconnect.
                            if (prevEventSubCode != VentFC6SuperComplianceEventCodes.PatientDisconnect)
                            {
                                throw new UdfException("Malformed Super Compliance Packet", UDFParserErrorType.MalformedCompliancePkt);
                            }
                            rEvent = ParseCPAPConnectionStatistics(session, eventEnumerator, summaryBuilder, out bytesRead);
                            cpapCount++;
                            break;
                        case VentFC6SuperComplianceEventCodes.PatientConnectionEPAP:
                            // EPAP statistics are accepted only directly after a disconnect,
                            // starting the EPAP, IPAP, PDiff chain.
                            if (prevEventSubCode != VentFC6SuperComplianceEventCodes.PatientDisconnect)
                            {
                                throw new UdfException("Malformed Super Compliance Packet", UDFParserErrorType.MalformedCompliancePkt);
                            }
                            rEvent = ParseEPAPConnectionStatistics(session, eventEnumerator, summaryBuilder, out bytesRead);
                            epapCount++;
                            break;
                        case VentFC6SuperComplianceEventCodes.PatientConnectionIPAP:
                            // IPAP statistics may follow the disconnect directly or come after
                            // EPAP.
                            if (prevEventSubCode != VentFC6SuperComplianceEventCodes.PatientDisconnect &&
                                prevEventSubCode != VentFC6SuperComplianceEventCodes.PatientConnectionEPAP)
                            {
                                throw new UdfException("Malformed Super Compliance Packet", UDFParserErrorType.MalformedCompliancePkt);
                            }
                            rEvent = ParseIPAPConnectionStatistics(session, eventEnumerator, summaryBuilder, out bytesRead);
                            ipapCount++;
                            break;
                        case VentFC6SuperComplianceEventCodes.PatientConnectionPDiff:
                            // The PDiff event, counted in sPapCount, must come after EPAP or IPAP,
                            // never directly after a disconnect.
                            if (prevEventSubCode != VentFC6SuperComplianceEventCodes.PatientConnectionEPAP &&
                                prevEventSubCode != VentFC6SuperComplianceEventCodes.PatientConnectionIPAP)
                            {
                                throw new UdfException("Malformed Super Compliance Packet", UDFParserErrorType.MalformedCompliancePkt);
                            }
                            rEvent = ParsePSConnectionStatistics(session, eventEnumerator, summaryBuilder, out bytesRead);
                            sPapCount++;
                            break;
                        case VentFC6SuperComplianceEventCodes.PatientConnectionNonPressure:
                            // Non-pressure statistics close a connection's statistics block. They
                            // may follow the disconnect directly or any of the pressure statistics
                            // events, so accepted chains include Statistics then NonPressure, and
                            // EPAP, IPAP, PDiff, NonPressure.
                            if (prevEventSubCode != VentFC6SuperComplianceEventCodes.PatientDisconnect &&
                                prevEventSubCode != VentFC6SuperComplianceEventCodes.PatientConnectionStatistics &&
                                prevEventSubCode != VentFC6SuperComplianceEventCodes.PatientConnectionEPAP &&
                                prevEventSubCode != VentFC6SuperComplianceEventCodes.PatientConnectionIPAP &&
                                prevEventSubCode != VentFC6SuperComplianceEventCodes.PatientConnectionPDiff)
                            {
                                throw new UdfException("Malformed Super Compliance Packet", UDFParserErrorType.MalformedCompliancePkt);
                            }
                            // eventSize is passed on because this event's length decides which
                            // appended fields exist.
                            rEvent = ParseNonPressureConnectionStatistics(session, eventEnumerator, summaryBuilder,
                                                                           out bytesRead, eventSize);
		                    psCount++;
		                    break;
                        // Rollover and humidification change events have no ordering check and may
                        // appear anywhere after the first event.
                        case VentFC6SuperComplianceEventCodes.ExtendedRollover:
                            rEvent = ParseRollover(session, eventEnumerator, false, VentFC6SuperComplianceEventCodes.ExtendedRollover.ToString(), out bytesRead);
                            break;
                        case VentFC6SuperComplianceEventCodes.HumidificationChange:
                        rEvent = ParseHumidificationChange(session, eventEnumerator, summaryBuilder, true, out bytesRead);
                        break;
                        // Any other code, including NA for IDs outside the enum, is logged,
                        // consumed by ParseUnknownEvent using its dictionary size, and flagged as
                        // unparsed. Its code then becomes prevEventSubCode, so an unknown event
                        // just before a statistics event, or as the last event, fails the ordering
                        // checks.
                        default:
                            Log.LogWarn(string.Format("The Super Compliance packet has an unparsed event ID - {0}.", curEvent), typeof(DreamStationVentSuperComplianceParser));
                            rEvent = ParseUnknownEvent(eventEnumerator, curEvent, out bytesRead, eventSize);
                            hasUnparsedData = true;
                            break;

                    }

                
                // Captures the first event's code once; the final check requires it to be
                // SessionBegin.
                if (first)
                {
                    currEventSubCode = scEvent;
                    first = false;
                }

                // When a parser consumed fewer bytes than the dictionary size, the difference goes
                // to ParseUnknownArguments. For a 3-byte EPAP event the parser reads 2 bytes, the
                // third is handed on, and the event is marked unparsed.
                if (bytesRead < eventSize)
                {
                    ParseUnknownArguments(eventEnumerator, rEvent, eventSize - bytesRead);
                    hasUnparsedData = true;
                }
                // Parsers that detect reserved or unrecognised content through unknownCount also
                // mark the event unparsed, even when every byte was consumed.
                if (unknownCount)
                {
                    hasUnparsedData = true;
                }
                // Each parsed event is recorded on the packet with its unparsed flag, including
                // events of a packet that later fails the final checks.
                if (rEvent != null)
                {
                    rEvent.HasUnparsedData = hasUnparsedData;
                    packet.RawEvents.Add(rEvent);
                }

                if (hasUnparsedData)
                {
                    unparsedArguments = true;
                }

                // iterate to traverse the compliance packet
                prevEventSubCode = scEvent;
            }

            // Two connections need exactly two non-pressure statistics events for this to hold.
            bool equalStatsAndSessions = patientDisconnects == psCount;
            // Stays true when the therapy mode is neither CPAP nor Vent bilevel. If a mode
            // satisfies both tests, the bilevel result below overwrites the CPAP one.
            var postcondition3 = true;
            // Example: two connections, each with Statistics then NonPressure, give psCount 2 and
            // cpapCount 2 with no EPAP, IPAP or PDiff, which passes.
            if (TherapyModeUtilities.IsCPAPMode(summaryBuilder.TherapyMode,TherapyModeVariantFlags.None))
            {
                //for cpap mode chosen by operator and APAP mode the same because there is no EPAP of PS encounter for these vent modes
                postcondition3 = psCount >= cpapCount && ((epapCount + ipapCount + sPapCount) == 0);//NO EPAPs, IPAPs or PSs
            }
            if (TherapyModeUtilities.IsVentBiLevelMode(summaryBuilder.TherapyMode))
            {
                // && binds tighter than ||, so this branch applies to AVAPS with
                // AutomatedAirwayManagementOn, or to VENT_AVAPS_S regardless of that flag.
                if (TherapyModeUtilities.IsAVAPSMode(summaryBuilder.TherapyMode) && summaryBuilder.AutomatedAirwayManagementOn ||
               (summaryBuilder.TherapyMode == TherapyModes.VENT_AVAPS_S)) //AVAPS-S behavior is like S mode
                {
                    // These modes expect full triples: equal EPAP, IPAP and PDiff counts, no more
                    // than the non-pressure count. Two connections with EPAP, IPAP, PDiff,
                    // NonPressure each give 2, 2, 2 and 2, which passes.
                    postcondition3 = (sPapCount == epapCount) && (sPapCount == ipapCount) && sPapCount <= psCount && cpapCount == 0; //NO CPAPs
                }
                else
                {
                    // Other bilevel modes pair EPAP with IPAP and allow neither PDiff nor CPAP
                    // statistics; EPAP, IPAP, NonPressure per connection passes.
                    postcondition3 = (ipapCount == epapCount) && (ipapCount <= psCount) && (cpapCount + sPapCount == 0); //NO CPAPs and NO NON-S Modes
                }
            }


            // The packet is accepted only with one begin and one end, no open connection, both the
            // prescription and the alarm present, SessionBegin first and SessionEnd last, and both
            // count checks passing.
            if (sessionBeginEventCount != 1 || sessionEndEventCount != 1 || patientConnected ||
                 !prescriptionEventFound || !alarmEventFound || currEventSubCode != VentFC6SuperComplianceEventCodes.SessionBegin || prevEventSubCode != VentFC6SuperComplianceEventCodes.SessionEnd || !equalStatsAndSessions || !postcondition3)
                {
                throw new UdfException("Malformed Super Compliance Packet", UDFParserErrorType.MalformedCompliancePkt);
            }
            

            // Duration is taken from the last event's relative time only when events exist;
            // otherwise it stays as the session was constructed.
            if (session.EventLog.Count > 0)
            {
                session.Duration = session.LastEventRelativeTime;
            }
            // Reported once per packet, however many events had unparsed data.
            if (unparsedArguments)
                Log.LogInfo("Newer Vent FCV6 Super Compliance data is being presented to the system, not all data parsed.  Please Upgrade.");

            return session;
        }

        ///<summary>
        ///This method parses the EPAP Statistics Event
        ///</summary>
        private RawEvent ParseEPAPConnectionStatistics(TherapySession session, DataEnumerator eventEnumerator, DreamStationVentSummaryBuilder summaryBuilder, out uint bytesRead)
        {
            // bytesRead rises by one as each field is read: byte 0 is average EPAP and byte 1 is
            // ninety percent EPAP, 2 bytes in all, for comparison with the dictionary size.
            bytesRead = 0;
            RawEvent statisticsEvent = new RawEvent(VentFC6SuperComplianceEventCodes.PatientConnectionEPAP.ToString());
            DreamstationVentTherapyData therapySession = session.DeviceSpecificTherapySessionData as DreamstationVentTherapyData;
            // The same SessionNull guard opens each statistics parser; no field is read if the
            // device-specific data is missing.
            if (therapySession == null)
            {
                throw new UdfException("Unexpected null value of DreamStattion Vent Therapy Session", UDFParserErrorType.SessionNull);
            }
            bytesRead++; // b0
            // ParseSinglePressureSetting reads the byte at the current position, so the first
            // field needs no move. The arguments 0, 60 and 0.125 go with each pressure field.
            float value = ParseSinglePressureSetting(eventEnumerator, 0, 60, (float)0.125);
            statisticsEvent.Data.Add("Average EPAP", value.ToString());
            summaryBuilder.AccumulateAverageEPAP(value);
            bytesRead++; // b1
            // Steps to byte 1 before the second field. The factor below is written as 1/8, the
            // same value as 0.125.
            eventEnumerator.TryMoveNext();
            value = ParseSinglePressureSetting(eventEnumerator, 0, 60, (float)((float)1 / (float)8));
            statisticsEvent.Data.Add("Ninety percent EPAP", value.ToString());
            summaryBuilder.AccumulateNinetyPctEPAPPressure(value);
            return statisticsEvent;
        }

        ///<summary>
        ///This method parses the Instant Pressure Statistics Event
        ///</summary>
        private RawEvent ParsePSConnectionStatistics(TherapySession session, DataEnumerator eventEnumerator, DreamStationVentSummaryBuilder summaryBuilder, out uint bytesRead)
        {
            // The PDiff event carries one byte, average PS, read with the same arguments as the
            // other pressure fields and accumulated on the builder.
            bytesRead = 0;
            RawEvent statisticsEvent = new RawEvent(VentFC6SuperComplianceEventCodes.PatientConnectionPDiff.ToString());
            DreamstationVentTherapyData therapySession = session.DeviceSpecificTherapySessionData as DreamstationVentTherapyData;
            if (therapySession == null)
            {
                throw new UdfException("Unexpected null value of DreamStattion Vent Therapy Session", UDFParserErrorType.SessionNull);
            }
            bytesRead++; // b0
            float value = ParseSinglePressureSetting(eventEnumerator, 0, 60, (float)0.125);
            statisticsEvent.Data.Add("Average PS", value.ToString());
            summaryBuilder.AccumulateAveragePS(value);
            return statisticsEvent;
        }

        ///<summary>
        ///This method parses the CPAP Statistics payload event
        ///</summary>
        private RawEvent ParseCPAPConnectionStatistics(TherapySession session, DataEnumerator eventEnumerator, DreamStationVentSummaryBuilder summaryBuilder, out uint bytesRead)
        {
            // The CPAP statistics event carries one byte, average CPAP, read at the current
            // position.
            bytesRead = 0;
            RawEvent statisticsEvent = new RawEvent(VentFC6SuperComplianceEventCodes.PatientConnectionStatistics.ToString());
            DreamstationVentTherapyData therapySession = session.DeviceSpecificTherapySessionData as DreamstationVentTherapyData;
            if (therapySession == null)
            {
                throw new UdfException("Unexpected null value of DreamStattion Vent Therapy Session", UDFParserErrorType.SessionNull);
            }
            bytesRead++; // b0
            float value = ParseSinglePressureSetting(eventEnumerator, 0, 60, (float)0.125);
           statisticsEvent.Data.Add("Average CPAP", value.ToString());
            summaryBuilder.AccumulateAverageCPAP(value);
            return statisticsEvent;
        }

        ///<summary>
        ///This method parses the IPAP Statistics payload event
        ///</summary>
        private RawEvent ParseIPAPConnectionStatistics(TherapySession session, DataEnumerator eventEnumerator, DreamStationVentSummaryBuilder summaryBuilder, out uint bytesRead)
        {
            // Same two-byte layout as the EPAP event: byte 0 is average IPAP, byte 1 is ninety
            // percent IPAP.
            bytesRead = 0;
            RawEvent statisticsEvent = new RawEvent(VentFC6SuperComplianceEventCodes.PatientConnectionIPAP.ToString());
            DreamstationVentTherapyData therapySession = session.DeviceSpecificTherapySessionData as DreamstationVentTherapyData;
            if (therapySession == null)
            {
                throw new UdfException("Unexpected null value of DreamStattion Vent Therapy Session", UDFParserErrorType.SessionNull);
            }
            bytesRead++; // b0
            float value = ParseSinglePressureSetting(eventEnumerator, 0, 60, (float)0.125);
            statisticsEvent.Data.Add("Average IPAP", value.ToString());
            summaryBuilder.AccumulateAverageIPAP(value);
            bytesRead++; // b1
            eventEnumerator.TryMoveNext();
            value = ParseSinglePressureSetting(eventEnumerator, 0, 60, (float)((float)1 / (float)8));
            statisticsEvent.Data.Add("Ninety percent IPAP", value.ToString());
            summaryBuilder.AccumulateNinetyPctIPAPPressure(value);
            return statisticsEvent;
        }

        ///<summary>
        ///This method parses the Non-Pressure Statistics payload event
        ///</summary>
        private static RawEvent ParseNonPressureConnectionStatistics(TherapySession session, DataEnumerator eventEnumerator, DreamStationVentSummaryBuilder summaryBuilder, out uint bytesRead, uint eventSize)
        {
            // Reads a fixed block b0 to b20, then up to three appended bytes depending on
            // eventSize. Counts go to Increment methods on the builder, and averages go to
            // Accumulate methods.
            bytesRead = 0;
            RawEvent nonPressureStatisticsEvent = new RawEvent(VentFC6SuperComplianceEventCodes.PatientConnectionNonPressure.ToString());
            DreamstationVentTherapyData therapySession = session.DeviceSpecificTherapySessionData as DreamstationVentTherapyData;
            if (therapySession == null)
            {
                throw new UdfException("Unexpected null value of DreamStattion Vent Therapy Session", UDFParserErrorType.SessionNull);
            }
            bytesRead += 2; // b0,b1
            // TryTwoByte reads the two-byte field starting at the current position. Each following
            // TryMoveNext steps past the field's last byte before the next read.
            var value = byteManipulator.TryTwoByte(eventEnumerator);
            nonPressureStatisticsEvent.Data.Add("Obstructed Airway Apnea Count", value.ToString());
            summaryBuilder.IncrementObstructedAirwayApneaCounter(value);
            bytesRead += 2; // b2,b3
            eventEnumerator.TryMoveNext();
            value = byteManipulator.TryTwoByte(eventEnumerator);
            nonPressureStatisticsEvent.Data.Add("Clear Airway Apnea Count", value.ToString());
            summaryBuilder.IncrementClearAirwayApneaCounter(value);
            bytesRead += 2; // b4,b5
            eventEnumerator.TryMoveNext();
            value = byteManipulator.TryTwoByte(eventEnumerator);
            nonPressureStatisticsEvent.Data.Add("Minutes In Large Leak", value.ToString());
            // Large-leak minutes become a TimeSpan, so 90 adds 1 hour 30 minutes to the builder's
            // large-leak time.
            summaryBuilder.IncrementTimeOfLargeLeak(TimeSpan.FromMinutes(value));
            bytesRead += 2; // b6,b7
            eventEnumerator.TryMoveNext();
            value = byteManipulator.TryTwoByte(eventEnumerator);
            nonPressureStatisticsEvent.Data.Add("Severe Snore Count", value.ToString());
            summaryBuilder.IncrementSevereSnoreCounter(value);
            bytesRead += 2; // b8,b9
            eventEnumerator.TryMoveNext();
            value = byteManipulator.TryTwoByte(eventEnumerator);
            nonPressureStatisticsEvent.Data.Add("Obstructed Airway Hypopnea Count", value.ToString());
            summaryBuilder.IncrementObstructedAirwayHypopneaCounter(value);
            bytesRead += 2; // b10,b11
            eventEnumerator.TryMoveNext();
            value = byteManipulator.TryTwoByte(eventEnumerator);
            nonPressureStatisticsEvent.Data.Add("Large Leak AH Count", value.ToString());
            summaryBuilder.IncrementLargeLeakAHCounter(value);
            bytesRead += 2; // b12,b13
            eventEnumerator.TryMoveNext();
            value = byteManipulator.TryTwoByte(eventEnumerator);
            nonPressureStatisticsEvent.Data.Add("RERA Count", value.ToString());
            summaryBuilder.IncrementRERACounter(value);
            bytesRead += 1; // b14
            // TryGetNext advances and returns the next byte, so no separate TryMoveNext precedes
            // the one-byte fields.
            value = eventEnumerator.TryGetNext();
            nonPressureStatisticsEvent.Data.Add("Average Leak", value.ToString());
            summaryBuilder.AccumulateAverageTotalLeak(value);
            bytesRead += 2; // b15,b16
            eventEnumerator.TryMoveNext();
            value = byteManipulator.TryTwoByte(eventEnumerator);
            nonPressureStatisticsEvent.Data.Add("Clear Airway Hypopnea Count", value.ToString());
            summaryBuilder.IncrementClearAirwayHypopneaCounter(value);
            bytesRead += 1; // b17
            value = eventEnumerator.TryGetNext();
            nonPressureStatisticsEvent.Data.Add("Average Breath Rate", value.ToString());
            summaryBuilder.AccumulateAverageBreathRate(value);
            bytesRead += 1; // b18
            value = eventEnumerator.TryGetNext();
            // The tidal volume byte is multiplied by 10 before use: a raw 45 is stored and
            // accumulated as 450.
            var tidalVolume = value * 10;
            nonPressureStatisticsEvent.Data.Add("Average Tidal Volume", tidalVolume.ToString());
            summaryBuilder.AccumulateAverageTidalVolume(tidalVolume);
            bytesRead += 1; // b19
            value = eventEnumerator.TryGetNext();
            nonPressureStatisticsEvent.Data.Add("Percentage of Patient Triggered Breaths", value.ToString());
            summaryBuilder.AccumulatePctPatientTriggeredBreaths(value);
            bytesRead += 1; // b20
            value = eventEnumerator.TryGetNext();
            nonPressureStatisticsEvent.Data.Add("Average Minute Ventilation", value.ToString());
            summaryBuilder.AccumulateAverageMinuteVentilation(value);
            // Appended fields are read only if the dictionary size covers them. Size 21 stops at
            // minute ventilation, 22 adds unintended leak, and 24 adds periodic-breathing minutes.
            // Size 23 reads 22 bytes and leaves one byte for the caller's unknown-argument
            // handling.
            if (eventSize >= 22) //Fields are appended
            {
                bytesRead += 1; // b21
                value = eventEnumerator.TryGetNext();
                nonPressureStatisticsEvent.Data.Add("Average Unintended System Leak", value.ToString());
                summaryBuilder.AccumulateAverageUnintendedLeak(value);
                if (eventSize >= 24)
                {
                    bytesRead += 2; // b22,b23
                    eventEnumerator.TryMoveNext();
                    value = byteManipulator.TryTwoByte(eventEnumerator);
                    nonPressureStatisticsEvent.Data.Add("Minutes In Periodic Breathing", value.ToString());
                    summaryBuilder.IncrementTimeOfPeriodicBreathing(TimeSpan.FromMinutes(value));
                }
            }
            return nonPressureStatisticsEvent;
        }

        ///<summary>
        ///This method parses the session end event and updates a few details of the session
        ///</summary>
        private static RawEvent ParseSessionEnd(TherapySession session, DataEnumerator eventEnumerator, DreamStationVentSummaryBuilder summaryBuilder, bool v, out uint bytesRead)
        {
            // Layout: b0–b1 seconds since the last event, b2 flags with the stop cause, b3–b4
            // ambient temperature average and deviation, b5–b6 ambient humidity average and
            // deviation; 7 bytes in all.
            bytesRead = 0;
            RawEvent rEvent = new RawEvent(VentFC6SuperComplianceEventCodes.SessionEnd.ToString());
            DreamstationVentTherapyData therapySession = session.DeviceSpecificTherapySessionData as DreamstationVentTherapyData;
            if (therapySession == null)
            {
                throw new UdfException("Unexpected null value of DreamStattion Vent Therapy Data", UDFParserErrorType.SessionNull);
            }
            bytesRead += 2; // b0,b1
            uint timeDelta = byteManipulator.TryTwoByte(eventEnumerator);
            rEvent.Data.Add("Relative Timestamp", (TimeSpan.FromSeconds(timeDelta).ToString()));
            // The cumulative time is the session's last event time plus this delta; it is only
            // recorded here, while the state change below is placed with
            // DeviceEvent.CalcRelativeTime.
            rEvent.Data.Add("Cumulative Relative Timestamp", session.LastEventRelativeTime.Add(TimeSpan.FromSeconds(timeDelta)).ToString());
            bytesRead++; // b2
            byte sessionEndCause = eventEnumerator.TryGetNext();
            // Bit 7 (0x80) of b2 is the flow sensor error and bit 6 (0x40) is SD card not
            // detected; bits 4 and 5 are not read.
            therapySession.FlowSensorErrorAtSessionEnd = ((sessionEndCause & 0x80) != 0);
            rEvent.Data.Add("Flow Sensor Error", therapySession.FlowSensorErrorAtSessionEnd.ToString());
            therapySession.SDCardNotDetectedAtSessionEnd = ((sessionEndCause & 0x40) != 0);
            rEvent.Data.Add("SD Card Not Detected At Session End", therapySession.SDCardNotDetectedAtSessionEnd.ToString());
            // The low nibble is the stop cause. For example, b2 = 0x83 sets the flow sensor error,
            // leaves the SD flag false and maps cause 3 to PowerFailure.
            byte cause = (byte)(sessionEndCause & 0x0F);
            session.StopCondition = MapStopCondition( cause );
            rEvent.Data.Add("Cause", session.StopCondition.ToString());
            bytesRead++; // b3
            byte ambientTempAverage = eventEnumerator.TryGetNext();
            // The temperature bytes have no range check; they are recorded and stored on the
            // builder as read.
            rEvent.Data.Add("Ambient Temperature Average", ambientTempAverage.ToString());
            summaryBuilder.SetStatistic(CounterTypes.SessionEndAmbientTemperatureAverage, ambientTempAverage);
            
            bytesRead++; // b4
            byte ambientTempDeviation = eventEnumerator.TryGetNext();
            rEvent.Data.Add("Ambient Temperature Standard Deviation", ambientTempDeviation.ToString());
            summaryBuilder.SetStatistic(CounterTypes.SessionEndAmbientTemperatureStdDev, ambientTempDeviation);

            bytesRead++; // b5
            byte ambientHumidityAverage = eventEnumerator.TryGetNext();
            rEvent.Data.Add("Ambient Humidity Average", ambientHumidityAverage.ToString());
            // Humidity average is bounded to 100; a larger value throws InvalidlEventData after
            // StopCondition and the temperature statistics are already set.
            if (ambientHumidityAverage > 100)
            {
                throw new UdfException("Bad Ambient Humidity Average in Session End", UDFParserErrorType.InvalidlEventData, ambientHumidityAverage);
            }
            summaryBuilder.SetStatistic(CounterTypes.SessionEndAmbientHumidityAverage, ambientHumidityAverage);

            bytesRead++; // b6
            byte ambientHumidityDeviation = eventEnumerator.TryGetNext();
            rEvent.Data.Add("Ambient Humidity Standard Deviation", ambientHumidityDeviation.ToString());
            // Humidity deviation has the same upper bound of 100.
            if (ambientHumidityDeviation > 100)
            {
                throw new UdfException("Bad Ambient Humidity Standard Deviation in Session End", UDFParserErrorType.InvalidlEventData, ambientHumidityDeviation);
            }
            // After the last field, the SessionEnd state change is added at the last event time
            // plus the delta.
            summaryBuilder.SetStatistic(CounterTypes.SessionEndAmbientHumidityStdDev, ambientHumidityDeviation);

            //Update the Therapy Session object's StateChange event with the Session End Event information
            session.AddEvent(new StateChangeEvent(StateChangeEventType.SessionEnd, DeviceEvent.CalcRelativeTime(session.LastEventRelativeTime, timeDelta)));
            return rEvent;
        }

        /// <summary>
        /// Parses the DreamStation Vent session begin event
        /// </summary>
        /// <param name="session">the therapy session to place session begin results into</param>
        /// <param name="eventEnumerator">the enumerator providing data for the session begin event</param>
        /// <param name="isSuper">flag indicating if this is a super compliance or normal compliance packet</param>
        /// <param name="hasPossiblyValidUnparsableData">flag indicating if this event has possibly valid yet unparsable data</param>
        /// <param name="bytesRead">output parameter for the number of bytes read from the packet</param>
        /// <returns>a raw event for the session start</returns>
        private static RawEvent ParseSessionBegin(TherapySession session, DataEnumerator eventEnumerator, bool isSuper, out bool hasPossiblyValidUnparsableData, out uint bytesRead)
        {
            // The out flag reports bit 3 of the flags byte; the caller treats it as unparsed data.
            hasPossiblyValidUnparsableData = false;
            bytesRead = 0;
            RawEvent rEvent = new RawEvent(VentFC6SuperComplianceEventCodes.SessionBegin.ToString());
            DreamstationVentTherapyData therapySession = session.DeviceSpecificTherapySessionData as DreamstationVentTherapyData;
            if (therapySession == null)
            {
                throw new UdfException("Unexpected null value of DreamStattion Vent Therapy Data", UDFParserErrorType.SessionNull);
            }
            bytesRead++; // first byte is the flags
            // The flags byte is the event's only field and is read at the current position without
            // moving the enumerator.
            byte sessionBeginCause = eventEnumerator.CurrentByte;
            therapySession.SDCardNotDetectedAtSessionBegin = ((sessionBeginCause & 0x80) != 0);
            rEvent.Data.Add("SD Card Not Detected At Session Start", therapySession.SDCardNotDetectedAtSessionBegin.ToString());
            // Bits 4 to 6 hold the start cause. For example, 0x50 gives cause 5, RPSCommand; 0x30
            // gives cause 3, which MapStartCondition rejects with an exception.
            byte cause = (byte)((sessionBeginCause & 0x70) >> 4);
            session.StartCondition = MapStartCondition(cause);
            rEvent.Data.Add("Cause", session.StartCondition.ToString());

            //Update the Therapy Session object's StateChange event with the Session Start Event information
            session.AddEvent(new StateChangeEvent(StateChangeEventType.SessionBegin, TimeSpan.Zero));

            // Bit 3 is treated as reserved; bits 0 to 2 are not read at all.
            bool reserved3Set = ((sessionBeginCause & 0x08) != 0);
            
            // The event is still accepted; the flag, the added data entry and the warning mark it
            // for the caller as possibly valid but not fully understood.
            if (reserved3Set)
            {
                hasPossiblyValidUnparsableData = true;
                rEvent.Data.Add("Reserved Bit 3 Set", true.ToString());
                Log.LogWarn(string.Format("Reserved bit 3 is set.  More data we don't know how to parse for event ID 0, Session Begin, with a byte value of {0}", sessionBeginCause), typeof(DreamStationVentSuperComplianceParser));
            }
            return rEvent;
        }

        ///<summary>
        ///This method parses the patient connect event and sets up the session start time for the ventilation session and
        /// manages whether or not the parameters changed prior to the session start
        ///</summary>
        private static RawEvent ParsePatientConnect(TherapySession session, DataEnumerator eventEnumerator, DreamStationVentSummaryBuilder summaryBuilder, bool isSuper, out uint bytesRead)
        {
            // Layout: b0–b1 seconds since the last event, b2–b3 the heated tube humidification
            // field; 4 bytes in all.
            bytesRead = 0;
            RawEvent rEvent = new RawEvent(VentFC6SuperComplianceEventCodes.PatientConnect.ToString());
            bytesRead += 2; // b0,b1
            var firstValue = byteManipulator.TryTwoByte(eventEnumerator);
            rEvent.Data.Add("Relative Timestamp", (TimeSpan.FromSeconds(firstValue).ToString()));
            // The connect time is the last event time plus the delta. With a last event at
            // 00:10:00 and a delta of 300, the connection starts at 00:15:00.
            var relativeStartTime = session.LastEventRelativeTime.Add(TimeSpan.FromSeconds(firstValue));
            rEvent.Data.Add("Cumulative Relative Timestamp", relativeStartTime.ToString());
            //Update the Therapy Session object's StateChange event with the Patient Connect Event information
            StateChangeEvent patientConnectedEvent = new StateChangeEvent(StateChangeEventType.TreatmentBegin, relativeStartTime);

            session.AddEvent(patientConnectedEvent);
            // The builder records the connect start so the matching disconnect can compute the
            // connection duration.
            summaryBuilder.SetConnectStart(patientConnectedEvent.EventRelativeTime);

            DreamstationVentTherapyData udfSession = (session.DeviceSpecificTherapySessionData as DreamstationVentTherapyData);
            // Each prescription setting held on the device data is replayed as a
            // SettingsChangeEvent at this connect time, marked AbsoluteSessionStart; nothing is
            // added when the list is null.
            if (udfSession.PrescriptionSettingEvents != null)
            {
                foreach (var setting in udfSession.PrescriptionSettingEvents)
                {
                    session.AddEvent(new SettingsChangeEvent(setting.Type, relativeStartTime, setting.Value, EventLocationWithinSession.AbsoluteSessionStart));
                }
            }

            //Session doesn't start until patient connect
            session.StartConnection(session.SessionStartTime + patientConnectedEvent.EventRelativeTime);

            // method, temp, humidity and status are out arguments that
            // ParseHeatedTubeHumidificationField overwrites.
            CalveLin.TherapyDataContainers.HumidificationMethod method = (HumidificationMethod)(-1);
            int temp = 0;
            int humidity = 0;
            int status = 0;
            bytesRead += 2; // b2,b3
            // Opens a humidification period at the connect time, which the next disconnect or
            // humidification change closes.
            UDFv3ParsingSupport.ParseHeatedTubeHumidificationField(eventEnumerator, rEvent, out method, out temp, out humidity, out status);
            summaryBuilder.HumidificationPeriodStarts(relativeStartTime, method, temp, humidity, status);

            return rEvent;
        }

        ///<summary>
        ///This method parses the patient disconnect event
        ///</summary>
        private static RawEvent ParsePatientDisconnect(TherapySession session, DataEnumerator eventEnumerator, DreamStationVentSummaryBuilder summaryBuilder, bool isSuper, out uint bytesRead)
        {
            // Layout: b0–b1 seconds since the last event, 2 bytes in all.
            bytesRead = 0;
            RawEvent rEvent = new RawEvent(VentFC6SuperComplianceEventCodes.PatientDisconnect.ToString());
            bytesRead += 2; // b0,b1
            var timeDelta = byteManipulator.TryTwoByte(eventEnumerator);
            rEvent.Data.Add("Relative Timestamp", (TimeSpan.FromSeconds(timeDelta).ToString()));
            // The disconnect time is the last event time plus the delta, as for the connect event.
            TimeSpan relativeEndTime = session.LastEventRelativeTime.Add(TimeSpan.FromSeconds(timeDelta));
            rEvent.Data.Add("Cumulative Relative Timestamp", relativeEndTime.ToString());
            //Update the Therapy Session object's StateChange event with the Patient Disconnect Event information
            StateChangeEvent connectDisconnectEvent = new StateChangeEvent(StateChangeEventType.TreatmentEnd, relativeEndTime);
            session.AddEvent(connectDisconnectEvent);
            // SetConnectEnd returns the duration since the matching connect start; that one value
            // is stored on the builder and used to end the session's connection.
            TimeSpan connectionDuration = summaryBuilder.SetConnectEnd(connectDisconnectEvent.EventRelativeTime);
            summaryBuilder.SetLastConnectionDuration(connectionDuration);
            //Session ends at patient disconnect
            session.EndConnection(connectionDuration);
            // Closes the humidification period opened by the connect event or by the last
            // humidification change.
            summaryBuilder.HumidificationPeriodEnds(relativeEndTime);
            return rEvent;
        }

        /// <summary>
        /// Closes the current humidification period and opens a new one at the same moment. Bytes
        /// b0–b1 are seconds since the last event and b2–b3 are the heated tube humidification
        /// field.
        /// </summary>
        private static RawEvent ParseHumidificationChange(TherapySession session, DataEnumerator eventEnumerator, DreamStationVentSummaryBuilder summaryBuilder, bool isSuper, out uint bytesRead)
        {
            bytesRead = 0;
            RawEvent rEvent = new RawEvent(VentFC6SuperComplianceEventCodes.HumidificationChange.ToString());
            bytesRead += 2; // b0,b1
            var timeDelta = byteManipulator.TryTwoByte(eventEnumerator);
            rEvent.Data.Add("Relative Timestamp", (TimeSpan.FromSeconds(timeDelta).ToString()));
            var relativeStartTime = session.LastEventRelativeTime.Add(TimeSpan.FromSeconds(timeDelta));
            rEvent.Data.Add("Cumulative Relative Timestamp", relativeStartTime.ToString());
            // No session event is added for this change; instead the session's last event time is
            // moved forward by the delta directly.
            session.AdjustLastEventTimeBySeconds(timeDelta);

            // The old period is ended before the new one starts, both at the same relative time.
            summaryBuilder.HumidificationPeriodEnds(relativeStartTime);
            CalveLin.TherapyDataContainers.HumidificationMethod method = (HumidificationMethod)(-1);
            int temp = 0;
            int humidity = 0;
            int status = 0;
            bytesRead += 2; // b2,b3
            UDFv3ParsingSupport.ParseHeatedTubeHumidificationField(eventEnumerator, rEvent, out method, out temp, out humidity, out status);
            summaryBuilder.HumidificationPeriodStarts(relativeStartTime, method, temp, humidity, status);

            return rEvent;
        }

        /// <summary>
        /// Accepts causes 0, 1, 2, 4 and 5. The other 3-bit values, 3, 6 and 7, throw
        /// InvalidSessionStartCondition with the cause attached.
        /// </summary>
        private static SessionStartConditions MapStartCondition(byte cause)
        {
            switch (cause)
            {
                case 0x00: return SessionStartConditions.GUIUserSwitch;
                case 0x01:
                    return SessionStartConditions.DeviceDetect;
                case 0x02:
                    return SessionStartConditions.GUIUserMenuMechanicalSwitch; 
                case 0x04:
                    return SessionStartConditions.InstantOn;
                case 0x05:
                    return SessionStartConditions.RPSCommand;
                default:
                     throw new UdfException("Invalid Session Start Condition", UDFParserErrorType.InvalidSessionStartCondition, cause);
            }
        }

        /// <summary>
        /// Accepts causes 0 to 6 from the 4-bit field. Values 7 to 15 throw
        /// InvalidSessionEndCondition with the cause attached.
        /// </summary>
        private static SessionStopConditions MapStopCondition(byte cause)
        {
            switch (cause)
            {
                case 0x00: 
                    return  SessionStopConditions.DeviceDetectOff;
                case 0x01: 
                    return  SessionStopConditions.OnOffSwitch;
                case 0x02: 
                    return  SessionStopConditions.Shutdown;
                case 0x03: 
                    return  SessionStopConditions.PowerFailure;
                case 0x04: 
                    return  SessionStopConditions.WatchdogReset;
                case 0x05: 
                    return  SessionStopConditions.RPSCommand;
                case 0x06: 
                    return  SessionStopConditions.FlowGenTimeout;
                default: 
                    throw new UdfException("Invalid Session Stop Condition", UDFParserErrorType.InvalidSessionEndCondition, cause);

            }
        }
        #endregion
    }

}
