using System;
using System.Collections.Generic;
using System.Globalization;

using CalveLin.TherapyDataContainers.DataParsing.Common;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyDataContainers.PTD.Events;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv2.AutoSV
{
    internal static class AutoSVHelpers
    {
        #region Helpers for shared between the SD400 Super Compliance Details parsers.
        /// <summary>
        /// Copy values from the source dictionary to the destination dictionary, without overwriting the same keys in the destination dict.
        /// </summary>
        /// <param name="source">The source dictionary to get keys and values from.</param>
        /// <param name="destination">The destination dictionary to merge into.</param>
        internal static void Merge(Dictionary<string, string> source, Dictionary<string, string> destination)
        {
            // A null on either side makes this a no-op rather than an error.
            if (source != null && destination != null)
            {
                foreach (KeyValuePair<string, string> setting in source)
                {
                    // Keys already in the destination win. A later merge can add keys but never
                    // replaces values.
                    if (!destination.ContainsKey(setting.Key))
                    {
                        destination.Add(setting.Key, setting.Value);
                    }
                }
            }
        }

        internal static float ParseSinglePressureValue(
            DataEnumerator eventEnumerator,
            float min,
            float max,
            float pressurescale,
            Dictionary<string, string> settings,
            string settingName)
        {
            // This reads one byte from the event stream. Callers rely on it to advance the
            // enumerator by exactly one position.
            byte pressureAdjustValue = eventEnumerator.TryGetNext();
            float pressureAdjust = ParseSinglePressureValue(pressureAdjustValue, pressurescale);
            // The setting is stored before the range check, so an out-of-range value is still
            // recorded when the exception is thrown. Dictionary.Add throws if settingName is
            // already present, so each name may be parsed only once per settings dictionary.
            settings.Add(settingName, pressureAdjust.ToString(CultureInfo.InvariantCulture));
            ValidatePressureValue(pressureAdjust, min, max);
            return pressureAdjust;
        }

        internal static float ParseSinglePressureValue(
            byte pressureValue,
            float pressurescale)
        {
            // Rounding to one decimal drops float noise from the product; with a scale of 0.1,
            // byte 123 gives 12.3 rather than a value such as 12.300001.
            float pressure = (float)Math.Round((pressureValue * pressurescale), 1);
            return pressure;
        }

        internal static bool ValidatePressureValue(float pressure, float min, float max)
        {
            bool bresult = true;

            // Both bounds are inclusive. A value equal to min or max passes.
            if (pressure < min || pressure > max)
            {
                bresult = false;
                // The exception always leaves this method, so a false return never reaches the
                // caller. Callers only ever see true or an exception.
                throw new UdfException("Bad Pressure value", UDFParserErrorType.R0024, pressure);
            }

            return bresult;
        }

        /// <summary>
        /// Limits depend on the file configuration version. Below 2, any type above 3 is rejected.
        /// At 2, DeltaStart allows up to 6 and Ramp up to 3, and other types are unchecked.
        /// Versions above 2 accept everything.
        /// </summary>
        internal static bool IsValidComfortSetting(AutosvComfortTypeCodes comfortType, int comfortSetting, int fcv)
        {
            bool bresult = true;

            if (fcv < 2
                && comfortSetting > 3)
            {
                bresult = false;
            }

            if (fcv == 2)
            {
                if (comfortType == AutosvComfortTypeCodes.DeltaStart)
                {
                    if (comfortSetting > 6)
                    {
                        bresult = false;
                    }
                }
                else if (comfortType == AutosvComfortTypeCodes.Ramp)
                {
                    if (comfortSetting > 3)
                    {
                        bresult = false;
                    }
                }
            }

            return bresult;
        }

        /// <summary>
        /// Only version 2 has its own limit. Every other version, including unexpected ones, falls
        /// back to the version 0/1 value.
        /// </summary>
        internal static float MaxPressure(int fcv)
        {
            if (fcv == 2)
            {
                return AutoSVGlobals.MAX_PRESSURE_FCV2;
            }
            else
            {
                return AutoSVGlobals.MAX_PRESSURE_FCV0_AND_FCV1;
            }
        }

        /// <summary>
        /// Like MaxPressure, every version other than 2 uses the version 0/1 scale.
        /// </summary>
        internal static float PressureScale(int fcv)
        {
            if (fcv == 2)
            {
                return AutoSVGlobals.PRESSURE_SCALE_FCV2;
            }
            else
            {
                return AutoSVGlobals.PRESSURE_SCALE_FCV0_AND_FCV1;
            }
        }

        internal static void UnpackHumidifierSettingFCV0(byte humidifierRawByte, out bool humidifierPresent, out bool humidifierNoChange, out bool bypassSystemOneHumidification, out byte udfHumidifierSetting, out byte encoreHumidifierSetting)
        {
            // HumidifierSetting has its bits come in packed like this
            // Bits 0 to 4 are the humidifier setting
            // Bit 5	Si Humid Bypass (P-Series) if humid not present and aHumidifierPresentCode is > 0
            // Bit 6	Humid no change if humid not present
            // Bit 7	Humid present
            humidifierPresent = (humidifierRawByte & 0x80) != 0;
            // Per the layout above, the no-change and bypass bits are meaningful only when the
            // humidifier is not present. They are unpacked unconditionally, and callers decide
            // whether to use them.
            humidifierNoChange = (humidifierRawByte & 0x40) != 0;
            bypassSystemOneHumidification = (humidifierRawByte & 0x20) != 0;

            // A bit of reverse engineering here:
            // the lights on the machine show NO BLINK or SOLID for each humidity value
            // rather than just the humidity level. The encore storage uses values 8-11 to
            // mean what performance therapy UDF just uses 0-3 for.
            // As of the writing of this comment, PT UDF does not have values for PRESENT NO BLINK or
            // SYMBOLOGY, so don't store that here. AutoSV unpackers can pass a true to aHumidifierPresent
            // in the therapydata constructor.
            udfHumidifierSetting = encoreHumidifierSetting = (byte)(humidifierRawByte & 0x1f);
            // A present humidifier at setting 0 is stored as 7 in the encore value only. The UDF
            // value stays 0, so the two outputs differ only in this case.
            if (humidifierPresent && (udfHumidifierSetting == 0))
            {
                encoreHumidifierSetting = 7;
            }
        }

        /// <summary>
        /// Update local timerspan variables to indicate how much time was spent above 
        /// excessive pressure levels.
        /// </summary>
        /// <param name="averageEPAP"></param>
        /// <param name="averageIPAP"></param>
        /// <param name="howLongInEffect"></param>
        /// <param name="asv4TherapySession"></param>
        /// <param name="timeAtExcessiveEPAP"></param>
        /// <param name="timeAtExcessiveIPAP"></param>
        internal static void UpdateExcessivePressureTotals(
            float averageEPAP,
            float averageIPAP,
            TimeSpan howLongInEffect,
            AutoSV4TherapyData asv4TherapySession,
            ref TimeSpan timeAtExcessiveEPAP,
            ref TimeSpan timeAtExcessiveIPAP)
        {
            // Without session data there are no settings to compare against, so nothing is added.
            if (asv4TherapySession != null)
            {
                // EPAP counts as excessive only when the allowed EPAP range is at least 3 wide and
                // the average is within 1 of the maximum. For example, Min 5 and Max 10 give a
                // range of 5, so an average of 9.2 (at least 9) adds the whole interval.
                if (((asv4TherapySession.MaxEPAPSetting - asv4TherapySession.MinEPAPSetting) >= 3)
                    && (averageEPAP >= asv4TherapySession.MaxEPAPSetting - 1))
                {
                    // Totals are ref parameters and only ever grow. The caller owns resetting them
                    // between sessions.
                    timeAtExcessiveEPAP += howLongInEffect;
                }

                // With a maximum pressure support below 3, IPAP time is never counted.
                if (asv4TherapySession.MaxPressureSupportSetting >= 3)
                {
                    // Either condition alone counts the interval. With MaxPressureSupport 8, an
                    // IPAP of 17 over an EPAP of 9 gives a support of 8, which is at least 7 and
                    // so counts. An IPAP within 1 of MaxPressureSetting also counts.
                    if (((averageIPAP - averageEPAP) >= (asv4TherapySession.MaxPressureSupportSetting - 1))
                        || (averageIPAP >= asv4TherapySession.MaxPressureSetting - 1))
                    {
                        timeAtExcessiveIPAP += howLongInEffect;
                    }
                }
            }
        }
        #endregion Helpers for shared between the SD400 Super Compliance Details parsers.
    } // end of class AutoSVHelpers

    /// <summary>
    /// This class handles parsing of the AutoSV4 SD400 Super Compliance Details.
    /// </summary>
    internal class AutoSVSuperComplianceDetailsParserFCV0andFCV1 : AutoSVSuperComplianceDetailsParserBase
    {
        #region Member and variables
        #endregion Member and variables

        #region Constructor
        /// <summary>
        /// Constructor for the parse of the AutoSV4 Super Compliance Details data record.
        /// </summary>
        /// <param name="fcv">File Configuration Version</param>
        /// <param name="eventenumerator">Enumerator over the events</param>
        /// <param name="session">The immediate parent (the session) up the data heirarchy</param>
        public AutoSVSuperComplianceDetailsParserFCV0andFCV1(byte fcv, DataEnumerator eventenumerator, TherapySession session)
        : base(fcv, eventenumerator, session)
        {
        }
        #endregion Constructor

        #region Main parsing method
        /// <summary>
        /// Parse one event entry for this data record type from the AutoSV4 Super Compliance Details record.
        /// </summary>
        /// <param name="asv4TherapySession">The AutoSV4 therapy data object we are parsing.</param>
        /// <param name="eventCode">Code of the event</param>
        /// <param name="lastSnapshotTime">2 minute snapshot time.</param>
        /// <param name="eventLoggingTimeRelativeToSessionStart">The timestamp (as a time offset from the start of therapy) of the event.</param>
        /// <param name="timeAtExcessiveEPAP">An indicator of how much time was spent at an excessively high EPAP</param>
        /// <param name="timeAtExcessiveIPAP">An indicator of how much time was spent at excessively high IPAP.</param>
        /// <remarks>For AutoSV4, snapshots are taken every 2 minutes. Parser for AutoSV3 may or may not need to use this.</remarks>
        internal override void ParseEvent(AutoSV4TherapyData asv4TherapySession,
            byte eventCode,
            ref TimeSpan lastSnapshotTime,
            ref TimeSpan eventLoggingTimeRelativeToSessionStart,
            ref TimeSpan timeAtExcessiveEPAP,
            ref TimeSpan timeAtExcessiveIPAP)
        {
            byte fcv = _fcv;

            float maxpressure = AutoSVHelpers.MaxPressure(fcv);
            float pressurescale = AutoSVHelpers.PressureScale(fcv);

            // Event codes are cast without a range check. Values outside the enum reach the
            // default branch and throw.
            AutosvFC0andFC1SuperComplianceDetailsEventCodes parsedEventCode = (AutosvFC0andFC1SuperComplianceDetailsEventCodes)eventCode;
            switch (parsedEventCode)
            {
                // FCV0 and FCV1 start here
                case AutosvFC0andFC1SuperComplianceDetailsEventCodes.Humidifierevent:
                    // The humidifier event code is accepted only for version 0. Under version 1
                    // the same code is rejected as unknown.
                    if (fcv == 0)
                    {
                        SCParseHumidifierChangeFCV0(eventLoggingTimeRelativeToSessionStart);
                        break;
                    }
                    else
                    {
                        throw new UdfException("Unknown event", UDFParserErrorType.R0010, eventCode);  // unknown event
                    }
                case AutosvFC0andFC1SuperComplianceDetailsEventCodes.EpapPressurePoint:
                    break;
                case AutosvFC0andFC1SuperComplianceDetailsEventCodes.IpapPressurePoint:
                    SCParseEpapPressurePoint(asv4TherapySession, eventLoggingTimeRelativeToSessionStart, maxpressure, pressurescale);
                    break;
                case AutosvFC0andFC1SuperComplianceDetailsEventCodes.SNOREPulse:
                    SCParsePressurePulse(eventLoggingTimeRelativeToSessionStart);
                    break;
                case AutosvFC0andFC1SuperComplianceDetailsEventCodes.TimedBreathEvent:
                    ParseTimedBreath(eventLoggingTimeRelativeToSessionStart);
                    break;
                case AutosvFC0andFC1SuperComplianceDetailsEventCodes.ObstructiveApnea:
                    ParseOAApnea(eventLoggingTimeRelativeToSessionStart);
                    break;
                case AutosvFC0andFC1SuperComplianceDetailsEventCodes.CentralApnea:
                    ParseCAApnea(eventLoggingTimeRelativeToSessionStart);
                    break;
                case AutosvFC0andFC1SuperComplianceDetailsEventCodes.Hypopnea:
                    ParseHypopnea(eventLoggingTimeRelativeToSessionStart);
                    break;
                case AutosvFC0andFC1SuperComplianceDetailsEventCodes.Llah:
                    // Obsolete
                    ParseLLAHButSkipEvent();
                    break;
                case AutosvFC0andFC1SuperComplianceDetailsEventCodes.FlowLimitation:
                    ParseFlowLimitation(eventLoggingTimeRelativeToSessionStart);
                    break;
                case AutosvFC0andFC1SuperComplianceDetailsEventCodes.ExcessiveSnore:
                    ParseExcessiveSnore(eventLoggingTimeRelativeToSessionStart);
                    break;
                case AutosvFC0andFC1SuperComplianceDetailsEventCodes.PeriodicBreathing:
                    ParsePeriodicBreathing(eventLoggingTimeRelativeToSessionStart);
                    break;
                case AutosvFC0andFC1SuperComplianceDetailsEventCodes.LargeLeak:
                    ParseLargeLeak(eventLoggingTimeRelativeToSessionStart);
                    break;
                case AutosvFC0andFC1SuperComplianceDetailsEventCodes.CompositeRecord:
                    // The snapshot handler updates lastSnapshotTime and the excessive-pressure
                    // totals through the ref parameters.
                    Parse2MinSnapshot(_session, ref timeAtExcessiveEPAP, ref timeAtExcessiveIPAP, fcv, asv4TherapySession, eventLoggingTimeRelativeToSessionStart, ref lastSnapshotTime);
                    break;

                default:
                    throw new UdfException("Unknown event", UDFParserErrorType.R0010, eventCode);  // unknown event
            }

            // This check runs after the event has been parsed, so anything the handler added to
            // the session is already applied when the exception is thrown. The boundary is
            // inclusive: an event exactly at the session duration is accepted.
            if (eventLoggingTimeRelativeToSessionStart > _session.Duration)
            {
                throw new UdfException("Event's timestamp puts it outside the session", UDFParserErrorType.R0029, eventCode);    // event's timestamp puts it outside the session
            }
        }
        #endregion Main parsing method
    }

    /// <summary>
    /// This class handles parsing of the AutoSV4 SD400 Super Compliance Details.
    /// </summary>
    internal class AutoSVSuperComplianceDetailsParserFCV2 : AutoSVSuperComplianceDetailsParserBase
    {
        #region Member and variables
        #endregion Member and variables

        #region Constructor
        /// <summary>
        /// Constructor for the parse of the AutoSV4 Super Compliance Details data record.
        /// </summary>
        /// <param name="fcv">File Configuration Version</param>
        /// <param name="eventenumerator">Enumerator over the events</param>
        /// <param name="session">The immediate parent (the session) up the data heirarchy</param>
        public AutoSVSuperComplianceDetailsParserFCV2(byte fcv, DataEnumerator eventenumerator, TherapySession session)
        : base(fcv, eventenumerator, session)
        {
        }
        #endregion Constructor

        #region Main parsing method
        /// <summary>
        /// Parse one event entry for this data record type from the AutoSV4 Super Compliance Details record.
        /// </summary>
        /// <param name="asv4TherapySession">The AutoSV4 therapy data object we are parsing.</param>
        /// <param name="eventCode">Code of the event</param>
        /// <param name="lastSnapshotTime">2 minute snapshot time.</param>
        /// <param name="eventLoggingTimeRelativeToSessionStart">The timestamp (as a time offset from the start of therapy) of the event.</param>
        /// <param name="timeAtExcessiveEPAP">An indicator of how much time was spent at an excessively high EPAP</param>
        /// <param name="timeAtExcessiveIPAP">An indicator of how much time was spent at excessively high IPAP.</param>
        /// <remarks>For AutoSV4, snapshots are taken every 2 minutes. Parser for AutoSV3 may or may not need to use this.</remarks>
        internal override void ParseEvent(AutoSV4TherapyData asv4TherapySession,
            byte eventCode,
            ref TimeSpan lastSnapshotTime,
            ref TimeSpan eventLoggingTimeRelativeToSessionStart,
            ref TimeSpan timeAtExcessiveEPAP,
            ref TimeSpan timeAtExcessiveIPAP)
        {
            byte fcv = _fcv;

            float maxpressure = AutoSVHelpers.MaxPressure(fcv);
            float pressurescale = AutoSVHelpers.PressureScale(fcv);

            // Version 2 uses its own code table, which splits hypopnea into obstructive and
            // central kinds.
            AutosvFC2SuperComplianceDetailsEventCodes parsedEventCode = (AutosvFC2SuperComplianceDetailsEventCodes)eventCode;
            switch (parsedEventCode)
            {
                // FCV2 starts here
                case AutosvFC2SuperComplianceDetailsEventCodes.Humidifierevent:
                // Under version 2 the humidifier code shares this branch, so nothing is read for
                // it here.
                case AutosvFC2SuperComplianceDetailsEventCodes.EpapPressurePoint:
                    break;
                case AutosvFC2SuperComplianceDetailsEventCodes.IpapPressurePoint:
                    SCParseEpapPressurePoint(asv4TherapySession, eventLoggingTimeRelativeToSessionStart, maxpressure, pressurescale);
                    break;
                case AutosvFC2SuperComplianceDetailsEventCodes.SNOREPulse:
                    SCParsePressurePulse(eventLoggingTimeRelativeToSessionStart);
                    break;
                case AutosvFC2SuperComplianceDetailsEventCodes.TimedBreathEvent:
                    ParseTimedBreath(eventLoggingTimeRelativeToSessionStart);
                    break;
                case AutosvFC2SuperComplianceDetailsEventCodes.ObstructiveApnea:
                    ParseOAApnea(eventLoggingTimeRelativeToSessionStart);
                    break;
                case AutosvFC2SuperComplianceDetailsEventCodes.CentralApnea:
                    ParseCAApnea(eventLoggingTimeRelativeToSessionStart);
                    break;
                case AutosvFC2SuperComplianceDetailsEventCodes.OAhypopnea:
                    ParseOAHypopnea(eventLoggingTimeRelativeToSessionStart);
                    break;
                case AutosvFC2SuperComplianceDetailsEventCodes.Choypopnea:
                    ParseCAHypopnea(eventLoggingTimeRelativeToSessionStart);
                    break;
                case AutosvFC2SuperComplianceDetailsEventCodes.Llah:
                    // Unlike versions 0 and 1, where this event is read and discarded, version 2
                    // records it with its timestamp.
                    ParseLLAH(eventLoggingTimeRelativeToSessionStart);
                    break;
                case AutosvFC2SuperComplianceDetailsEventCodes.FlowLimitation:
                    ParseFlowLimitation(eventLoggingTimeRelativeToSessionStart);
                    break;
                case AutosvFC2SuperComplianceDetailsEventCodes.ExcessiveSnore:
                    ParseExcessiveSnore(eventLoggingTimeRelativeToSessionStart);
                    break;
                case AutosvFC2SuperComplianceDetailsEventCodes.PeriodicBreathing:
                    ParsePeriodicBreathing(eventLoggingTimeRelativeToSessionStart);
                    break;
                case AutosvFC2SuperComplianceDetailsEventCodes.LargeLeak:
                    ParseLargeLeak(eventLoggingTimeRelativeToSessionStart);
                    break;
                case AutosvFC2SuperComplianceDetailsEventCodes.CompositeRecord:
                    Parse2MinSnapshot(_session, ref timeAtExcessiveEPAP, ref timeAtExcessiveIPAP, fcv, asv4TherapySession, eventLoggingTimeRelativeToSessionStart, ref lastSnapshotTime);
                    break;

                default:
                    throw new UdfException("Unknown event", UDFParserErrorType.R0010, eventCode);  // unknown event
            }

            // As in the version 0/1 parser, the timestamp is checked only after the event has been
            // handled.
            if (eventLoggingTimeRelativeToSessionStart > _session.Duration)
            {
                throw new UdfException("Event's timestamp puts it outside the session", UDFParserErrorType.R0029, eventCode);    // event's timestamp puts it outside the session
            }
        }
        #endregion Main parsing method
    }

    /// <summary>
    /// This carries the running totals and collected events out of a parse pass.
    /// </summary>
    internal class AutoSVSuperComplianceDetailsParserResult
    {
        #region Properties
        internal TimeSpan TimeAtExcessiveEPAP { get; set; }
        internal TimeSpan TimeAtExcessiveIPAP { get; set; }
        internal TimeSpan EventLoggingTimeRelativeToSessionStart { get; set; }
        internal List<RawEvent> RawEvents { get; set; }
        internal IList<DeviceEvent> EventLog { get; set; }
        #endregion Properties

        #region Constructor

        /// <summary>
        /// Both lists start empty and non-null, so callers can add to them without checking.
        /// </summary>
        internal AutoSVSuperComplianceDetailsParserResult()
        {
            RawEvents = new List<RawEvent>();
            EventLog = new List<DeviceEvent>();
        }
        #endregion Constructor
    }
}
