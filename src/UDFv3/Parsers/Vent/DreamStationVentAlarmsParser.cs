/*
 * Decodes the payload of a ventilator alarms set-configuration request into a RawEvent whose Data
 * maps alarm names to display strings. ParseAlarmsPacket walks the payload as a series of records,
 * each a setting ID byte, a size byte and value bytes. ParseAlarmSettings routes each ID to a
 * per-alarm parser, which reads the size and one value byte, checks the value and stores its text.
 * Declared bytes beyond the one expected are captured as hex by HandleUnparsedExtraBytesInSetting,
 * and that leftover data sets a flag which travels back up to the event. Duplicate settings and
 * out-of-range values throw UdfException, so no event is returned for such a payload.
 */
namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv3.Parsers.Vent
{
    using System.Globalization;
    using System.Collections.Generic;
    using System.Text;

    using CalveLin.TherapyDataContainers.DataParsing.Common;
    using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
    using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFVent;
    using CalveLin.TherapyDataContainers.Exception;

    using Log = Encore.Logger.Log;

    /// <summary>
    /// Class to handle parsing the Vent Alarms Set Configuration request packets
    /// </summary>
    internal static class DreamStationVentAlarmsParser
    {      

        #region Methods

        /// <summary>
        /// Parses an alarms packet.
        /// </summary>
        /// <param name="eventEnumerator">Enumerator that contains the event UDF</param>
        /// <param name="hasUnparsedUDF">Indicates if the packet contains UDF that was not parsed.</param>
        /// <returns>The parsed vent alarm settings within a RawEvent container.</returns>
        internal static RawEvent ParseAlarmsPacket(DataEnumerator eventEnumerator, out bool hasUnparsedUDF)
        {
            // Only a starting value; each loop pass overwrites it with the record's first byte.
            int currentSettingID = -1;
            hasUnparsedUDF = false;

            RawEvent rxEvent = new RawEvent("Alarms");

            // Each MoveNext is taken as landing on a record's setting ID byte; the called parser
            // then consumes that record's size and value bytes with TryGetNext. The loop relies on
            // every branch reading exactly the bytes its record declares, so that the next
            // MoveNext reaches the following record's ID.
            while (eventEnumerator.MoveNext())
            {
                currentSettingID = eventEnumerator.CurrentByte;

                ParseAlarmSettings(eventEnumerator, ref hasUnparsedUDF, rxEvent, currentSettingID);
            }

            // Alarms absent from the payload are reported as OFF, so a returned event carries all
            // four alarm keys; an empty payload yields four OFF entries plus the flag below.
            if (!rxEvent.Data.ContainsKey("ApneaAlarmSetting"))
            {
                rxEvent.Data.Add("ApneaAlarmSetting", "OFF");
            }

            if (!rxEvent.Data.ContainsKey("LowMinuteVentilationAlarmSetting"))
            {
                rxEvent.Data.Add("LowMinuteVentilationAlarmSetting", "OFF");
            }

            if (!rxEvent.Data.ContainsKey("PatientDisconnectAlarmSetting"))
            {
                rxEvent.Data.Add("PatientDisconnectAlarmSetting", "OFF");
            }

            if (!rxEvent.Data.ContainsKey("LowTidalVolumeAlarmSetting"))
            {
                rxEvent.Data.Add("LowTidalVolumeAlarmSetting", "OFF");
            }

            // Stored as the invariant text "True" or "False"; it becomes true when any record had
            // an unknown ID or a declared size other than the expected one.
            rxEvent.Data.Add("AlarmsHasUnParsedData", hasUnparsedUDF.ToString(CultureInfo.InvariantCulture));

            return rxEvent;
        }

        /// <summary>
        /// Dispatches one record to the parser for its setting ID and folds that parser's
        /// leftover-data result into hasUnparsedUDF. The ref flag is only ever set to true here,
        /// never cleared, so one irregular record marks the whole packet.
        /// </summary>
        internal static void ParseAlarmSettings(DataEnumerator eventEnumerator, ref bool hasUnparsedUDF, RawEvent ev, int settingID)
        {
            bool hasPossiblyValidUnparsableData = false;


            switch (settingID)
            {
                case (int)DreamStationAlarm.VentSetAlarmCmd.AlarmAPNEA_ALARM:
                    ParseApneaAlarm(eventEnumerator, ev.Data, out hasPossiblyValidUnparsableData);
                    break;
                case (int)DreamStationAlarm.VentSetAlarmCmd.AlarmLOW_MIN_VENT_ALARM:
                    ParseLowMinuteVentilationAlarm(eventEnumerator, ev.Data, out hasPossiblyValidUnparsableData);
                    break;
                case (int)DreamStationAlarm.VentSetAlarmCmd.AlarmPAT_DISCONNECT_ALARM:
                    ParsePatientDisconnectAlarm(eventEnumerator, ev.Data, out hasPossiblyValidUnparsableData);
                    break;
                case (int)DreamStationAlarm.VentSetAlarmCmd.AlarmLOW_TIDAL_VOL_ALARM:
                    ParseLowTidalVolumeAlarm(eventEnumerator, ev.Data, out hasPossiblyValidUnparsableData);
                    break;

                // Unknown IDs are not rejected. The size byte says how many value bytes follow,
                // and these are copied as hex with no separator, e.g. size 2 with bytes 0x01 and
                // 0xFF gives "0x010xFF". Reading them all keeps the enumerator on the record
                // boundary.
                default:
                    string unknownSettingIDDesc = string.Format("Unknown SettingID {0}", settingID);

                    int size = eventEnumerator.TryGetNext();
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < size; i++)
                    {
                        byte tmp = eventEnumerator.TryGetNext();
                        sb.Append("0x" + tmp.ToString("X2"));
                    }
                    // A repeated unknown ID keeps its first value; the later bytes are still
                    // consumed, but only a warning is logged.
                    if (!ev.Data.ContainsKey(unknownSettingIDDesc))
                    {
                        ev.Data.Add(unknownSettingIDDesc, sb.ToString());
                    }
                    else
                    {
                        Log.LogWarn(string.Format("The {0} set configuration packet has the setting ID {1} entered multiple times.", "Alarms", settingID), typeof(DreamStationVentAlarmsParser));
                    }
                    
                    hasUnparsedUDF = true;
                    break;
            }


            // The per-alarm parsers report extra declared bytes through this out flag, not through
            // the ref parameter, so it is merged here.
            if (hasPossiblyValidUnparsableData)
            {
                hasUnparsedUDF = true;
            }
        }

        #endregion

        /// <summary>
        /// Support methods
        /// </summary>
        #region Support methods

        private static void ParseApneaAlarm(DataEnumerator eventEnumerator, Dictionary<string, string> settings, out bool hasPossiblyValidUnparsableData)
        {
            // Checked before any byte is read, so a second apnea record aborts the whole packet
            // with an exception.
            const string FieldDescription = "ApneaAlarmSetting";

            if (settings.ContainsKey(FieldDescription))
            {
                throw new UdfException("Duplicate Apnea Alarm Setting", UDFParserErrorType.DreamStationSetVentConfigApneaAlarm);
            }

            hasPossiblyValidUnparsableData = false;
            const int ExpectedApneaAlarmSettingSize = 1;

            // Declared size of the record; the single value byte below is read whatever this says.
            int settingSize = eventEnumerator.TryGetNext();

            byte apnea = eventEnumerator.TryGetNext();
            // The raw value counts 10-second steps: 3 gives "30 sec" and 0 gives "OFF". Only 0 to
            // 4, up to 40 sec, pass the check below.
            int apneaAlarmValueInSeconds = apnea * 10;

            settings.Add(
                FieldDescription,
                (apneaAlarmValueInSeconds == 0) ? "OFF" : apneaAlarmValueInSeconds.ToString(CultureInfo.InvariantCulture) + " sec");

            if (apnea > 4)
            {
                throw new UdfException("Bad Apnea Alarm value", UDFParserErrorType.DreamStationSetVentConfigApneaAlarm, apnea);
            }

            // A size above 1 means more bytes belong to this record; they are read off so that
            // none of them is later taken as a setting ID. A size of 0 gives a negative count, so
            // nothing more is read.
            if (settingSize != ExpectedApneaAlarmSettingSize)
            {
                HandleUnparsedExtraBytesInSetting(
                    eventEnumerator, (int)DreamStationAlarm.VentSetAlarmCmd.AlarmAPNEA_ALARM, settings, FieldDescription, settingSize, ExpectedApneaAlarmSettingSize);

                hasPossiblyValidUnparsableData = true;
            }
           
         }
         
        /// <summary>
        /// Accepts one value from 0 to 99, stored as its decimal text (12 gives "12") or as "OFF"
        /// for 0. Here the range is checked before the value is stored.
        /// </summary>
        private static void ParseLowMinuteVentilationAlarm(DataEnumerator eventEnumerator, Dictionary<string, string> settings, out bool hasPossiblyValidUnparsableData)
        {
            const string FieldDescription = "LowMinuteVentilationAlarmSetting";

            if (settings.ContainsKey(FieldDescription))
            {
                throw new UdfException("Duplicate Low Minute Ventilation Alarm Setting", UDFParserErrorType.DreamStationSetVentConfigLowMinuteVentilationAlarm);
            }

            hasPossiblyValidUnparsableData = false;
            const int ExpectedLowMinuteVentilationAlarmSettingSize = 1;

            int settingSize = eventEnumerator.TryGetNext();

            byte alarmValue = eventEnumerator.TryGetNext();

            if (alarmValue > 99)
            {
                throw new UdfException("Bad Low Minute Ventilation Alarm value", UDFParserErrorType.DreamStationSetVentConfigLowMinuteVentilationAlarm, alarmValue);
            }

            settings.Add(
                    FieldDescription, 
                    (alarmValue == 0) ? "OFF" : alarmValue.ToString(CultureInfo.InvariantCulture));

            // Same extra-byte handling as the apnea setting: surplus bytes are read and recorded,
            // and the flag is raised.
            if (settingSize != ExpectedLowMinuteVentilationAlarmSettingSize)
            {
                HandleUnparsedExtraBytesInSetting(
                    eventEnumerator, (int)DreamStationAlarm.VentSetAlarmCmd.AlarmLOW_MIN_VENT_ALARM, settings, FieldDescription, settingSize, ExpectedLowMinuteVentilationAlarmSettingSize);

                hasPossiblyValidUnparsableData = true;
            }

        }

        /// <summary>
        /// Maps the value 0, 1 or 2 to "OFF", "15 sec" or "60 sec"; any other value throws before
        /// anything is stored.
        /// </summary>
        private static void ParsePatientDisconnectAlarm(DataEnumerator eventEnumerator, Dictionary<string, string> settings, out bool hasPossiblyValidUnparsableData)
        {
            const string FieldDescription = "PatientDisconnectAlarmSetting";

            if (settings.ContainsKey(FieldDescription))
            {
                throw new UdfException("Duplicate Patient Disconnect Alarm Setting", UDFParserErrorType.DreamStationSetVentConfigPatientDisconnectAlarm);
            }

            hasPossiblyValidUnparsableData = false;
            const int ExpectedPatientDisconnectAlarmSettingSize = 1;

            int settingSize = eventEnumerator.TryGetNext();

            byte alarmValue = eventEnumerator.TryGetNext();

            switch (alarmValue)
            {
                case 0:// PAT_DISCONNECT_OFF/Bad CRC:   
                    {
                        settings.Add(FieldDescription, "OFF");
                        break;
                    }
                case 1:// PAT_DISCONNECT_15_SECONDS:
                    {
                        settings.Add(FieldDescription, "15 sec");
                        break;
                    }
                case 2:// PAT_DISCONNECT_60_SECONDS:
                    {
                        settings.Add(FieldDescription, "60 sec");
                        break;
                    }
                default:
                    {
                        throw new UdfException("Bad Patient Disconnect Alarm value", UDFParserErrorType.DreamStationSetVentConfigPatientDisconnectAlarm, alarmValue);
                    }
            }

            if (settingSize != ExpectedPatientDisconnectAlarmSettingSize)
            {
                HandleUnparsedExtraBytesInSetting(
                    eventEnumerator, (int)DreamStationAlarm.VentSetAlarmCmd.AlarmPAT_DISCONNECT_ALARM, settings, FieldDescription, settingSize, ExpectedPatientDisconnectAlarmSettingSize);

                hasPossiblyValidUnparsableData = true;
            }
        }

        /// <summary>
        /// Maps 0 to "OFF" and 1 to "ON"; other values throw. The duplicate check and the size
        /// handling match the other alarm parsers.
        /// </summary>
        private static void ParseLowTidalVolumeAlarm(DataEnumerator eventEnumerator, Dictionary<string, string> settings, out bool hasPossiblyValidUnparsableData)
        {
            const string FieldDescription = "LowTidalVolumeAlarmSetting";

            if (settings.ContainsKey(FieldDescription))
            {
                throw new UdfException("Duplicate Low Tidal Volume Alarm Setting", UDFParserErrorType.DreamStationSetVentConfigLowTidalVolumeAlarm);
            }

            hasPossiblyValidUnparsableData = false;
            const int ExpectedLowTidalVolumeAlarmSettingSize = 1;

            int settingSize = eventEnumerator.TryGetNext();

            byte alarmValue = eventEnumerator.TryGetNext();

            switch (alarmValue)
            {
                case 0:// LOW_TIDAL_VOL_OFF:   
                    {
                        settings.Add(FieldDescription, "OFF");
                        break;
                    }
                case 1:// LOW_TIDAL_VOL_ON:
                    {
                        settings.Add(FieldDescription, "ON");
                        break;
                    }
                default:
                    {
                        throw new UdfException("Bad Low Tidal Volume Alarm value", UDFParserErrorType.DreamStationSetVentConfigLowTidalVolumeAlarm, alarmValue);
                    }
            }

            if (settingSize != ExpectedLowTidalVolumeAlarmSettingSize)
            {
                HandleUnparsedExtraBytesInSetting(
                    eventEnumerator, (int)DreamStationAlarm.VentSetAlarmCmd.AlarmLOW_TIDAL_VOL_ALARM, settings, FieldDescription, settingSize, ExpectedLowTidalVolumeAlarmSettingSize);

                hasPossiblyValidUnparsableData = true;
            }
        }

        /// <summary>
        /// Consumes settingSize minus expectedSettingSize further bytes and records them as
        /// concatenated hex under "Unparsed Data For " plus the field name; e.g. size 3 with 1
        /// expected reads two bytes. Each caller's duplicate check runs first, so this key is added
        /// at most once per field per event. The warning is logged against the
        /// BaseUDFV3PrescriptionParser type.
        /// </summary>
        private static void HandleUnparsedExtraBytesInSetting(DataEnumerator eventEnumerator, int settingID, Dictionary<string, string> settings, string rxDesc, int settingSize, int expectedSettingSize)
        {
            int extraBytes = settingSize - expectedSettingSize;
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < extraBytes; i++)
            {
                byte tmp = eventEnumerator.TryGetNext();
                sb.Append("0x" + tmp.ToString("X2"));
            }

            settings.Add(
                string.Format("Unparsed Data For {0}", rxDesc),
                sb.ToString());

            Log.LogWarn(
                string.Format(
                "Unexpected Pressure Setting {0} ID {1} size. Expected {2} Actual {3}",
                rxDesc,
                settingID,
                expectedSettingSize,
                settingSize.ToString(CultureInfo.InvariantCulture)),
                typeof(BaseUDFV3PrescriptionParser));
        }

        /// <summary>
        /// Stores a single byte as hex under a key built from the setting ID and byte index, then
        /// logs a warning naming the field description and setting ID.
        /// </summary>
        private static void HandleUnparsedDataInByte(byte data, int settingID, Dictionary<string, string> settings, string rxDesc, int bytenum)
        {
            settings.Add(
                string.Format("Unparsed Data for {0} in byte {1}", settingID, bytenum),
                "0x" + data.ToString("X2"));

            Log.LogWarn(
                string.Format(
                "{0} SettingID {1} has more data than we can parse.",
                rxDesc,
                settingID.ToString(CultureInfo.InvariantCulture)),
                typeof(BaseUDFV3PrescriptionParser));
        }

        #endregion
    }
}
