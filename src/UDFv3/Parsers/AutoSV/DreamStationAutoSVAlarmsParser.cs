using System.Collections.Generic;
using System.Globalization;
using Encore.Logger;
using CalveLin.TherapyDataContainers.DataParsing.Common;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
using CalveLin.TherapyDataContainers.Exception;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv3.Parsers.AutoSV
{
    /// <summary>
    /// Parser for the alarm event information present in UDFv3 packets.
    /// </summary>
    internal static class DreamStationAutoSVAlarmsParser
    {
        /// <summary>
        /// Reads setting records until the payload is used up; each record is an id byte, a size
        /// byte, then size bytes of value. Apnea, low minute ventilation and patient disconnect
        /// must each appear exactly once.
        /// </summary>
        internal static RawEvent ParseAlarmsPacket(DataEnumerator eventEnumerator,
            out bool hasUnparsedUDF)
        {
            int settingID = -1;
            hasUnparsedUDF = false;

            RawEvent ev = new RawEvent("Alarms");

            // MoveNext consumes the id byte, so each setting parser starts at the size byte.
            while (eventEnumerator.MoveNext())
            {
                settingID = eventEnumerator.CurrentByte;
                ParseAlarmSettings(
                    eventEnumerator,
                    ref hasUnparsedUDF,
                    ev,
                    settingID);
            }

            // minimum set of alarms required
            if (!ev.Data.ContainsKey("ApneaAlarmSetting") ||
                !ev.Data.ContainsKey("LowMinuteVentilationAlarmSetting") ||
                !ev.Data.ContainsKey("PatientDisconnectAlarmSetting"))
            {
                // All three known settings are required; an alarms packet missing any of them is
                // rejected as a whole.
                throw new UdfException("Malformed Alarms Settings",
                    UDFParserErrorType.AlarmParseErr);
            }

            // inform eyeview we should watch out for unknown settings.
            ev.Data.Add("AlarmsHasUnParsedData", hasUnparsedUDF.ToString(CultureInfo.InvariantCulture));

            return ev;
        }

        /// <summary>
        /// Adds one setting to the event and leaves the enumerator on the last byte of that
        /// setting, so the next MoveNext lands on the next id.
        /// </summary>
        internal static void ParseAlarmSettings(DataEnumerator eventEnumerator,
            ref bool hasUnparsedUDF, RawEvent ev, int settingID)
        {
            bool hasPossiblyValidUnparsableData = false;
            // The cast does no range check, so an id outside the enum simply goes to the default
            // branch.
            switch ((UDFv3SetAlarmSettingType)settingID)
            {
                case UDFv3SetAlarmSettingType.ApneaAlarm:
                    ParseApneaAlarm(eventEnumerator, ev.Data,
                        out hasPossiblyValidUnparsableData);
                    break;
                case UDFv3SetAlarmSettingType.LowMinuteVentilationAlarm:
                    ParseLowMinuteVentilationAlarm(eventEnumerator, ev.Data,
                        out hasPossiblyValidUnparsableData);
                    break;
                case UDFv3SetAlarmSettingType.PatientDisconnectAlarm:
                    ParsePatientDisconnectAlarm(eventEnumerator, ev.Data,
                        out hasPossiblyValidUnparsableData);
                    break;
                // Unknown ids are skipped by their declared size so parsing can continue past
                // settings added by newer firmware.
                default:
                    // unparsed UDF, move past the setting
                    string alarmKey = string.Format("Unknown SettingID {0}", settingID);
                    int size = eventEnumerator.TryGetNext();
                    eventEnumerator.TryMove(size);
                    // A repeated unknown id is only warned about, unlike a repeated known alarm,
                    // which throws.
                    if (!ev.Data.ContainsKey(alarmKey))
                    {
                        ev.Data.Add(alarmKey, settingID.ToString(CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        // more than 1 of the same alarm ID on a set config packet is invalid
                        Log.LogWarn(
                            string.Format(
                                "The Alarms set configuration packet has the " +
                                "setting ID {0} entered multiple times.", settingID),
                            typeof(DreamStationAutoSVAlarmsParser));
                    }

                    hasUnparsedUDF = true;
                    break;
            }

            // A known setting with a wrong size also marks the packet as partly unparsed.
            if (hasPossiblyValidUnparsableData)
            {
                hasUnparsedUDF = true;
            }
        }

        /// <summary>
        /// A duplicate throws before any byte is read, so the enumerator position no longer matters
        /// once it fails.
        /// </summary>
        private static void ParseApneaAlarm(DataEnumerator eventEnumerator,
            Dictionary<string, string> settings, out bool hasPossiblyValidUnparsableData)
        {
            if (settings.ContainsKey("ApneaAlarmSetting"))
            {
                throw new UdfException("Duplicate Apnea Alarm Setting",
                    UDFParserErrorType.ApneaAlarmParseErr);
            }

            hasPossiblyValidUnparsableData = false;

            // no need to byte align due to the settings starting on even boundaries.
            int size = eventEnumerator.TryGetNext();
            // Only the first value byte is read; any extra bytes are skipped further down,
            // according to size.
            byte alarmTime = eventEnumerator.TryGetNext();

            // the time in the packet is in units of 10 seconds so multiply the value by 10 to 
            // put into terms user will see (i.e a value of 1 = 10 seconds and 4 = 40 sec)
            int alarmValueInSeconds = alarmTime * 10;

            // a value of zero is OFF.
            settings.Add("ApneaAlarmSetting",
                alarmValueInSeconds == 0 ? "OFF" :
                    (alarmValueInSeconds.ToString(CultureInfo.InvariantCulture) + (" sec")));

            // The value is added before the range check, so a bad value throws after the
            // dictionary has changed. Example: a raw 4 gives "40 sec" and is the largest allowed;
            // a raw 5 throws.
            if (alarmTime > (int)UDFv3SetAlarmSettingApneaTime.Seconds_40)
            {
                throw new UdfException("Bad Apnea Alarm value",
                    UDFParserErrorType.ApneaAlarmParseErr, alarmTime);
            }

            // The first value byte has been read already, so size - 1 bytes remain. Example: size
            // 3 skips 2 more.
            if (size != 1)
            {
                // bad UDF data, move past the setting so we know where to start looking
                // for a settingID in the next iteration
                eventEnumerator.TryMove(size - 1);
                hasPossiblyValidUnparsableData = true;
                Log.LogWarn(
                        string.Format(
                            "Unexpected Apnea Alarm Setting, ID: {0} size: Expected {1} " +
                            "Actual {2}",
                            UDFv3SetAlarmSettingType.ApneaAlarm.GetHashCode(),
                            1.ToString(CultureInfo.InvariantCulture),
                            size.ToString(CultureInfo.InvariantCulture)),
                        typeof(DreamStationAutoSVAlarmsParser));
            }
        }

        /// <summary>
        /// Range is 0 to 99, with 0 shown as OFF; the check comes before the add, so a bad value
        /// never enters the dictionary.
        /// </summary>
        private static void ParseLowMinuteVentilationAlarm(DataEnumerator eventEnumerator,
            Dictionary<string, string> settings, out bool hasPossiblyValidUnparsableData)
        {
            if (settings.ContainsKey("LowMinuteVentilationAlarmSetting"))
            {
                throw new UdfException("Duplicate Low Minute Ventilation Alarm Setting",
                    UDFParserErrorType.LowMinuteVentilationAlarmParseErr);
            }

            hasPossiblyValidUnparsableData = false;

            // no need to byte align due to the settings starting on even boundaries.
            int size = eventEnumerator.TryGetNext();
            byte ventValue = eventEnumerator.TryGetNext();

            // check the range, 99 is the maximum
            if (ventValue > 99)
            {
                throw new UdfException("Bad Low Minute Ventilation Alarm value",
                    UDFParserErrorType.LowMinuteVentilationAlarmParseErr, ventValue);
            }

            // a value of zero is OFF.
            settings.Add("LowMinuteVentilationAlarmSetting",
                ventValue == 0 ? "OFF" : ventValue.ToString(CultureInfo.InvariantCulture));

            // The same size rule as for apnea: the first value byte has been read, so size - 1
            // extra bytes are skipped.
            if (size != 1)
            {
                // bad UDF data, move past the setting so we know where to start looking
                // for a settingID in the next iteration
                eventEnumerator.TryMove(size - 1);
                hasPossiblyValidUnparsableData = true;
                Log.LogWarn(
                        string.Format(
                            "Unexpected Low Minute Ventilation Alarm Setting, ID: {0} size: " +
                            "Expected {1} Actual {2}",
                            UDFv3SetAlarmSettingType.LowMinuteVentilationAlarm.GetHashCode(),
                            1.ToString(CultureInfo.InvariantCulture),
                            size.ToString(CultureInfo.InvariantCulture)),
                        typeof(DreamStationAutoSVAlarmsParser));
            }
        }

        private static void ParsePatientDisconnectAlarm(DataEnumerator eventEnumerator,
            Dictionary<string, string> settings, out bool hasPossiblyValidUnparsableData)
        {
            if (settings.ContainsKey("PatientDisconnectAlarmSetting"))
            {
                throw new UdfException("Duplicate Patient Disconnect Alarm Setting",
                    UDFParserErrorType.PatientDisconnectAlarmParseErr);
            }

            hasPossiblyValidUnparsableData = false;

            // no need to byte align due to the settings starting on even boundaries.
            int size = eventEnumerator.TryGetNext();
            byte alarmTime = eventEnumerator.TryGetNext();

            // Only the Off, 15 and 60 second codes are accepted; any other byte throws before the
            // size is checked.
            switch ((UDFv3SetAlarmSettingPatientDisconnectTime)alarmTime)
            {
                case UDFv3SetAlarmSettingPatientDisconnectTime.Off:
                    settings.Add("PatientDisconnectAlarmSetting", "OFF");
                    break;
                case UDFv3SetAlarmSettingPatientDisconnectTime.Seconds_15:
                    settings.Add("PatientDisconnectAlarmSetting", "15 sec");
                    break;
                case UDFv3SetAlarmSettingPatientDisconnectTime.Seconds_60:
                    settings.Add("PatientDisconnectAlarmSetting", "60 sec");
                    break;
                default:
                    throw new UdfException(
                            "Bad Patient Disconnect Alarm value",
                            UDFParserErrorType.PatientDisconnectAlarmParseErr, alarmTime);
            }

            // The same skip of size - 1 bytes keeps the next id read in step with the data.
            if (size != 1)
            {
                // bad UDF data, move past the setting so we know where to start looking
                // for a settingID in the next iteration
                eventEnumerator.TryMove(size - 1);
                hasPossiblyValidUnparsableData = true;
                Log.LogWarn(
                        string.Format(
                            "Unexpected Patient Disconnect Alarm Setting, ID: {0} size: " +
                            "Expected {1} Actual {2}",
                            UDFv3SetAlarmSettingType.PatientDisconnectAlarm.GetHashCode(),
                            1.ToString(CultureInfo.InvariantCulture),
                            size.ToString(CultureInfo.InvariantCulture)),
                        typeof(DreamStationAutoSVAlarmsParser));
            }
        }
    }
}
