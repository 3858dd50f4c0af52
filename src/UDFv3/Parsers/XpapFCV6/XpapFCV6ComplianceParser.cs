/*
 * Decodes one UDF v3 XPAP family-6 compliance or super-compliance event packet into a
 * TherapySession. Each public entry point walks the payload one event at a time: it reads an event
 * id, looks up the event's size in the packet's event dictionary, and hands off to an event
 * parser. That parser reads the fields, updates the session, feeds an XpapFamilyFC6SummaryBuilder,
 * and returns a RawEvent with a count of bytes consumed. The loop tracks begin, end, connect,
 * disconnect and statistics events and throws on malformed ordering. Declared bytes that no parser
 * consumed are kept as extra arguments and flagged. All calls share the static byteManipulator.
 */
using Encore.Logger;
using Encore.Utilities;
using CalveLin.TherapyDataContainers;
using CalveLin.TherapyDataContainers.DataParsing.Common;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyDataContainers.PTD.Events;
using CalveLin.TherapyDataContainers.PTD.Statistics;
using System;
using STE = CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3.XpapFC6SuperComplianceEventCodes;
using TEC = CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3.XpapFC6ComplianceEventCodes;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv3.Parsers.XpapFCV6
{
    /// <summary>
    /// Basic support for the parsing of FC V6, Supported parsing of the Standards Session Type.
    /// </summary>
    internal static class XpapFCV6ComplianceParser
    {
#pragma warning disable 0618
        /// <summary>
        /// byte manipulation helper class
        /// </summary>
        private static ByteManipulator byteManipulator = new ByteManipulator(true);
#pragma warning restore 0618

        /// <summary>
        /// Construct TherapySession instance from UDF event packet.
        /// </summary>
        /// <param name="packet">The UDF event packet to parse.</param>
        /// <returns>the TherapySession instance.</returns>
        public static TherapySession ParseComplianceEventPacket(UDFv3EventPacket packet)
        {
            // The session start comes from the packet's own time stamp. Event times below are
            // offsets from it, built from the session's LastEventRelativeTime.
            DateTime time = packet.TimeStamp.CtimeStructureToDateTime();
            TherapySession session = new TherapySession(time);
            // This is set before any event is parsed. ParseSessionBegin, ParseSessionEnd and the
            // statistics parsers cast this property to NirvanaTherapyData and throw when the cast
            // yields null.
            session.DeviceSpecificTherapySessionData = new NirvanaTherapyData();
            session.SessionID = packet.SessionID;

            // One builder per packet collects the statistics that the SessionEnd case turns into
            // the session summary through CompleteSummary.
            XpapFamilyFC6SummaryBuilder builder = new XpapFamilyFC6SummaryBuilder(session);

            // The enumerator is limited to the payload span. The loop relies on each event's
            // handling leaving the cursor on that event's last byte, so the next MoveNext lands on
            // the following event id.
            DataEnumerator enumerator = new DataEnumerator(packet.RawUDFData, packet.PayloadStart, packet.PayloadLength);

            // trace the consistency of a session
            TEC lastCode = (TEC)(-1);
            // Both trackers start at -1, and -1 also marks any id the enum does not define.
            // lastCode keeps only the first event's code and must end up as SessionBegin. This one
            // is overwritten on every pass, so it ends as the final event's code, which must be
            // SessionEnd.
            TEC lastSessionEvent = (TEC)(-1);
            bool isFirstSessionEvent = true;
            // Exactly one begin and one end are accepted; the final check rejects any other count.
            int numberOfBegins = 0;
            int numberOfEnds = 0;
            // True between SessionBegin and SessionEnd; a SessionEnd is rejected unless it is set.
            bool isSessionInProgress = false;
            // Tracks whether a PatientConnect is open. Connects and disconnects must alternate,
            // and the packet must finish disconnected.
            bool isConnectionActive = false;
            // Holds the bytes a handler reports having consumed from the current event. After the
            // switch it is compared with the dictionary size.
            uint bytesRead = 0;

            // Counts completed disconnects; a CommonStatistics event before the first disconnect
            // is rejected.
            int numberOfConnections = 0;
            // Counts statistics events since the most recent connect. It is reset on
            // PatientConnect, so each gap between connections allows one.
            int numberOfConnectionStats = 0;
            // Set when any bytes go unparsed. It only produces an info message at the end and
            // never fails the parse.
            bool hasUnknownEvents = false;

            EventDictionaryEntry eventDictEntry = new EventDictionaryEntry();

            // Each pass handles one event: read the id, look up its size, run its handler, then do
            // the bookkeeping. The loop ends when MoveNext finds no more payload.
            while (enumerator.MoveNext())
            {
                RawEvent rawEvent = null;

                // At the top of each pass the cursor sits on an event id byte.
                byte eventId = enumerator.CurrentByte;
                TEC code = (TEC)(-1);
                // Ids the enum does not define keep the -1 code and reach the default branch.
                // There they are kept as raw arguments instead of failing, as long as the
                // dictionary knows their size.
                if (Enum.IsDefined(typeof(TEC), (int)eventId))
                {
                    code = (TEC)Enum.ToObject(typeof(TEC), eventId);
                }

                // The packet's event dictionary, not the enum, decides whether an id is
                // acceptable. An id absent from it throws, because without a size the rest of the
                // payload could not be stepped through.
                if (!packet.EventDictionary.TryGetValue(eventId, out eventDictEntry))
                {
                    throw new UdfException("Unknown UDF v3, XPAP Family, fcv 6 Event", UDFParserErrorType.UnknownEventCodeInUDFv3XpapFamilyFc6, eventId);
                }

                // This is the number of argument bytes after the id byte; 0 means the event is
                // only its id. It is captured now because the Prescription case reuses
                // eventDictEntry for id 0.
                uint eventSize = eventDictEntry.EventSize;

                // Moving onto the first argument byte here is why each handler reads its first
                // field from CurrentByte, or through TryTwoByte starting there, instead of
                // advancing first.
                if (eventSize > 0)
                {
                    // inside this event, skip the first byte and begin to parse
                    enumerator.MoveNext();
                }

                // Reset for every event, so a flag or count from one event does not carry into the
                // next.
                bool hasPossiblyValidUnparsableData = false;
                bytesRead = 0;

                lastSessionEvent = code;

                switch (code)
                {
                    case TEC.SessionBegin:
                        // SessionBegin is accepted only as the packet's first event.
                        // isFirstSessionEvent is cleared after the first pass, so a later begin
                        // throws.
                        if (isFirstSessionEvent == false)
                        {
                            throw new UdfException("Malformed Compliance Packet", UDFParserErrorType.MalformedCompliancePacket);
                        }

                        numberOfBegins++;
                        // Passing false gives the raw event its compliance (TEC) name. The begin
                        // event is a single byte.
                        rawEvent = ParseSessionBegin(session, enumerator, false, out hasPossiblyValidUnparsableData, out bytesRead);
                        isSessionInProgress = true;

                        break;

                    case TEC.Prescription:
                        // The prescription is parsed from the data that follows the session begin event.
                        if (packet.EventDictionary.TryGetValue(0, out eventDictEntry))
                        {
                            // The prescription bytes are read through a separate enumerator. It
                            // starts at the payload start, plus the session begin id byte, plus
                            // the size dictionary entry 0 gives that event, plus this event's id
                            // byte. For example, PayloadStart 10 and a one-byte session begin give
                            // 10 + 1 + 1 + 1 = 13. This only holds when event 0 is first in the
                            // payload and this event directly follows it.
                            int start = packet.PayloadStart + 1 + (int)eventDictEntry.EventSize + 1; // The start of the prescription event data
                            DataEnumerator prescriptionData = new DataEnumerator(packet.RawUDFData, start, (int)eventSize);
                            rawEvent = XpapFCV6PrescriptionParser.ParseFromSessionBegin(session, prescriptionData, builder, out hasPossiblyValidUnparsableData);
                            // The whole declared size counts as read, so the extra-argument step
                            // is skipped. The main cursor is already on the first argument byte,
                            // so the move below of eventSize - 1 bytes (19 for a 20-byte event)
                            // leaves it on the event's last byte.
                            bytesRead = eventSize;

                            // skips the remaining bytes from total eventLength
                            enumerator.TryMove(Convert.ToInt32(bytesRead - 1));
                        }

                        // Without a dictionary entry 0 the case does nothing: rawEvent stays null
                        // and bytesRead stays 0.
                        break;

                    case TEC.SessionEnd:
                        // A SessionEnd needs an open session. Only one begin is allowed, so a
                        // second end always fails here.
                        if (isSessionInProgress == false)
                        {
                            throw new UdfException("Malformed Compliance Packet", UDFParserErrorType.MalformedCompliancePacket);
                        }

                        numberOfEnds++;

                        // ParseSessionEnd consumes nine bytes and passes temperature and humidity
                        // statistics to the builder before CompleteSummary runs below.
                        rawEvent = ParseSessionEnd(session, enumerator, builder, false, out bytesRead);

                        // The summary is built at SessionEnd with false, the compliance layout;
                        // the super path passes true.
                        var simpleStats = builder.CompleteSummary(false);
                        session.AddStatistics(simpleStats);

                        isSessionInProgress = false;
                        break;

                    case TEC.PatientConnect:
                        // A second connect without a disconnect in between is malformed.
                        if (isConnectionActive)
                        {
                            throw new UdfException("Malformed Compliance Packet", UDFParserErrorType.MalformedCompliancePacket);
                        }

                        rawEvent = ParsePatientConnect(session, enumerator, builder, false, out bytesRead);

                        isConnectionActive = true;
                        // Each new connection opens a fresh window for one CommonStatistics event.
                        numberOfConnectionStats = 0;
                        break;

                    case TEC.PatientDisconnect:
                        // A disconnect needs an open connection.
                        if (!isConnectionActive)
                        {
                            throw new UdfException("Malformed Compliance Packet", UDFParserErrorType.MalformedCompliancePacket);
                        }

                        rawEvent = ParsePatientDisconnect(session, enumerator, builder, false, out bytesRead);

                        isConnectionActive = false;

                        // Counted only on disconnect, so CommonStatistics becomes legal once the
                        // first connection has completed.
                        numberOfConnections++;
                        break;

                    case TEC.Rollover:
                        // Rollover consumes two bytes of seconds and adds no device event.
                        rawEvent = ParseRollover(session, enumerator, false, out bytesRead);

                        break;

                    case TEC.HumidificationChange:
                        // Closes the current humidification period and opens a new one; four
                        // bytes.
                        rawEvent = ParseHumidificationChange(session, enumerator, builder, false, out bytesRead);

                        break;

                    // This event is allowed only while disconnected, after at least one
                    // disconnect, and once per gap. For example, connect, disconnect, stats,
                    // connect, disconnect, stats passes, while connect, disconnect, stats, stats
                    // throws on the second stats.
                    case TEC.CommonStatistics:
                        ////Common statistics should be recorded in between Patient disconnect and next patient connect. 

                        if (isConnectionActive
                            || (numberOfConnections == 0)
                            || (numberOfConnectionStats > 0))
                        {
                            throw new UdfException("Malformed Compliance Packet", UDFParserErrorType.MalformedCompliancePacket);
                        }

                        // Eight bytes: three two-byte counts and two one-byte leak values.
                        rawEvent = ParserConnectionStatistics(enumerator, builder, out bytesRead);

                        numberOfConnectionStats++;

                        break;

                    default:
                        // The id is in the dictionary but not the enum. It is logged, kept as arg0
                        // to argN, and flagged so the final message reports it.
                        Log.LogWarn(String.Format(System.Globalization.CultureInfo.InvariantCulture, "The Compliance packet has an unparsed event ID - {0}.", eventId), typeof(XpapFamilyFC6Parser));
                        rawEvent = ParseUnknownEvent(enumerator, eventId, out bytesRead, eventSize);
                        hasUnknownEvents = true;
                        break;
                }

                // Only the very first event's code is kept, to prove below that the packet opened
                // with SessionBegin.
                if (isFirstSessionEvent)
                {
                    lastCode = code;
                    isFirstSessionEvent = false;
                }

                // Null only when a handler produced no raw event, as the prescription case can.
                if (rawEvent != null)
                {
                    packet.RawEvents.Add(rawEvent);
                }

                // Trailing bytes the handler did not consume are read into the same raw event as
                // extra0, extra1 and so on, which keeps the cursor aligned for the next id. For
                // example, a 10-byte event whose handler read 9 bytes gets one extra.
                if (bytesRead < eventSize)
                {
                    ParseUnknownArguments(enumerator, rawEvent, (uint)(eventSize - bytesRead));
                    hasUnknownEvents = true;
                }

                // Reserved bits set inside otherwise parsed data also count as unknown content.
                if (hasPossiblyValidUnparsableData)
                {
                    hasUnknownEvents = true;
                }
            }

            // Whole-packet checks after the loop: one begin and one end, no open connection, and
            // at most one common statistics event after the last connect. The first event must be
            // SessionBegin and the last SessionEnd. Any failure throws and no session is returned.
            if (numberOfBegins != 1
                || numberOfEnds != 1
                || isConnectionActive != false
                || numberOfConnectionStats > 1
                || lastCode != TEC.SessionBegin // session analysis didn't detect a Begin event
                || lastSessionEvent != TEC.SessionEnd) // session analysis didn't detect an End event
            {
                throw new UdfException("Malformed Compliance Packet", UDFParserErrorType.MalformedCompliancePacket);
            }

            // Duration is taken from LastEventRelativeTime; an empty event log leaves it unset.
            if (session.EventLog.Count > 0)
            {
                session.Duration = session.LastEventRelativeTime;
            }

            // Unknown content only triggers this info message; the session is still returned.
            if (hasUnknownEvents)
            {
                Log.LogInfo("Newer XPAP6 Compliance data is being presented to the system, not all data parsed.  Please Upgrade.");
            }

            return session;
        }

        /// <summary>
        /// Construct TherapySession instance from UDF event packet.
        /// </summary>
        /// <param name="packet">The UDF event packet to parse.</param>
        /// <returns>the TherapySession instance.</returns>
        public static TherapySession ParseSuperComplianceEventPacket(UDFv3EventPacket packet)
        {
            // The setup matches the compliance path. Super packets are decoded with the STE codes,
            // carry several pressure statistics event types, and build their summary with true.
            DateTime time = packet.TimeStamp.CtimeStructureToDateTime();
            TherapySession session = new TherapySession(time);
            session.DeviceSpecificTherapySessionData = new NirvanaTherapyData();
            session.SessionID = packet.SessionID;

            XpapFamilyFC6SummaryBuilder builder = new XpapFamilyFC6SummaryBuilder(session);

            DataEnumerator enumerator = new DataEnumerator(packet.RawUDFData, packet.PayloadStart, packet.PayloadLength);

            // trace the consistency of a session
            STE lastCode = (STE)(-1);
            STE lastSessionEvent = (STE)(-1);
            bool isFirstSessionEvent = true;
            int numberOfBegins = 0;
            int numberOfEnds = 0;
            // Counts completed disconnects; pressure and non-pressure statistics each need at
            // least one.
            int numberOfConnectionCounts = 0;
            // Counts non-pressure statistics since the latest connect; at most one is allowed per
            // gap.
            int numberOfConnectionStats = 0;
            // All four pressure statistics types share this counter, reset on each connect. The
            // validators cap it per gap, and the final check compares its last value with the
            // number expected.
            int numberOfPressureConnectionStats = 0;
            int numberOfCpapCheckStats = 0;
            bool isSessionInProgress = false;
            bool isConnectionActive = false;
            // Holds the result of PressureConnectionStatisticsRequired at the most recent
            // disconnect; only the last disconnect's answer is checked at the end.
            bool isConnectionStatsEvent = false;
            bool hasUnknownEvents = false;
            uint bytesRead = 0;
            uint eventSize = 0;

            EventDictionaryEntry eventDictEntry = new EventDictionaryEntry();

            while (enumerator.MoveNext())
            {
                RawEvent rawEvent = null;

                byte eventId = enumerator.CurrentByte;
                STE code = (STE)(-1);
                if (Enum.IsDefined(typeof(STE), (int)eventId))
                {
                    code = (STE)Enum.ToObject(typeof(STE), eventId);
                }

                if (!packet.EventDictionary.TryGetValue(eventId, out eventDictEntry))
                {
                    throw new UdfException("Unknown UDF v3, XPAP Family, fcv 6 Event", UDFParserErrorType.UnknownEventCodeInUDFv3XpapFamilyFc6, eventId);
                }

                // Argument bytes after the id; 0 means the event is only its id.
                eventSize = eventDictEntry.EventSize;

                if (eventSize > 0)
                {
                    // inside this event, skip the first byte and begin to parse
                    enumerator.MoveNext();
                }

                lastSessionEvent = code;
                bool hasPossiblyValidUnparsableData = false;
                bytesRead = 0;

                switch (code)
                {
                    case STE.SessionBegin:
                        if (isFirstSessionEvent == false)
                        {
                            throw new UdfException("Malformed Compliance Packet", UDFParserErrorType.MalformedCompliancePacket);
                        }

                        numberOfBegins++;
                        // Passing true gives the raw event its super-compliance name; the byte
                        // layout is the same.
                        rawEvent = ParseSessionBegin(session, enumerator, true, out hasPossiblyValidUnparsableData, out bytesRead);
                        isSessionInProgress = true;

                        break;

                    case STE.Prescription:
                        // The prescription is parsed from the data that follows the session begin event.
                        if (packet.EventDictionary.TryGetValue(0, out eventDictEntry))
                        {
                            // Same offset as the compliance path: the session begin event must
                            // come first and this event directly after it.
                            int start = packet.PayloadStart + 1 + (int)eventDictEntry.EventSize + 1; // The start of the prescription event data
                            DataEnumerator prescriptionData = new DataEnumerator(packet.RawUDFData, start, (int)eventSize);
                            rawEvent = XpapFCV6PrescriptionParser.ParseFromSessionBegin(session, prescriptionData, builder, out hasPossiblyValidUnparsableData);
                            bytesRead = eventSize;

                            // skips the remaining bytes from total eventLength
                            enumerator.TryMove(Convert.ToInt32(bytesRead - 1));
                        }

                        break;
                    case STE.SessionEnd:
                        if (isSessionInProgress == false)
                        {
                            throw new UdfException("Malformed Compliance Packet", UDFParserErrorType.MalformedCompliancePacket);
                        }

                        numberOfEnds++;
                        // The end event layout is the same for both packet kinds; only the raw
                        // event name differs.
                        rawEvent = ParseSessionEnd(session, enumerator, builder, true, out bytesRead);

                        var simpleStats = builder.CompleteSummary(true);
                        session.AddStatistics(simpleStats);

                        isSessionInProgress = false;
                        break;

                    case STE.PatientConnect:
                        if (isConnectionActive)
                        {
                            throw new UdfException("Malformed Super Compliance Packet", UDFParserErrorType.MalformedCompliancePacket);
                        }

                        rawEvent = ParsePatientConnect(session, enumerator, builder, true, out bytesRead);

                        isConnectionActive = true;
                        // Both per-gap counters restart so the statistics after the coming
                        // disconnect are counted afresh.
                        numberOfPressureConnectionStats = 0;
                        numberOfConnectionStats = 0;
                        break;

                    case STE.PatientDisconnect:
                        if (!isConnectionActive)
                        {
                            throw new UdfException("Malformed Super Compliance Packet", UDFParserErrorType.MalformedCompliancePacket);
                        }

                        rawEvent = ParsePatientDisconnect(session, enumerator, builder, true, out bytesRead);

                        isConnectionActive = false;

                        numberOfConnectionCounts++;

                        // Whether pressure statistics must follow is decided from
                        // session.TherapyMode and TherapyModeVariant as they stand at this
                        // disconnect.
                        isConnectionStatsEvent = PressureConnectionStatisticsRequired(session.TherapyMode, session.TherapyModeVariant);
                        break;

                    case STE.Rollover:
                        rawEvent = ParseRollover(session, enumerator, false, out bytesRead);

                        break;

                    case STE.HumidificationChange:
                        rawEvent = ParseHumidificationChange(session, enumerator, builder, true, out bytesRead);

                        break;

                    // Each pressure statistics case checks order, per-gap count and mode before
                    // parsing. A rejected event throws before its handler runs.
                    case STE.ConnectionStatisticsAutoCpap:
                        // For example, a Standard AutoCpap session allows one of these per gap;
                        // with BiLevelService two pressure events are allowed.
                        ValidateAutoCPAPConnectionStatistics(session.TherapyMode, numberOfConnectionCounts, isConnectionActive, session.TherapyModeVariant, numberOfPressureConnectionStats);

                        rawEvent = ParseAutoCPAPConnectionStatistics(session, enumerator, builder, out bytesRead);

                        numberOfPressureConnectionStats++;

                        break;

                    case STE.ConnectionStatisticsAutoEZstartCpap:
                        // EZ start statistics are allowed up to two per gap, and only for auto
                        // modes with BiLevelService.
                        ValidateEZAutoStartConnectionStats(session.TherapyMode, numberOfConnectionCounts, isConnectionActive, session.TherapyModeVariant, numberOfPressureConnectionStats);

                        rawEvent = ParseAutoEZstartCPAPConnectionStatistics(session, enumerator, builder, out bytesRead);

                        numberOfPressureConnectionStats++;

                        break;

                    case STE.ConnectionStatisticsCpap:
                        // Allowed only as the first pressure statistics event of a gap.
                        ValidateCPAPandCPAPCheckConnectionStatistics(session.TherapyMode, numberOfConnectionCounts, isConnectionActive, session.TherapyModeVariant, numberOfPressureConnectionStats);

                        rawEvent = ParseCPAPCheckConnectionStatistics(session, enumerator, builder, out bytesRead);

                        numberOfPressureConnectionStats++;

                        break;

                    case STE.ConnectionStatisticsAutoBilevel:
                        // Only for bilevel modes with the Standard variant, and only as the first
                        // pressure statistics event of a gap.
                        ValidateAutoBiLevelConnectionStatistics(session.TherapyMode, numberOfConnectionCounts, isConnectionActive, session.TherapyModeVariant, numberOfPressureConnectionStats);
                        rawEvent = ParseAutoBilevelConnectionStatistics(session, enumerator, builder, out bytesRead);

                        numberOfPressureConnectionStats++;
                        break;

                    case STE.ConnectionStatisticsNonPressures:
                        // Same rule as CommonStatistics in the compliance path: disconnected,
                        // after a disconnect, and once per gap.
                        if (isConnectionActive
                            || (numberOfConnectionCounts == 0)
                            || numberOfConnectionStats > 0)

                        {
                            throw new UdfException("Malformed Super Compliance Packet", UDFParserErrorType.MalformedCompliancePacket);
                        }

                        // This handler alone receives eventSize, because its layout depends on it.
                        rawEvent = ParseNonPressureConnectionStatistics(session, enumerator, builder, out bytesRead, eventSize);

                        numberOfConnectionStats++;

                        break;

                    case STE.StatisticsCpapCheck:
                        // No ordering check applies. The handler consumes eleven bytes and passes
                        // its time stamp to AdjustLastEventTimeBySeconds.
                        rawEvent = ParseCPAPCheckStats(session, enumerator, builder, out hasPossiblyValidUnparsableData, out bytesRead);

                        numberOfCpapCheckStats++;

                        break;

                    default:
                        Log.LogWarn(String.Format(System.Globalization.CultureInfo.InvariantCulture, "The Super  Compliance packet has an unparsed event ID - {0}.", eventId), typeof(XpapFamilyFC6Parser));
                        rawEvent = ParseUnknownEvent(enumerator, eventId, out bytesRead, eventSize);
                        hasUnknownEvents = true;
                        break;
                }

                if (isFirstSessionEvent)
                {
                    lastCode = code;
                    isFirstSessionEvent = false;
                }

                if (rawEvent != null)
                {
                    packet.RawEvents.Add(rawEvent);
                }

                if (bytesRead < eventSize)
                {
                    ParseUnknownArguments(enumerator, rawEvent, (uint)(eventSize - bytesRead));
                    hasUnknownEvents = true;
                }

                if (hasPossiblyValidUnparsableData)
                {
                    hasUnknownEvents = true;
                }
            }

            // Same packet-wide checks as the compliance path, but with no cap on non-pressure
            // statistics here; that cap is enforced per gap in the switch.
            if (numberOfBegins != 1
                || numberOfEnds != 1
                || isConnectionActive != false
                || lastCode != STE.SessionBegin // session analysis didn't detect a Begin event
                || lastSessionEvent != STE.SessionEnd) // session analysis didn't detect an End event
            {
                throw new UdfException("Malformed Super Compliance Packet", UDFParserErrorType.MalformedCompliancePacket);
            }

            // When the last disconnect required pressure statistics, exactly the expected number
            // must have followed it: 2 with BiLevelService, otherwise 1. For example, a Standard
            // AutoCpap session with no AutoCpap statistics after its last disconnect throws here.
            if (isConnectionStatsEvent)
            {
                int connectionStatsToMatch = session.TherapyModeVariant.Has(TherapyModeVariantFlags.BiLevelService) ? 2 : 1;

                if (numberOfPressureConnectionStats != connectionStatsToMatch)
                {
                    throw new UdfException("Malformed Super Compliance Packet - Connection Statistics Error", UDFParserErrorType.MalformedCompliancePacket);
                }
            }

            // Re-sorted because ParseAutoEZstartCPAPConnectionStatistics adds an event timed at
            // the last connection's start after later events were logged. A stable sort keeps
            // events that compare equal in the order they were added.
            Utility.StableSort<DeviceEvent>(session.EventLog);

            if (session.EventLog.Count > 0)
            {
                session.Duration = session.LastEventRelativeTime;
            }

            if (hasUnknownEvents)
            {
                Log.LogInfo("Newer XPAP6 Super Compliance data is being presented to the system, not all data parsed.  Please Upgrade.");
            }

            return session;
        }

        /// <summary>
        /// Whether a pressure-based connection processing event is required.
        /// </summary>
        /// <param name="mode">The therapy mode.</param>
        /// <param name="modeVariant">The mode variant.</param>
        /// <returns>True to require a connection processing event.</returns>
        private static bool PressureConnectionStatisticsRequired(TherapyModes mode, TherapyModeVariantFlags modeVariant)
        {
            // Decides per therapy mode whether the variant calls for pressure statistics after a
            // disconnect; modes not listed never require them. For example, AutoCpap with
            // SmartRamp returns true.
            switch (mode)
            {
                case TherapyModes.Cpap:
                case TherapyModes.CpapCheck:
                case TherapyModes.CpapEzStart:
                    // FlexPackMemory is accepted by ValidateAutoCPAPConnectionStatistics and
                    // RemStart by ValidateCPAPandCPAPCheckConnectionStatistics, so each variant
                    // required here has a statistics event that can meet the final count.
                    return modeVariant.Is(TherapyModeVariantFlags.FlexPackMemory) || modeVariant.Is(TherapyModeVariantFlags.RemStart);
                case TherapyModes.AutoCpap:
                case TherapyModes.AutoBilevel:
                case TherapyModes.EzAutoStart:
                case TherapyModes.AsvAutoEzResp:
                    // Same test as the auto-mode branch of ValidateAutoCPAPConnectionStatistics.
                    // With BiLevelService the final check expects two events, which an AutoCpap
                    // event and an EZ start event can supply together.
                    return modeVariant.Is(TherapyModeVariantFlags.Standard) || modeVariant.Has(TherapyModeVariantFlags.SmartRamp) || modeVariant.Has(TherapyModeVariantFlags.BiLevelService);
                case TherapyModes.Bilevel:
                case TherapyModes.AdvancedBilevel:
                case TherapyModes.BilevelAutoAvAps:
                    // Matches ValidateAutoBiLevelConnectionStatistics, which accepts these modes
                    // only with Standard.
                    return modeVariant.Is(TherapyModeVariantFlags.Standard);
                case TherapyModes.EzAutoCpap:
                case TherapyModes.EzAutoCpapCheck:
                case TherapyModes.EzAutoCpapTrial:
                    // Each variant pairs with a validator: FlexPackMemory with the AutoCpap
                    // statistics, Standard and RemStart with the CPAP statistics.
                    return modeVariant.Is(TherapyModeVariantFlags.FlexPackMemory) || modeVariant.Is(TherapyModeVariantFlags.Standard) || modeVariant.Is(TherapyModeVariantFlags.RemStart);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Validates that the parse is valid.
        /// </summary>
        /// <param name="sessionTherapyMode">The therapy mode.</param>
        /// <param name="connections">The number of connections.</param>
        /// <param name="connectionActive">Whether the connection is active.</param>
        /// <param name="modeVariant">The mode variant.</param>
        /// <param name="numPressureEvents">The number of pressure events.</param>
        private static void ValidateAutoCPAPConnectionStatistics(TherapyModes sessionTherapyMode, int connections, bool connectionActive, TherapyModeVariantFlags modeVariant, int numPressureEvents)
        {
            // Throws for any AutoCpap pressure statistics event that is out of order, over the
            // per-gap limit, or wrong for the mode. Returning normally means the event may be
            // parsed.
            bool mustHave1 = true;

            // One pressure connection statistics event is expected per disconnect, two for the Bi-Level service variant.
            int pressureConnectionCountToMatch = modeVariant.Has(TherapyModeVariantFlags.BiLevelService) ? 2 : 1;

            // numPressureEvents counts pressure events already accepted in this gap. With a limit
            // of 1, the first event (count 0) passes and the second (count 1) throws; with
            // BiLevelService the third throws.
            if (connectionActive || (connections == 0) || (numPressureEvents >= pressureConnectionCountToMatch))
            {
                throw new UdfException("Malformed Super Compliance Packet", UDFParserErrorType.MalformedCompliancePacket);
            }

            // The mode test mirrors PressureConnectionStatisticsRequired, except that CPAP-family
            // and EZ auto modes accept only FlexPackMemory here.
            switch (sessionTherapyMode)
            {
                case TherapyModes.Cpap:
                case TherapyModes.CpapCheck:
                case TherapyModes.CpapEzStart:
                case TherapyModes.EzAutoCpap:
                case TherapyModes.EzAutoCpapCheck:
                case TherapyModes.EzAutoCpapTrial:
                    mustHave1 = modeVariant.Is(TherapyModeVariantFlags.FlexPackMemory);
                    break;
                case TherapyModes.AutoCpap:
                case TherapyModes.AutoBilevel:
                case TherapyModes.EzAutoStart:
                case TherapyModes.AsvAutoEzResp:
                    mustHave1 = modeVariant.Is(TherapyModeVariantFlags.Standard) || modeVariant.Has(TherapyModeVariantFlags.SmartRamp) || modeVariant.Has(TherapyModeVariantFlags.BiLevelService);
                    break;
                default:
                    // Bilevel and unlisted modes cannot carry this event.
                    mustHave1 = false;
                    break;
            }

            if (!mustHave1)
            {
                throw new UdfException("Malformed Super Compliance Packet", UDFParserErrorType.MalformedCompliancePacket);
            }
        }

        /// <summary>
        /// Validates that the parse is valid.
        /// </summary>
        /// <param name="sessionTherapyMode">The therapy mode.</param>
        /// <param name="connections">The number of connections.</param>
        /// <param name="connectionActive">Whether the connection is active.</param>
        /// <param name="modeVariant">The mode variant.</param>
        /// <param name="numPressureEvents">The number of pressure events.</param>
        private static void ValidateEZAutoStartConnectionStats(TherapyModes sessionTherapyMode, int connections, bool connectionActive, TherapyModeVariantFlags modeVariant, int numPressureEvents)
        {
            // Like the AutoCpap check, but with a fixed limit of two per gap. The limit is shared
            // with any AutoCpap statistics already counted in the same gap.
            bool mustHave1 = true;
            if (connectionActive || (connections == 0) || (numPressureEvents >= 2))
            {
                throw new UdfException("Malformed Super Compliance Packet", UDFParserErrorType.MalformedCompliancePacket);
            }

            switch (sessionTherapyMode)
            {
                case TherapyModes.AutoCpap:
                case TherapyModes.AutoBilevel:
                case TherapyModes.EzAutoStart:
                case TherapyModes.AsvAutoEzResp:
                    // Any other variant, Standard included, is rejected.
                    mustHave1 = modeVariant.Has(TherapyModeVariantFlags.BiLevelService);
                    break;
                default:
                    mustHave1 = false;
                    break;
            }

            if (!mustHave1)
            {
                throw new UdfException("Malformed Super Compliance Packet", UDFParserErrorType.MalformedCompliancePacket);
            }
        }

        /// <summary>
        /// Validates that the parse is valid.
        /// </summary>
        /// <param name="sessionTherapyMode">The therapy mode.</param>
        /// <param name="connections">The number of connections.</param>
        /// <param name="connectionActive">Whether the connection is active.</param>
        /// <param name="modeVariant">The mode variant.</param>
        /// <param name="numEvents">The number of events.</param>
        private static void ValidateCPAPandCPAPCheckConnectionStatistics(TherapyModes sessionTherapyMode, int connections, bool connectionActive, TherapyModeVariantFlags modeVariant, int numEvents)
        {
            // Valid only as the first pressure statistics event after a disconnect (numEvents 0)
            // and with no connection open.
            if (connectionActive || (connections == 0) || (numEvents > 0))
            {
                throw new UdfException("Malformed Super Compliance Packet", UDFParserErrorType.MalformedCompliancePacket);
            }

            switch (sessionTherapyMode)
            {
                case TherapyModes.Cpap:
                case TherapyModes.CpapCheck:
                case TherapyModes.CpapEzStart:
                    // Compared for equality: only a variant equal to RemStart passes.
                    if (modeVariant != TherapyModeVariantFlags.RemStart)
                    {
                        throw new UdfException("Malformed Super Compliance Packet", UDFParserErrorType.MalformedCompliancePacket);
                    }

                    break;

                case TherapyModes.EzAutoCpap:
                case TherapyModes.EzAutoCpapCheck:
                case TherapyModes.EzAutoCpapTrial:
                    // EZ auto modes accept a variant equal to Standard or to RemStart.
                    if ((modeVariant != TherapyModeVariantFlags.Standard) && (modeVariant != TherapyModeVariantFlags.RemStart))
                    {
                        throw new UdfException("Malformed Super Compliance Packet", UDFParserErrorType.MalformedCompliancePacket);
                    }

                    break;

                default:
                    // Any other mode throws, so these statistics are never accepted for auto or
                    // bilevel modes.
                    throw new UdfException("Malformed Super Compliance Packet", UDFParserErrorType.MalformedCompliancePacket);
            }
        }

        /// <summary>
        /// Validates that the parse is valid.
        /// </summary>
        /// <param name="sessionTherapyMode">The therapy mode.</param>
        /// <param name="connections">The number of connections.</param>
        /// <param name="connectionActive">Whether the connection is active.</param>
        /// <param name="modeVariant">The mode variant.</param>
        /// <param name="numEvents">The number of events.</param>
        private static void ValidateAutoBiLevelConnectionStatistics(TherapyModes sessionTherapyMode, int connections, bool connectionActive, TherapyModeVariantFlags modeVariant, int numEvents)
        {
            // Same order rule as the CPAP check: only the first pressure statistics event of the
            // gap.
            if (connectionActive || (connections == 0) || (numEvents > 0))
            {
                throw new UdfException("Malformed Super Compliance Packet", UDFParserErrorType.MalformedCompliancePacket);
            }

            switch (sessionTherapyMode)
            {
                case TherapyModes.Bilevel:
                case TherapyModes.AdvancedBilevel:
                case TherapyModes.BilevelAutoAvAps:
                    // Only a variant equal to Standard passes.
                    if (modeVariant != TherapyModeVariantFlags.Standard)
                    {
                        throw new UdfException("Malformed Super Compliance Packet", UDFParserErrorType.MalformedCompliancePacket);
                    }

                    break;

                default:
                    throw new UdfException("Malformed Super Compliance Packet", UDFParserErrorType.MalformedCompliancePacket);
            }
        }

        /// <summary>
        /// Parses a Session begin event.
        /// </summary>
        /// <param name="session">The session that is being built.</param>
        /// <param name="eventEnumerator">The data enumerator.</param>
        /// <param name="isSuper">Whether this is a super packet.</param>
        /// <param name="hasPossiblyValidUnparsableData">True if the session contains unparsable data.</param>
        /// <param name="bytesRead">The bytes read.</param>
        /// <returns>The Raw Event.</returns>
        private static RawEvent ParseSessionBegin(TherapySession session, DataEnumerator eventEnumerator, bool isSuper, out bool hasPossiblyValidUnparsableData, out uint bytesRead)
        {
            // Outputs are assigned first so they are defined on every return path, as C# requires
            // for out parameters.
            hasPossiblyValidUnparsableData = false;
            bytesRead = 0;

            // The raw event name depends only on isSuper; the byte layout is the same for both
            // packet kinds.
            RawEvent rawEvent = isSuper ? new RawEvent(STE.SessionBegin.ToString()) : new RawEvent(TEC.SessionBegin.ToString());

            NirvanaTherapyData sessionData = session.DeviceSpecificTherapySessionData as NirvanaTherapyData;

            if (sessionData == null)
            {
                throw new UdfException("Unexpected null value of Nirvana Therapy Data", UDFParserErrorType.UnexpectedNullValue);
            }

            // The event has a single byte, which the caller has already made current.
            bytesRead++;
            // byte 0
            // bit 7 = reserved
            // bit 4 = SD card not detected
            // bits 3-0 = session begin cause
            byte sessionBeginCause = eventEnumerator.CurrentByte;
            sessionData.SDCardNotDetectedAtSessionBegin = ((sessionBeginCause & 0x10) == 0) ? false : true;
            rawEvent.Data.Add("SD Card Not Detected At Session Start", sessionData.SDCardNotDetectedAtSessionBegin.ToString());
            // Masking with 0x0F keeps the cause. For example, byte 0x15 gives SD card not detected
            // (bit 4) and cause 5, RemPowerOn. Bits 6 and 5 are not read.
            byte newCause = (byte)(sessionBeginCause & 0x0F);
            // MapStartCondition throws for unmapped causes, so a bad cause aborts before the Start
            // event below is logged.
            session.StartCondition = MapStartCondition(newCause);
            rawEvent.Data.Add("Cause", session.StartCondition.ToString());

            // Start is logged at relative time zero.
            session.AddEvent(new CalveLin.TherapyDataContainers.PTD.Events.StateChangeEvent(StateChangeEventType.Start, TimeSpan.Zero));

            // Bit 7 is only flagged and logged, never rejected; for example, 0x85 still parses as
            // cause 5.
            bool unparsedData = ((sessionBeginCause & 0x80) == 0) ? false : true;

            // since raw event would catch unparsable bits, we use this event so the ui can display warnings..
            if (unparsedData)
            {
                hasPossiblyValidUnparsableData = true;
                rawEvent.Data.Add("Reserved Bit 7 Set", true.ToString());
                Log.LogWarn(String.Format(System.Globalization.CultureInfo.InvariantCulture, "Reserved bit 7 is set.  More data we don't know how to parse for event ID 0, Session Begin, with a byte value of {0}", sessionBeginCause), typeof(XpapFCV6ComplianceParser));
            }

            return rawEvent;
        }

        /// <summary>
        /// Parses a Session End event.
        /// </summary>
        /// <param name="session">The therapy session that is being parsed.</param>
        /// <param name="eventEnumerator">The data enumerator instance.</param>
        /// <param name="summaryBuilder">The summary builder.</param>
        /// <param name="isSuper">Whether this is a super packet.</param>
        /// <param name="bytesRead">The number of bytes read.</param>
        /// <returns>The raw event.</returns>
        private static RawEvent ParseSessionEnd(TherapySession session, DataEnumerator eventEnumerator, XpapFamilyFC6SummaryBuilder summaryBuilder, bool isSuper, out uint bytesRead)
        {
            // Reads nine bytes, adding each to bytesRead as it goes: two of seconds, a cause byte,
            // four environmental bytes and two spare bytes.
            bytesRead = 0;

            RawEvent rawEvent = isSuper ? new RawEvent(STE.SessionEnd.ToString()) : new RawEvent(TEC.SessionEnd.ToString());

            NirvanaTherapyData sessionData = session.DeviceSpecificTherapySessionData as NirvanaTherapyData;

            if (sessionData == null)
            {
                throw new UdfException("Unexpected null value of Nirvana Therapy Data", UDFParserErrorType.UnexpectedNullValue);
            }

            // byte 0 - byte 1
            // event time in seconds
            bytesRead = bytesRead + 2;
            // TryTwoByte starts at the current byte, the first argument byte. The following
            // one-byte fields use TryGetNext, which here moves on before reading.
            uint seconds = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Relative Timestamp", TimeSpan.FromSeconds(seconds).ToString());
            // The seconds are relative to the session's last event time, and the cumulative value
            // is that time plus the seconds. For example, a last event at 01:00:00 and 300 seconds
            // give 01:05:00.
            rawEvent.Data.Add("Cumulative Relative Timestamp", session.LastEventRelativeTime.Add(TimeSpan.FromSeconds(seconds)).ToString());

            // byte 2
            // b7 = blower flow sensor error, otherwise blower error
            // b6 = SD Card Not Detected
            // b5-b4 = unused/Spare
            // b3-b0 = session end cause
            bytesRead = bytesRead + 1;
            byte sessionEndCauseCode = eventEnumerator.TryGetNext();
            bool sensorError = ((sessionEndCauseCode & 0x80) == 0) ? false : true;
            rawEvent.Data.Add("Flow Sensor Error", sensorError.ToString());
            sessionData.SDCardNotDetectedAtSessionEnd = ((sessionEndCauseCode & 0x40) == 0) ? false : true;
            rawEvent.Data.Add("SD Card Not Detected At Session End", sessionData.SDCardNotDetectedAtSessionEnd.ToString());
            // For example, a cause byte of 0xC6 sets the flow sensor error (bit 7) and the SD card
            // flag (bit 6) and gives cause 6, ManualTermination. Bits 5 and 4 are ignored.
            byte causeCode = (byte)(sessionEndCauseCode & 0x0F);
            // MapStopCondition throws on causes 5 and 9 to 15, which aborts the whole packet.
            session.StopCondition = MapStopCondition(causeCode);
            rawEvent.Data.Add("Cause", session.StopCondition.ToString());

            // byte 3 - byte 6
            // environmental stats
            // ambient temperature avg
            bytesRead = bytesRead + 1;
            byte ambientTempAvg = eventEnumerator.TryGetNext();
            rawEvent.Data.Add("Ambient Temperature Average", ambientTempAvg.ToString());
            // Temperature values are stored as the raw byte, with no scaling or range check.
            summaryBuilder.SetStatistic(CounterTypes.TemperatureAvg, (uint)ambientTempAvg);

            // ambient temperature std dev
            bytesRead = bytesRead + 1;
            byte ambientTempStdDev = eventEnumerator.TryGetNext();
            rawEvent.Data.Add("Ambient Temperature Standard Deviation", ambientTempStdDev.ToString());
            summaryBuilder.SetStatistic(CounterTypes.TemperatureSD, (uint)ambientTempStdDev);

            // ambient humidity avg
            bytesRead = bytesRead + 1;
            byte ambientHumidityAvg = eventEnumerator.TryGetNext();
            rawEvent.Data.Add("Ambient Humidity Average", ambientHumidityAvg.ToString());
            // Humidity bytes must be 0 to 100; a value of 101 or more throws with the bad value
            // attached.
            if (ambientHumidityAvg > 100)
            {
                throw new UdfException("Bad Ambient Humidity Average in Session End", UDFParserErrorType.Gtm3DatumOutOfBounds, ambientHumidityAvg);
            }

            summaryBuilder.SetStatistic(CounterTypes.HumidityAvg, (uint)ambientHumidityAvg);

            // ambient humidity std dev
            bytesRead = bytesRead + 1;
            byte ambientHumidityStdDev = eventEnumerator.TryGetNext();
            rawEvent.Data.Add("Ambient Humidity Standard Deviation", ambientHumidityStdDev.ToString());
            if (ambientHumidityStdDev > 100)
            {
                throw new UdfException("Bad Ambient Humidity Standard Deviation in Session End", UDFParserErrorType.Gtm3DatumOutOfBounds, ambientHumidityStdDev);
            }

            summaryBuilder.SetStatistic(CounterTypes.HumiditySD, (uint)ambientHumidityStdDev);

            // byte 7 - 8
            // reserved/unused/spare, but we should parse these so that we don't throw aw unknown data warning..
            bytesRead = bytesRead + 1;
            // The spare bytes are consumed and counted so bytesRead reaches nine and a nine-byte
            // event records no extra arguments.
            eventEnumerator.TryGetNext();
            bytesRead = bytesRead + 1;
            eventEnumerator.TryGetNext();

            // Stop is logged after all fields are read, at the time DeviceEvent.CalcRelativeTime
            // derives from the last event time and the seconds.
            session.AddEvent(new CalveLin.TherapyDataContainers.PTD.Events.StateChangeEvent(StateChangeEventType.Stop, DeviceEvent.CalcRelativeTime(session.LastEventRelativeTime, seconds)));
            return rawEvent;
        }

        /// <summary>
        /// Parses a Patient Connect event.
        /// </summary>
        /// <param name="session">The therapy session.</param>
        /// <param name="eventEnumerator">The data enumerator.</param>
        /// <param name="summaryBuilder">The summary builer.</param>
        /// <param name="isSuper">True if this is a super packet.</param>
        /// <param name="bytesRead">The number of bytes read.</param>
        /// <returns>The raw event.</returns>
        private static CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN.RawEvent ParsePatientConnect(TherapySession session, DataEnumerator eventEnumerator, XpapFamilyFC6SummaryBuilder summaryBuilder, bool isSuper, out uint bytesRead)
        {
            // Reads four bytes: two of seconds and a two-byte heated tube humidification field.
            bytesRead = 0;

            CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN.RawEvent rawEvent = isSuper ? new CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN.RawEvent(STE.PatientConnect.ToString()) : new CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN.RawEvent(TEC.PatientConnect.ToString());

            // byte 0 - byte 1
            // event time in seconds
            bytesRead = bytesRead + 2;
            uint seconds = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Relative Timestamp", TimeSpan.FromSeconds(seconds).ToString());

            TimeSpan eventTime = session.LastEventRelativeTime.Add(TimeSpan.FromSeconds(seconds));
            rawEvent.Data.Add("Cumulative Relative Timestamp", eventTime.ToString());
            // ClockStart marks the start of a connection. The same relative time goes to the
            // builder, whose SetConnectEnd later returns the connection duration.
            StateChangeEvent clockEvent = new StateChangeEvent(StateChangeEventType.ClockStart, eventTime);
            session.AddEvent(clockEvent);
            summaryBuilder.SetConnectStart(clockEvent.EventRelativeTime);

            NirvanaTherapyData sessionData = session.DeviceSpecificTherapySessionData as NirvanaTherapyData;

            // Each stored pressure setting is copied into the log as a new SettingsChangeEvent of
            // the same type and value, stamped with this connect time. With no stored settings
            // nothing is added.
            if (sessionData.PressureSettings != null)
            {
                foreach (SettingsChangeEvent pressureSetting in sessionData.PressureSettings)
                {
                    session.AddEvent(new SettingsChangeEvent(pressureSetting.Type, eventTime, pressureSetting.Value));
                }
            }

            // The connection is opened at an absolute time: session start plus the connect offset.
            // ParseAutoEZstartCPAPConnectionStatistics later reads the last connection's start
            // back.
            session.StartConnection(session.SessionStartTime + clockEvent.EventRelativeTime);

            HumidificationMethod method = HumidificationMethod.None;
            int onModeTimeSeconds = 0;
            int onModeTemperatureTimeSeconds = 0;
            int offModeTimeSeconds = 0;

            // byte 2 - byte 3
            // Heated Tube Humidification History
            // Present but not presented
            bytesRead = bytesRead + 2;
            // The helper is given the raw event and outputs the humidification method and three
            // durations in seconds from the two-byte field.
            UDFv3ParsingSupport.ParseHeatedTubeHumidificationField(eventEnumerator, rawEvent, out method, out onModeTimeSeconds, out onModeTemperatureTimeSeconds, out offModeTimeSeconds);

            // Starts a humidification period at the connect time; ParsePatientDisconnect or a
            // HumidificationChange ends it.
            summaryBuilder.HumidificationPeriodStarts(eventTime, method, onModeTimeSeconds, onModeTemperatureTimeSeconds, offModeTimeSeconds);

            return rawEvent;
        }

        /// <summary>
        /// Parses a Patient disconnect event.
        /// </summary>
        /// <param name="session">The therapy session object.</param>
        /// <param name="eventEnumerator">The data enumerator class.</param>
        /// <param name="summaryBuilder">The summary builder.</param>
        /// <param name="isSuper">Whether this is a super packet.</param>
        /// <param name="bytesRead">The bytes read.</param>
        /// <returns>The raw event.</returns>
        private static CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN.RawEvent ParsePatientDisconnect(TherapySession session, DataEnumerator eventEnumerator, XpapFamilyFC6SummaryBuilder summaryBuilder, bool isSuper, out uint bytesRead)
        {
            // Reads two bytes of seconds; the rest of its work is bookkeeping on the builder and
            // the session.
            bytesRead = 0;

            CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN.RawEvent rawEvent = isSuper ? new CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN.RawEvent(STE.PatientDisconnect.ToString()) : new CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN.RawEvent(TEC.PatientDisconnect.ToString());

            // byte 0 - byte 1
            // event time in seconds
            bytesRead = bytesRead + 2;
            uint seconds = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Relative Timestamp", TimeSpan.FromSeconds(seconds).ToString());

            TimeSpan eventTime = session.LastEventRelativeTime.Add(TimeSpan.FromSeconds(seconds));
            rawEvent.Data.Add("Cumulative Relative Timestamp", eventTime.ToString());
            StateChangeEvent clockEvent = new StateChangeEvent(StateChangeEventType.ClockEnd, eventTime);
            session.AddEvent(clockEvent);

            // SetConnectEnd returns the connection duration. That one value goes to both the
            // builder's last-connection duration and session.EndConnection, so they agree.
            TimeSpan sessionConnectionDuration = summaryBuilder.SetConnectEnd(clockEvent.EventRelativeTime);
            summaryBuilder.SetLastConnectionDuration(sessionConnectionDuration);
            session.EndConnection(sessionConnectionDuration);

            // Assumption: Humidification in FC v6 always turned off in disconnect.
            summaryBuilder.HumidificationPeriodEnds(eventTime);

            return rawEvent;
        }

        /// <summary>
        /// Parses a rollover event.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="eventEnumerator">The data enumerator.</param>
        /// <param name="isSuper">Whether this is a super packet.</param>
        /// <param name="bytesRead">The number of bytes read.</param>
        /// <returns>The raw event.</returns>
        private static RawEvent ParseRollover(TherapySession session, DataEnumerator eventEnumerator, bool isSuper, out uint bytesRead)
        {
            // Reads two bytes of seconds and logs no device event. The cumulative value in the raw
            // event is computed before AdjustLastEventTimeBySeconds runs.
            bytesRead = 0;

            RawEvent rawEvent = isSuper ? new RawEvent(STE.Rollover.ToString()) : new RawEvent(TEC.Rollover.ToString());

            // byte 0 - byte 1
            // number of seconds
            bytesRead = bytesRead + 2;
            uint seconds = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Relative Timestamp", TimeSpan.FromSeconds(seconds).ToString());
            rawEvent.Data.Add("Cumulative Relative Timestamp", session.LastEventRelativeTime.Add(TimeSpan.FromSeconds(seconds)).ToString());

            session.AdjustLastEventTimeBySeconds(seconds);

            return rawEvent;
        }

        /// <summary>
        /// Parses a Humidification Change event.
        /// </summary>
        /// <param name="session">The therapy session.</param>
        /// <param name="eventEnumerator">The data enumerator.</param>
        /// <param name="summaryBuilder">The summary builder.</param>
        /// <param name="isSuper">Whether this is a super packet.</param>
        /// <param name="bytesRead">The number of bytes read.</param>
        /// <returns>The raw event.</returns>
        private static RawEvent ParseHumidificationChange(TherapySession session, DataEnumerator eventEnumerator, XpapFamilyFC6SummaryBuilder summaryBuilder, bool isSuper, out uint bytesRead)
        {
            // Reads four bytes: seconds, then the new heated tube humidification field.
            bytesRead = 0;

            RawEvent rawEvent = isSuper ? new RawEvent(STE.HumidificationChange.ToString()) : new RawEvent(TEC.HumidificationChange.ToString());

            // byte 0 - byte 1
            // event time in seconds
            bytesRead = bytesRead + 2;
            uint seconds = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Relative Timestamp", TimeSpan.FromSeconds(seconds).ToString());

            TimeSpan eventTime = session.LastEventRelativeTime.Add(TimeSpan.FromSeconds(seconds));
            rawEvent.Data.Add("Cumulative Relative Timestamp", eventTime.ToString());

            // The adjustment happens after eventTime is computed, so eventTime uses the base from
            // before this event.
            session.AdjustLastEventTimeBySeconds(seconds);

            // The old period is closed before the new one starts, both at the same eventTime.
            summaryBuilder.HumidificationPeriodEnds(eventTime);

            HumidificationMethod method = HumidificationMethod.None;
            int onModeTimeSeconds = 0;
            int onModeTemperatureTimeSeconds = 0;
            int offModeTimeSeconds = 0;

            // byte 2 - byte 3
            // Heated Tube Humidification History
            bytesRead = bytesRead + 2;
            UDFv3ParsingSupport.ParseHeatedTubeHumidificationField(eventEnumerator, rawEvent, out method, out onModeTimeSeconds, out onModeTemperatureTimeSeconds, out offModeTimeSeconds);

            summaryBuilder.HumidificationPeriodStarts(eventTime, method, onModeTimeSeconds, onModeTemperatureTimeSeconds, offModeTimeSeconds);

            return rawEvent;
        }

        /// <summary>
        /// Parses a Connection Statistics Simple event.
        /// </summary>
        /// <param name="eventEnumerator">The data enumerator.</param>
        /// <param name="summaryBuilder">The summary builder.</param>
        /// <param name="bytesRead">The total number of bytes read.</param>
        /// <returns>The raw event.</returns>
        private static RawEvent ParserConnectionStatistics(DataEnumerator eventEnumerator, XpapFamilyFC6SummaryBuilder summaryBuilder, out uint bytesRead)
        {
            // Mark as having SPH statistics.
            summaryBuilder.SetHasSimpleComplianceStatistics();

            // Reads eight bytes. The three counts are added to running totals in the builder and
            // the two leak values are accumulated.
            bytesRead = 0;

            RawEvent rawEvent = new RawEvent(TEC.CommonStatistics.ToString());

            // apnea count
            bytesRead = bytesRead + 2;

            uint value = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Apnea Count", value.ToString());
            summaryBuilder.IncrementApneaCounter(value);

            // hypopnea count
            bytesRead = bytesRead + 2;
            // TryMoveNext steps from the second byte of the previous value onto the first byte of
            // this one. As used in this file, TryTwoByte reads from the current byte and stops on
            // the field's second byte.
            eventEnumerator.TryMoveNext();
            value = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Hypopnea Count", value.ToString());
            summaryBuilder.IncrementHypopneaCounter(value);

            // large leak A/H count
            bytesRead = bytesRead + 2;
            eventEnumerator.TryMoveNext();
            value = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Large Leak Apnea Hypopnea Count", value.ToString());
            summaryBuilder.IncrementLargeLeakAHCounter(value);

            // 90 pct leak
            bytesRead = bytesRead + 1;
            // Single-byte values use TryGetNext, which here moves past the previous field and
            // reads one byte.
            byte tempVal = eventEnumerator.TryGetNext();
            rawEvent.Data.Add("Ninety Percent Leak", tempVal.ToString());
            summaryBuilder.AccumulateNinetyPctTotalLeak((float)tempVal);

            // avg leak
            bytesRead = bytesRead + 1;
            tempVal = eventEnumerator.TryGetNext();
            rawEvent.Data.Add("Average Leak", tempVal.ToString());
            summaryBuilder.AccumulateAverageTotalLeak((float)tempVal);

            // increase the total therapy time for Simple compliance files..
            summaryBuilder.IncrementSimpleComplianceTotalDuration();
            return rawEvent;
        }

        /// <summary>
        /// Converts a cause code to a start condition.
        /// </summary>
        /// <param name="cause">The start cause code.</param>
        /// <returns>The session start condition.</returns>
        private static SessionStartConditions MapStartCondition(byte cause)
        {
            // Maps the low four bits of the begin byte. Codes 0, 1, 2, 3, 5 and 7 are known; 4, 6
            // and 8 to 15 throw with the code attached.
            SessionStartConditions result = SessionStartConditions.Unknown;

            switch (cause)
            {
                case 0:
                    result = SessionStartConditions.NormalPowerOn;
                    break;
                case 1:
                    result = SessionStartConditions.CuriosPowerOn;
                    break;
                case 2:
                    result = SessionStartConditions.SWResetPSTAT;
                    break;
                case 3:
                    result = SessionStartConditions.SWResetLowBatt;
                    break;
                case 5:
                    result = SessionStartConditions.RemPowerOn;
                    break;
                case 7:
                    result = SessionStartConditions.RemNoCommsCycleEnd;
                    break;
                default:
                    result = SessionStartConditions.CodeError;
                    throw new UdfException("Invalid Session Start Condition", UDFParserErrorType.InvalidSessionStartConditionCode, cause);
            }

            return result;
        }

        /// <summary>
        /// Converts a cause code into a stop condition.
        /// </summary>
        /// <param name="cause">The stop cause code.</param>
        /// <returns>The session stop condition.</returns>
        private static SessionStopConditions MapStopCondition(byte cause)
        {
            // Codes 0 to 4 and 6 to 8 map to stop conditions; 5 and 9 to 15 throw with the code
            // attached.
            SessionStopConditions result = SessionStopConditions.Unknown;

            switch (cause)
            {
                case 0: // external termination
                    result = SessionStopConditions.ExternalTermination;
                    break;
                case 1: // PSTAT trip
                    result = SessionStopConditions.PSTAT;
                    break;
                case 2: // low battery
                    result = SessionStopConditions.LowBattery;
                    break;
                case 3: // watchdog
                    result = SessionStopConditions.RebootWatchdog;
                    break;
                case 4: // over temp
                    result = SessionStopConditions.CompressionOverTemperature;
                    break;
                case 6: // manual termination
                    result = SessionStopConditions.ManualTermination;
                    break;
                case 7:
                    result = SessionStopConditions.RemNoComms;
                    break;
                case 8:
                    result = SessionStopConditions.RemManualTermination;
                    break;
                default:
                    result = SessionStopConditions.CodeError;
                    throw new UdfException("Invalid Session Stop Condition", UDFParserErrorType.InvalidSessionStopConditionCode, cause);
            }

            return result;
        }

        /// <summary>
        /// Parses an Auto CPAP connection statistics event.
        /// </summary>
        /// <param name="session">The session</param>
        /// <param name="eventEnumerator">The data enumerator.</param>
        /// <param name="summaryBuilder">The summary builder.</param>
        /// <param name="bytesRead">The number of bytes read.</param>
        /// <returns>The raw event.</returns>
        private static CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN.RawEvent ParseAutoCPAPConnectionStatistics(TherapySession session, DataEnumerator eventEnumerator, XpapFamilyFC6SummaryBuilder summaryBuilder, out uint bytesRead)
        {
            // Reads four one-byte pressures, each in tenths: a byte of 125 becomes 125 * 0.1 =
            // 12.5. Rounding to one decimal removes the float error the multiplication can carry.
            bytesRead = 0;

            var rawEvent = new CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN.RawEvent(STE.ConnectionStatisticsAutoCpap.ToString());

            NirvanaTherapyData sessionData = session.DeviceSpecificTherapySessionData as NirvanaTherapyData;

            if (sessionData == null)
            {
                throw new UdfException("Unexpected null value of Nirvana Therapy Session", UDFParserErrorType.UnexpectedNullValue);
            }

            // byte 0
            bytesRead = bytesRead + 1;
            byte pressure = eventEnumerator.CurrentByte;
            float val = (float)System.Math.Round((pressure * 0.1f), 1);
            rawEvent.Data.Add("Minimum Titrated CPAP Pressure", val.ToString());
            // Minimum and maximum are passed as candidates, while the ninety percent value is
            // accumulated.
            summaryBuilder.CandidateForMinTitratedCpap(val);

            // byte 1
            bytesRead = bytesRead + 1;
            pressure = eventEnumerator.TryGetNext();
            val = (float)System.Math.Round((pressure * 0.1f), 1);
            rawEvent.Data.Add("Maximum Titrated CPAP Pressure", val.ToString());
            summaryBuilder.CandidateForMaxTitratedCpap(val);

            // byte 2
            bytesRead = bytesRead + 1;
            pressure = eventEnumerator.TryGetNext();
            val = (float)System.Math.Round((pressure * 0.1f), 1);
            rawEvent.Data.Add("Ninety percent Pressure", val.ToString());
            summaryBuilder.AccumulateNinetyPctCPAPPressure(val);

            // byte 3
            bytesRead = bytesRead + 1;
            pressure = eventEnumerator.TryGetNext();
            val = (float)System.Math.Round((pressure * 0.1f), 1);
            rawEvent.Data.Add("Average Pressure", val.ToString());

            // calculate for later..
            summaryBuilder.ComputeAveragePressure(val);

            return rawEvent;
        }

        /// <summary>
        /// Parses an Auto Ez Start CPAP connection statistics event.
        /// </summary>
        /// <param name="session">The session</param>
        /// <param name="eventEnumerator">The data enumerator.</param>
        /// <param name="summaryBuilder">The summary builder.</param>
        /// <param name="bytesRead">The number of bytes read.</param>
        /// <returns>The raw event.</returns>
        private static CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN.RawEvent ParseAutoEZstartCPAPConnectionStatistics(TherapySession session, DataEnumerator eventEnumerator, XpapFamilyFC6SummaryBuilder summaryBuilder, out uint bytesRead)
        {
            // A single byte, in tenths, gives the EZ start maximum pressure.
            bytesRead = 0;

            var rawEvent = new CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN.RawEvent(STE.ConnectionStatisticsAutoEZstartCpap.ToString());

            NirvanaTherapyData sessionData = session.DeviceSpecificTherapySessionData as NirvanaTherapyData;

            if (sessionData == null)
            {
                throw new UdfException("Unexpected null value of Nirvana Therapy Session", UDFParserErrorType.UnexpectedNullValue);
            }

            // byte 0
            bytesRead = bytesRead + 1;
            byte pressure = eventEnumerator.CurrentByte;
            float val = (float)System.Math.Round((pressure * 0.1f), 1);
            rawEvent.Data.Add("EZ Start Max Pressure", val.ToString());
            // The setting is logged at the start of the latest patient connection (connection
            // start minus session start) without adjusting relative time, which is why the super
            // parser stable-sorts the log afterwards. The validator's demand for a prior
            // disconnect means a connect, and its StartConnection call, came earlier.
            session.AddWithoutAdjustingRelativeTime(new SettingsChangeEvent(SettingsChangeEventType.MaxPressure, session.PatientConnections[session.PatientConnections.Count - 1].ConnectionStart - session.SessionStartTime, val));
            summaryBuilder.CandidateForLastEZStartMaxPressure(val);
            return rawEvent;
        }

        /// <summary>
        /// Parses a CPAP Check connection statistics event.
        /// </summary>
        /// <param name="session">The session</param>
        /// <param name="eventEnumerator">The data enumerator.</param>
        /// <param name="summaryBuilder">The summary builder.</param>
        /// <param name="bytesRead">The number of bytes read.</param>
        /// <returns>The raw event.</returns>
        private static CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN.RawEvent ParseCPAPCheckConnectionStatistics(TherapySession session, DataEnumerator eventEnumerator, XpapFamilyFC6SummaryBuilder summaryBuilder, out uint bytesRead)
        {
            // One byte in tenths: 80 gives 8.0.
            bytesRead = 0;

            var rawEvent = new CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN.RawEvent(STE.ConnectionStatisticsCpap.ToString());

            NirvanaTherapyData sessionData = session.DeviceSpecificTherapySessionData as NirvanaTherapyData;

            if (sessionData == null)
            {
                throw new UdfException("Unexpected null value of Nirvana Therapy Session", UDFParserErrorType.UnexpectedNullValue);
            }

            // byte 0
            bytesRead = bytesRead + 1;
            byte pressure = eventEnumerator.CurrentByte;
            float val = (float)System.Math.Round((pressure * 0.1f), 1);
            rawEvent.Data.Add("Last CPAP Pressure", val.ToString());

            // Save the last CPAP pressure and we'll process it in DisconnectSummaryData
            summaryBuilder.CandidateForLastCpap(val);

            return rawEvent;
        }

        /// <summary>
        /// Parses an Auto Bilevel connection statistics event
        /// </summary>
        /// <param name="session">The session</param>
        /// <param name="eventEnumerator">The data enumerator.</param>
        /// <param name="summaryBuilder">The summary builder.</param>
        /// <param name="bytesRead">The number of bytes read.</param>
        /// <returns>The raw event.</returns>
        private static CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN.RawEvent ParseAutoBilevelConnectionStatistics(TherapySession session, DataEnumerator eventEnumerator, XpapFamilyFC6SummaryBuilder summaryBuilder, out uint bytesRead)
        {
            // Reads four one-byte pressures in tenths. Maximum titrated EPAP and IPAP are passed
            // as candidates; ninety percent EPAP and IPAP are accumulated.
            bytesRead = 0;

            var rawEvent = new CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN.RawEvent(STE.ConnectionStatisticsAutoBilevel.ToString());

            NirvanaTherapyData sessionData = session.DeviceSpecificTherapySessionData as NirvanaTherapyData;

            if (sessionData == null)
            {
                throw new UdfException("Unexpected null value of Nirvana Therapy Session", UDFParserErrorType.UnexpectedNullValue);
            }

            // byte 0
            bytesRead = bytesRead + 1;
            byte pressure = eventEnumerator.CurrentByte;
            float val = (float)System.Math.Round((pressure * 0.1f), 1);
            rawEvent.Data.Add("Maximum Titrated EPAP Pressure", val.ToString());
            summaryBuilder.CandidateForMaxTitratedEpap(val);

            // byte 1
            bytesRead = bytesRead + 1;
            pressure = eventEnumerator.TryGetNext();
            val = (float)System.Math.Round((pressure * 0.1f), 1);
            rawEvent.Data.Add("Maximum Titrated IPAP Pressure", val.ToString());
            summaryBuilder.CandidateForMaxTitratedIpap(val);

            // byte 2
            bytesRead = bytesRead + 1;
            pressure = eventEnumerator.TryGetNext();
            val = (float)System.Math.Round((pressure * 0.1f), 1);
            rawEvent.Data.Add("Ninety percent EPAP Pressure", val.ToString());
            summaryBuilder.AccumulateNinetyPctEPAPPressure(val);

            // byte 3
            bytesRead = bytesRead + 1;
            pressure = eventEnumerator.TryGetNext();
            val = (float)System.Math.Round((pressure * 0.1f), 1);
            rawEvent.Data.Add("Ninety percent IPAP Pressure", val.ToString());
            summaryBuilder.AccumulateNinetyPctIPAPPressure(val);

            return rawEvent;
        }

        /// <summary>
        /// Parses a Non-pressure Connection Statistics event
        /// </summary>
        /// <param name="session">The session being parsed.</param>
        /// <param name="eventEnumerator">The data enumerator.</param>
        /// <param name="summaryBuilder">The summary builder.</param>
        /// <param name="bytesRead">The total number of bytes read.</param>
        /// <param name="eventSize">The number of bytes in this event.</param>
        /// <returns>The raw event.</returns>
        private static CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN.RawEvent ParseNonPressureConnectionStatistics(TherapySession session, DataEnumerator eventEnumerator, XpapFamilyFC6SummaryBuilder summaryBuilder, out uint bytesRead, uint eventSize)
        {
            // Reads 27 bytes for a 27-byte event and 31 for a 31-byte or larger one. Nine two-byte
            // fields, three more two-byte counts and three one-byte leak values make 18 + 6 + 3 =
            // 27. The larger layout adds a two-byte count and two one-byte values. Bytes past 31
            // are left to the caller's extra-argument step.
            bytesRead = 0;

            var rawEvent = new CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN.RawEvent(STE.ConnectionStatisticsNonPressures.ToString());

            NirvanaTherapyData sessionData = session.DeviceSpecificTherapySessionData as NirvanaTherapyData;

            if (sessionData == null)
            {
                throw new UdfException("Unexpected null value of Nirvana Therapy Session", UDFParserErrorType.UnexpectedNullValue);
            }

            // minutes in obstructed airway apnea
            bytesRead = bytesRead + 2;
            uint val = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Minutes In Obstructed Airway Apnea", val.ToString());
            // Minute counts become TimeSpan durations before being added to the builder totals.
            summaryBuilder.IncrementTimeInObstructedAirwayApnea(TimeSpan.FromMinutes(val));

            bytesRead = bytesRead + 2;
            eventEnumerator.TryMoveNext();
            val = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Obstructed Airway Apnea Count", val.ToString());
            summaryBuilder.IncrementObstructedAirwayApneaCounter(val);

            bytesRead = bytesRead + 2;
            eventEnumerator.TryMoveNext();
            val = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Minutes In Clear Airway Apnea", val.ToString());
            summaryBuilder.IncrementTimeInClearAirwayApnea(TimeSpan.FromMinutes(val));

            bytesRead = bytesRead + 2;
            eventEnumerator.TryMoveNext();
            val = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Clear Airway Apnea Count", val.ToString());
            summaryBuilder.IncrementClearAirwayApneaCounter(val);

            bytesRead = bytesRead + 2;
            eventEnumerator.TryMoveNext();
            val = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Minutes In Variable Breathing", val.ToString());
            summaryBuilder.IncrementTimeOfVariableBreathing(TimeSpan.FromMinutes(val));

            bytesRead = bytesRead + 2;
            eventEnumerator.TryMoveNext();
            val = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Minutes In Large Leak", val.ToString());
            summaryBuilder.IncrementTimeOfLargeLeak(TimeSpan.FromMinutes(val));

            bytesRead = bytesRead + 2;
            eventEnumerator.TryMoveNext();
            val = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Minutes In Periodic Breathing", val.ToString());
            summaryBuilder.IncrementTimeOfPeriodicBreathing(TimeSpan.FromMinutes(val));

            bytesRead = bytesRead + 2;
            eventEnumerator.TryMoveNext();
            val = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Severe Snore Count", val.ToString());
            summaryBuilder.IncrementSevereSnoreCounter(val);

            bytesRead = bytesRead + 2;
            eventEnumerator.TryMoveNext();
            val = byteManipulator.TryTwoByte(eventEnumerator);

            // The ninth two-byte field depends on eventSize: 27 means a plain hypopnea count, and
            // 31 or more an obstructed airway hypopnea count. For sizes 28 to 30 it is read and
            // counted in bytesRead but not recorded.
            if (eventSize == 27)
            {
                rawEvent.Data.Add("Hypopnea Count", val.ToString());
                summaryBuilder.IncrementHypopneaCounter(val);
            }
            else if (eventSize >= 31)
            {
                rawEvent.Data.Add("Obstructed Airway Hypopnea Count", val.ToString());
                summaryBuilder.IncrementObstructedAirwayHypopneaCounter(val);
            }

            bytesRead = bytesRead + 2;
            eventEnumerator.TryMoveNext();
            val = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Large Leak AH Count", val.ToString());
            summaryBuilder.IncrementLargeLeakAHCounter(val);

            bytesRead = bytesRead + 2;
            eventEnumerator.TryMoveNext();
            val = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("RERA Count", val.ToString());
            summaryBuilder.IncrementReraCounter(val);

            bytesRead = bytesRead + 2;
            eventEnumerator.TryMoveNext();
            val = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Flow Limitation", val.ToString());
            summaryBuilder.IncrementFlowLimitationCounter(val);

            bytesRead = bytesRead + 1;
            // The three leak values are single bytes widened into the uint val.
            val = eventEnumerator.TryGetNext();
            rawEvent.Data.Add("Ninety percent Leak", val.ToString());
            summaryBuilder.AccumulateNinetyPctTotalLeak((float)val);

            bytesRead = bytesRead + 1;
            val = eventEnumerator.TryGetNext();
            rawEvent.Data.Add("Average Leak", val.ToString());
            summaryBuilder.AccumulateAverageTotalLeak((float)val);

            bytesRead = bytesRead + 1;
            val = eventEnumerator.TryGetNext();
            rawEvent.Data.Add("Maximum Leak", val.ToString());
            summaryBuilder.CandidateForMaxLeak((float)val);

            // Only the 31-byte-and-larger layout carries these four bytes.
            if (eventSize >= 31)
            {
                bytesRead = bytesRead + 2;
                eventEnumerator.TryMoveNext();
                val = byteManipulator.TryTwoByte(eventEnumerator);
                rawEvent.Data.Add("Clear Airway Hypopnea Count", val.ToString());
                summaryBuilder.IncrementClearAirwayHypopneaCounter(val);

                bytesRead = bytesRead + 1;
                val = eventEnumerator.TryGetNext();
                rawEvent.Data.Add("Average Breath Rate", val.ToString());
                summaryBuilder.AccumulateAverageBreathRate((float)val);

                bytesRead = bytesRead + 1;
                uint tidalVolume = (uint)eventEnumerator.TryGetNext();
                // The stored byte is scaled by ten: 45 becomes 450.
                uint exhaledTidalVolume = tidalVolume * 10;
                rawEvent.Data.Add("Average Exhaled Tidal Volume", exhaledTidalVolume.ToString());
                summaryBuilder.AccumulateAverageExhaledTidalVolume((float)exhaledTidalVolume);
            }

            return rawEvent;
        }

        /// <summary>
        /// Parses a CPAP-Check Stats event.
        /// </summary>
        /// <param name="session">The data enumerator.</param>
        /// <param name="eventEnumerator">The data enumerator.</param>
        /// <param name="summaryBuilder">The summary builder.</param>
        /// <param name="hasPossiblyValidUnparsableData">True if the session has unparsable data.</param>
        /// <param name="bytesRead">The total number of bytes read.</param>
        /// <returns>The raw event.</returns>
        private static RawEvent ParseCPAPCheckStats(TherapySession session, DataEnumerator eventEnumerator, XpapFamilyFC6SummaryBuilder summaryBuilder, out bool hasPossiblyValidUnparsableData, out uint bytesRead)
        {
            // Reads eleven bytes: two of seconds, four two-byte ORDI values in tenths, and one
            // flags byte.
            hasPossiblyValidUnparsableData = false;
            bytesRead = 0;

            RawEvent rawEvent = new RawEvent(STE.StatisticsCpapCheck.ToString());

            // byte 0 - 1
            bytesRead = bytesRead + 2;
            uint temp = byteManipulator.TryTwoByte(eventEnumerator);
            rawEvent.Data.Add("Relative Timestamp", TimeSpan.FromSeconds(temp).ToString());
            TimeSpan spTime = session.LastEventRelativeTime.Add(TimeSpan.FromSeconds(temp));
            rawEvent.Data.Add("Cumulative Relative Timestamp", spTime.ToString());
            // Unlike connect and disconnect, this event passes its seconds to
            // AdjustLastEventTimeBySeconds and adds no device event.
            session.AdjustLastEventTimeBySeconds(temp);

            // byte 2 - 3
            // ordi average
            bytesRead = bytesRead + 2;
            eventEnumerator.TryMoveNext();
            temp = byteManipulator.TryTwoByte(eventEnumerator);
            // For example, 253 becomes 25.3.
            float ordiAverage = (float)System.Math.Round(temp * 0.1f, 1);
            rawEvent.Data.Add("ORDI Average", ordiAverage.ToString());
            summaryBuilder.SetStatistic(MMAPTypes.OrdiAverage, ordiAverage);

            // byte 4 - 5
            // ordi std dev
            bytesRead = bytesRead + 2;
            eventEnumerator.TryMoveNext();
            temp = byteManipulator.TryTwoByte(eventEnumerator);
            float ordiStdDev = (float)System.Math.Round(temp * 0.1f, 1);
            rawEvent.Data.Add("ORDI Standard Deviation", ordiStdDev.ToString());
            summaryBuilder.SetStatistic(MMAPTypes.OrdiStdDev, ordiStdDev);

            // byte 6 - 7
            // ordi long term average
            bytesRead = bytesRead + 2;
            eventEnumerator.TryMoveNext();
            temp = byteManipulator.TryTwoByte(eventEnumerator);
            float ordiLongTermAverage = (float)System.Math.Round(temp * 0.1f, 1);
            rawEvent.Data.Add("ORDI Long Term Average", ordiLongTermAverage.ToString());
            summaryBuilder.SetStatistic(MMAPTypes.OrdiLongTermAverage, ordiLongTermAverage);

            // byte 8 - 9
            // ordi long term std dev
            bytesRead = bytesRead + 2;
            eventEnumerator.TryMoveNext();
            temp = byteManipulator.TryTwoByte(eventEnumerator);
            float ordiLongTermStdDev = (float)System.Math.Round(temp * 0.1f, 1);
            rawEvent.Data.Add("ORDI Long Term Standard Deviation", ordiLongTermStdDev.ToString());
            summaryBuilder.SetStatistic(MMAPTypes.OrdiLongTermStdDev, ordiLongTermStdDev);

            // byte 10
            bytesRead = bytesRead + 1;
            // The last byte is split: bits 7-4 give the patient condition (0 to 15), bits 3 and 2
            // are two flags, bit 1 is reserved and bit 0 is not read. For example, 0x5C gives
            // condition 5 with both flags set and no reserved bit.
            byte reserved = eventEnumerator.TryGetNext();

            // bits 7-4
            int patientCondition = (reserved >> 4) & 0x0F;
            rawEvent.Data.Add("Patient Condition", patientCondition.ToString());
            summaryBuilder.SetStatistic(CounterTypes.PatientCondition, (uint)patientCondition);

            // bit 3
            bool useLongTermOrdi = (((reserved >> 3) & 0x01) == 1) ? true : false;
            // The flags are stored as lowercase true or false text in the raw event and as 1 or 0
            // in the builder.
            rawEvent.Data.Add("Use Long Term ORDI Stats", useLongTermOrdi.ToString().ToLower());
            summaryBuilder.SetStatistic(CounterTypes.UseLongTermOrdi, (uint)(useLongTermOrdi ? 1 : 0));

            // bit 2
            bool use_ordi_stats = (((reserved >> 2) & 0x01) == 1) ? true : false;
            rawEvent.Data.Add("Use ORDI Stats", use_ordi_stats.ToString().ToLower());
            summaryBuilder.SetStatistic(CounterTypes.UseOrdi, (uint)(use_ordi_stats ? 1 : 0));

            // bit 1
            bool unparsedData = ((reserved & 0x02) == 0) ? false : true;
            // A set reserved bit is only flagged; the values above are kept.
            if (unparsedData)
            {
                hasPossiblyValidUnparsableData = true;
                rawEvent.Data.Add("Reserved Bit 1 Set", true.ToString());
                Log.LogWarn(String.Format(System.Globalization.CultureInfo.InvariantCulture, "Reserved bit 1 is set.  More data we don't know how to parse for event ID 11, CPAP-Check Stats Usage, with a data package of {0}", reserved), typeof(XpapFCV6PrescriptionParser));
            }

            return rawEvent;
        }

        /// <summary>
        /// Parse any unknown event.
        /// </summary>
        /// <param name="eventEnumerator">The data enumerator</param>
        /// <param name="rawEventCode">The raw event code.</param>
        /// <param name="bytesRead">The total number of bytes read.</param>
        /// <param name="eventSize">The size of the event.</param>
        /// <returns>The raw event.</returns>
        private static RawEvent ParseUnknownEvent(DataEnumerator eventEnumerator, byte rawEventCode, out uint bytesRead, uint eventSize)
        {
            // The raw event is named with the decimal id, since no enum name exists. Arguments are
            // named arg0 to arg(n-1), and bytesRead ends equal to eventSize, so no extras follow.
            // For example, a three-byte event gives arg0, arg1 and arg2.
            bytesRead = 0;
            RawEvent rawEvent = new RawEvent(rawEventCode.ToString());

            /* There are unknown events that do not have multiple arguments */
            if (eventSize <= 0)
            {
                // Being unsigned, eventSize can only be 0 here. The cursor is still on the id byte
                // and nothing is read.
                return rawEvent;
            }

            // first, get the first argument / byte for the event..
            byte val = eventEnumerator.CurrentByte;
            // The first argument is the current byte, because the caller already moved onto it.
            rawEvent.Data.Add("arg0", val.ToString());
            bytesRead++;

            // for each n arguments, create the argument
            for (int i = 1; i < eventSize; i++)
            {
                // move to the next byte
                val = eventEnumerator.TryGetNext();
                rawEvent.Data.Add(String.Format(System.Globalization.CultureInfo.InvariantCulture, "arg{0}", i), val.ToString());
                bytesRead++;
            }

            return rawEvent;
        }

        /// <summary>
        /// Parses any unknown event.
        /// </summary>
        /// <param name="eventEnumerator">The data enumerator.</param>
        /// <param name="rawEvent">The raw event to inspect.</param>
        /// <param name="cnt">The number of extra bytes to read.</param>
        private static void ParseUnknownArguments(DataEnumerator eventEnumerator, CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN.RawEvent rawEvent, uint cnt)
        {
            // Reads cnt bytes after the handler's last consumed byte and adds them to the given
            // raw event as extra0 onward. The cursor ends on the event's last byte; with cnt 0
            // nothing is read.
            byte val;

            // for each n arguments, create the argument
            for (int i = 0; i < cnt; i++)
            {
                // move to the next byte
                val = eventEnumerator.TryGetNext();
                rawEvent.Data.Add(String.Format(System.Globalization.CultureInfo.InvariantCulture, "extra{0}", i), val.ToString());
            }
        }
    }
}
