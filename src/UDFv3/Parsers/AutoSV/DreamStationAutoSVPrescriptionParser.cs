/*
 * Decodes the prescription-settings packet of an AutoSV device one setting at a time, validating
 * each value and recording it as readable text in the raw event's Data dictionary and as
 * SettingsChangeEvent records. ParseSetting is called once per setting ID; it picks a per-setting
 * parser, which reads a length byte and then the payload from the shared DataEnumerator, so each
 * parser must consume exactly its setting's bytes for the next call to start in the right place.
 * Therapy mode, mode variant and pressure settings must arrive in that order, checked through
 * lastSettingID. Parsed pressures, breath rate and comfort level are then pushed to the summary
 * builder and the session's AutoSV therapy data, and ValidateSettings afterwards checks that all
 * five pressure keys were recorded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Encore.Logger;
using CalveLin.TherapyDataContainers;
using CalveLin.TherapyDataContainers.DataParsing.Common;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyDataContainers.PTD.Events;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv3.Parsers.AutoSV {

    /// <summary>
    /// Prescription Parser for AutoSV devices
    /// </summary>
    internal class DreamStationAutoSVPrescriptionParser : BaseUDFV3PrescriptionParser {

        /// <summary>
        /// Dispatches one setting by its ID and returns that same ID, the kind of value the order
        /// checks read back from lastSettingID. Every per-setting parser here is passed false for
        /// its own isSetConfig, so range checks and event creation always run; this method's
        /// isSetConfig only decides whether statistics reach the summary builder. Any size mismatch
        /// or unknown ID sets RxMayHaveUnparsedUDF, which is never cleared here.
        /// </summary>
        internal override int ParseSetting(TherapySession session,
            DataEnumerator eventEnumerator,
            BaseUDFV3SummaryBuilder summaryBuilder,
            ref bool RxMayHaveUnparsedUDF,
            RawEvent ev,
            int settingID,
            bool isSetConfig,
            int lastSettingID) {

            AutoSVFC3PrescriptionSettingsIDs lastSetting = (AutoSVFC3PrescriptionSettingsIDs)lastSettingID;
            bool flagPossiblyValidUnparsableData = false;
            List<SettingsChangeEvent> settingEvents = new List<SettingsChangeEvent>();
            TherapyModeVariantFlags therapyModeVariant = 0;
            // The as-cast yields null when the session is null or holds another device's data;
            // parsing still runs, and only the accumulation of events at the end is skipped.
            DreamstationAutoSVTherapyData therapyData = session?.DeviceSpecificTherapySessionData as DreamstationAutoSVTherapyData;

            switch (settingID) {
                case (int)AutoSVFC3PrescriptionSettingsIDs.SET_THERAPY_MODE:
                    TherapyModes therapyMode;
                    ParseTherapyModeSetting(
                        eventEnumerator,
                        settingID,
                        ev.Data,
                        out therapyMode,
                        out flagPossiblyValidUnparsableData);
                    // The parsed mode is stored only when a session exists; without one the bytes
                    // are still consumed and Data is still filled.
                    if (session != null) {
                        session.TherapyMode = therapyMode;
                    }
                    break;
                case (int)AutoSVFC3PrescriptionSettingsIDs.SET_THERAPY_MODE_VARIANT:
                    /////////////////////////////////////////////////////////////////////////
                    //Opti-Start shouldn't be sent before we already know what therapy mode //
                    //was setup as.  This would indicate an error in the data sent from the //
                    //device. We need to be able to store the Opti-Set status in order to   //
                    //respond to position & RERA events with Opti-Start updates later.      //
                    /////////////////////////////////////////////////////////////////////////
                    if (lastSetting != AutoSVFC3PrescriptionSettingsIDs.SET_THERAPY_MODE) {
                        // Requires the setting handled just before to be the therapy mode, so a
                        // variant arriving first or after another setting stops the whole packet.
                        throw new UdfException("Malformed Prescription Settings Order", UDFParserErrorType.InvalidRequiredXMLAttribute);
                    }
                    ParseTherapyModeVariant(eventEnumerator, settingID, ev.Data, out therapyModeVariant, out flagPossiblyValidUnparsableData);
                    if (session != null) {
                        session.TherapyModeVariant = therapyModeVariant;
                    }
                    break;
                case (int)AutoSVFC3PrescriptionSettingsIDs.SET_PRESSURE_SETTINGS:
                    //////////////////////////////////////////////////////////////////////////
                    // While this could be handled as individually settings, the DreamStatio//
                    // expects all the min/max values to be filled in if any are filled in //
                    // instead of just filling the one that is supposed to be set. So we //a//
                    // need to sequence with the therapy mode set command.                  //
                    //////////////////////////////////////////////////////////////////////////
                    if (lastSetting != AutoSVFC3PrescriptionSettingsIDs.SET_THERAPY_MODE_VARIANT) {
                        // Pressure settings must immediately follow the mode variant, giving the
                        // fixed order mode, variant, pressures; any other predecessor throws.
                        throw new UdfException("Malformed Prescription Settings Order", UDFParserErrorType.InvalidRequiredXMLAttribute);
                    }
                    ParseASVPressureSettings(eventEnumerator, settingID, ev.Data, false, settingEvents, out flagPossiblyValidUnparsableData);
                    if (summaryBuilder != null && session != null) {
                        // The cast assumes any builder passed with this parser is the AutoSV
                        // summary builder.
                        LogPressureStatistics(settingEvents, (DreamStationAutoSVSummaryBuilder)summaryBuilder, session, isSetConfig);
                    }
                    break;
                case (int)AutoSVFC3PrescriptionSettingsIDs.SetBreathRateSetting:
                    // The breath-rate parser adds exactly one BackupBreathTRateSetting event or
                    // throws, so the statistics lookup that follows finds it.
                    ParseBreathRate(eventEnumerator, settingID, ev.Data, false, settingEvents, out flagPossiblyValidUnparsableData);
                    if (summaryBuilder != null) {
                        LogBreathRateStatistics(settingEvents, (DreamStationAutoSVSummaryBuilder)summaryBuilder, isSetConfig);
                    }
                    break;
                case (int)AutoSVFC3PrescriptionSettingsIDs.SetRampType:
                    ParseRampType(eventEnumerator, settingID, ev.Data, false, settingEvents, out flagPossiblyValidUnparsableData);
                    break;
                case (int)AutoSVFC3PrescriptionSettingsIDs.SetRampDuration:
                    ParseRampDuration(eventEnumerator, settingID, ev.Data, false, settingEvents, out flagPossiblyValidUnparsableData);
                    break;
                case (int)AutoSVFC3PrescriptionSettingsIDs.SetRampPressure:
                    ParseRampPressure(eventEnumerator, settingID, ev.Data, false, settingEvents, out flagPossiblyValidUnparsableData);
                    break;
                case (int)AutoSVFC3PrescriptionSettingsIDs.SetComfortFeatureLock:
                    ParseComfortFeatureLock(eventEnumerator, settingID, ev.Data, false, settingEvents, out flagPossiblyValidUnparsableData);
                    break;
                case (int)AutoSVFC3PrescriptionSettingsIDs.SetComfortFeature:
                    AutoSVFC3ComfortTypeCodes comfortType;
                    byte comfortSetting;
                    ParseComfortFeature(eventEnumerator, settingID, ev.Data, false, settingEvents, out flagPossiblyValidUnparsableData, out comfortType, out comfortSetting);
                    // A recognised comfort type replaces the therapy mode set earlier in this
                    // packet with its AutoSV variant; an unrecognised one has already thrown
                    // inside ParseComfortFeature.
                    if (summaryBuilder != null && session != null) {
                        switch (comfortType) {
                            case AutoSVFC3ComfortTypeCodes.AFLC:
                                session.TherapyMode = TherapyModes.AutoSVAFLC;
                                break;
                            case AutoSVFC3ComfortTypeCodes.SOFTPHASE:
                                session.TherapyMode = TherapyModes.AutoSVSoftPhase;
                                break;
                        }

                        if (!isSetConfig) {
                            // The comfort level goes to the summary only for a non-config packet,
                            // though the type-driven mode change above happens either way.
                            summaryBuilder.SetStatistic(MMAPTypes.Therapy_ComfortSetting, comfortSetting);
                        }
                    }
                    break;
                case (int)AutoSVFC3PrescriptionSettingsIDs.SetHeatedTubeTempControl:
                    ParseHeatedTubeTempControl(eventEnumerator, settingID, ev.Data, false, settingEvents, out flagPossiblyValidUnparsableData);
                    break;
                case (int)AutoSVFC3PrescriptionSettingsIDs.SetHumidifierControl:
                    ParseHumidifierControl(eventEnumerator, settingID, ev.Data, false, settingEvents, out flagPossiblyValidUnparsableData);
                    break;
                case (int)AutoSVFC3PrescriptionSettingsIDs.SetHumidificationModeControl:
                    ParseHumidificationModeControl(eventEnumerator, settingID, ev.Data, false, settingEvents, out flagPossiblyValidUnparsableData);
                    break;
                case (int)AutoSVFC3PrescriptionSettingsIDs.SetHumidifierStatus:
                    ParseHumidifierStatus(eventEnumerator, settingID, ev.Data, false, settingEvents, out flagPossiblyValidUnparsableData);
                    break;
                case (int)AutoSVFC3PrescriptionSettingsIDs.SetMaskResistanceLock:
                    ParseMaskResistanceLock(eventEnumerator, settingID, ev.Data, false, settingEvents, out flagPossiblyValidUnparsableData);
                    break;
                case (int)AutoSVFC3PrescriptionSettingsIDs.SetMaskResistanceSetting:
                    ParseMaskResistanceSetting(eventEnumerator, settingID, ev.Data, false, settingEvents, out flagPossiblyValidUnparsableData);
                    break;
                case (int)AutoSVFC3PrescriptionSettingsIDs.SetTubeTypeLock:
                    ParseTubeTypeLock(eventEnumerator, settingID, ev.Data, false, settingEvents, out flagPossiblyValidUnparsableData);
                    break;
                case (int)AutoSVFC3PrescriptionSettingsIDs.SetTubeTypeSetting:
                    ParseTubeTypeSetting(eventEnumerator, settingID, ev.Data, false, settingEvents, out flagPossiblyValidUnparsableData);
                    break;
                case (int)AutoSVFC3PrescriptionSettingsIDs.SetViewOptionalScreens:
                    ParseViewOptionalScreens(eventEnumerator, settingID, ev.Data, false, settingEvents, out flagPossiblyValidUnparsableData);
                    break;
                case (int)AutoSVFC3PrescriptionSettingsIDs.SetAutoOn:
                    ParseAutoOn(eventEnumerator, settingID, ev.Data, false, settingEvents, out flagPossiblyValidUnparsableData);
                    break;
                default:
                    {
                        // Unknown IDs are skipped, not rejected: the length byte says how many
                        // payload bytes to jump over, keeping the enumerator aligned for the next
                        // setting.
                        string tag = string.Format("Unknown SettingID {0}", settingID);
                        int expectedDataLength = eventEnumerator.TryGetNext();
                        eventEnumerator.TryMove(expectedDataLength);
                        // Dictionary.Add throws on a repeated key, so a second occurrence of the
                        // same unknown ID is logged as a warning and not added.
                        if (!ev.Data.ContainsKey(tag)) {
                            ev.Data.Add(tag, settingID.ToString(CultureInfo.InvariantCulture));
                        }
                        else {
                            Log.LogWarn(string.Format("The prescription set configuration packet has the setting ID {0} entered multiple times.", settingID), typeof(DreamStationAutoSVPrescriptionParser));
                        }
                        RxMayHaveUnparsedUDF = true;
                        break;
                    }
            }

            // Events from this call are appended to the session's running list, which is created
            // on first use so that earlier entries are kept.
            if (settingEvents != null && settingEvents.Count > 0 && therapyData != null) {
                if (therapyData.PrescriptionSettingEvents == null) {
                    therapyData.PrescriptionSettingEvents = new List<SettingsChangeEvent>();
                }
                therapyData.PrescriptionSettingEvents.AddRange(settingEvents);
            }

            // The flag set by a parser is merged into the ref flag; a false here leaves any
            // earlier true untouched.
            if (flagPossiblyValidUnparsableData) {
                RxMayHaveUnparsedUDF = true;
            }

            return settingID;
        }

        /// <summary>
        /// Validates all correct settings are present in the rawEvent
        /// </summary>
        /// <param name="rawEvent"></param>
        internal override void ValidateSettings(RawEvent rawEvent) {
            // The five keys are exactly those written by ParseASVPressureSettings, so this fails
            // whenever a packet held no pressure-settings block.
            if (!(rawEvent.Data.ContainsKey("MaxPressureSetting")
            && rawEvent.Data.ContainsKey("MinEPAPPressureSetting")
            && rawEvent.Data.ContainsKey("MaxEPAPPressureSetting")
            && rawEvent.Data.ContainsKey("MinPressureSupportSetting")
            && rawEvent.Data.ContainsKey("MaxPressureSupportSetting"))) {
                throw new UdfException("Malformed Prescription settings", UDFParserErrorType.InvalidRequiredXMLAttribute);
            }
        }

        /// <summary>
        /// For a non-config packet the first backup-breath event found becomes the
        /// backup-breath-rate statistic; its absence throws. Config packets record nothing here.
        /// </summary>
        private static void LogBreathRateStatistics(List<SettingsChangeEvent> settings, DreamStationAutoSVSummaryBuilder dreamStationAutoSVSummaryBuilder, bool isSetConfig) {
            if (!isSetConfig) {
                // For backup-breath codes 0 and 1 the event value is the code itself, not a rate,
                // so that code is what reaches the statistic.
                SettingsChangeEvent setting = settings.Find(x => x.Type == SettingsChangeEventType.BackupBreathTRateSetting);
                if (setting != null) {
                    dreamStationAutoSVSummaryBuilder.SetStatistic(MMAPTypes.Therapy_BackupBreathRate, setting.Value);
                }
                else {
                    throw new UdfException("Unknown breath rate setting type", UDFParserErrorType.InvalidTimedBreathRateRx);
                }
            }
        }

        /// <summary>
        /// Copies each pressure event into both the summary statistics and the matching property of
        /// the session's AutoSV data. The hard cast requires that data to be the AutoSV type; any
        /// event type other than the five pressure kinds throws.
        /// </summary>
        private static void LogPressureStatistics(List<SettingsChangeEvent> settings, DreamStationAutoSVSummaryBuilder summaryBuilder, TherapySession session, bool isSetConfig) {
            // Unlike the as-cast in ParseSetting, this cast throws when the session carries
            // another device's data.
            DreamstationAutoSVTherapyData therapyData = (DreamstationAutoSVTherapyData)session.DeviceSpecificTherapySessionData;
            if (!isSetConfig) {
                foreach (SettingsChangeEvent setting in settings) {
                    switch (setting.Type) {
                        case SettingsChangeEventType.MaxCPAPSetting:
                            summaryBuilder.SetStatistic(MMAPTypes.Therapy_MaxPressure, setting.Value);
                            therapyData.MaxPressureSetting = setting.Value;
                            break;
                        case SettingsChangeEventType.MinEPAPSetting:
                            summaryBuilder.SetStatistic(MMAPTypes.Therapy_MinEPAP, setting.Value);
                            therapyData.MinEPAPSetting = setting.Value;
                            break;
                        case SettingsChangeEventType.MaxEPAPSetting:
                            summaryBuilder.SetStatistic(MMAPTypes.Therapy_MaxEPAP, setting.Value);
                            therapyData.MaxEPAPSetting = setting.Value;
                            break;
                        case SettingsChangeEventType.MinPSSetting:
                            summaryBuilder.SetStatistic(MMAPTypes.Therapy_MinPS, setting.Value);
                            therapyData.MinPressureSupportSetting = setting.Value;
                            break;
                        case SettingsChangeEventType.MaxPSSetting:
                            summaryBuilder.SetStatistic(MMAPTypes.Therapy_MaxPS, setting.Value);
                            therapyData.MaxPressureSupportSetting = setting.Value;
                            break;
                        default:
                            throw new UdfException("Unknown pressure setting type", UDFParserErrorType.InvalidData, setting);
                    }
                }
            }
        }

        /// <summary>
        /// The only raw mode this device accepts is 0x00, mapped to CPAP; every other byte throws,
        /// so the initial ChestCare value is never returned.
        /// </summary>
        internal override TherapyModes MapTherapyMode(byte therapyModeRaw) {
            var therapyMode = TherapyModes.ChestCare;
            switch (therapyModeRaw) {
                case 0x00:
                    therapyMode = TherapyModes.CPAP;
                    break;
                default:
                    throw new UdfException("Bad Therapy Mode Rx value", UDFParserErrorType.InvalidTherapyModeRx, therapyModeRaw);
            }
            return therapyMode;
        }

        /// <summary>
        /// Payload layout: a length byte, then one variant byte where 0 means none and 1 means
        /// Opti-Start. The Data entry is written before the unknown-value exception, so the raw
        /// value stays recorded in the event.
        /// </summary>
        internal override void ParseTherapyModeVariant(DataEnumerator eventEnumerator, int settingID, Dictionary<string, string> settings,
            out TherapyModeVariantFlags variant, out bool hasUnparsedData) {

            hasUnparsedData = false;
            variant = 0;

            // The length byte is read before the value so that any surplus beyond the single
            // expected byte can be skipped afterwards.
            int expectedDataLength = eventEnumerator.TryGetNext();
            int zero = eventEnumerator.TryGetNext();

            switch (zero) {
                case 0x00:
                    settings.Add("Therapy Mode Variant", "none");
                    variant = 0;
                    break;
                case 0x01:
                    settings.Add("Therapy Mode Variant", "Opti-Start");
                    variant = TherapyModeVariantFlags.OptiStart;
                    break;
                default:
                    settings.Add("Therapy Mode Variant", string.Format("unknown value {0}", zero));
                    throw new UdfException("Bad Therapy Mode Variant Rx value", UDFParserErrorType.InvalidTherapyModeVariant, zero);
            }

            // A declared length other than 1 skips the remaining bytes, for example a length of 3
            // moves past 2 more, and flags the data as possibly unparsed without failing.
            if (expectedDataLength != 0x01) {
                eventEnumerator.TryMove(expectedDataLength - 0x01);
                hasUnparsedData = true;
                Log.LogWarn(string.Format("Unexpected  Setting ID {0} size. Expected {1} Actual {2}",
                    settingID, 0x01, expectedDataLength.ToString(CultureInfo.InvariantCulture)), typeof(DreamStationAutoSVPrescriptionParser));
            }
        }

        /// <summary>
        /// Reads the length byte into zero and then five pressure bytes in a fixed order: max
        /// pressure, min EPAP, max EPAP, min pressure support, max pressure support. Each yields
        /// one event and one Data key, the keys that ValidateSettings later requires.
        /// </summary>
        internal void ParseASVPressureSettings(DataEnumerator eventEnumerator, int settingID, Dictionary<string, string> settings,
            bool isSetConfig, List<SettingsChangeEvent> settingChangeEvents, out bool hasPossiblyValidUnparsableData) {
            hasPossiblyValidUnparsableData = false;

            int zero = eventEnumerator.TryGetNext();
            // Each call consumes one byte, so the call order here is the byte order on the wire.
            var setting = ParseSinglePressureSetting(eventEnumerator, SettingsChangeEventType.MaxCPAPSetting, isSetConfig);
            settingChangeEvents.Add(setting);
            settings.Add("MaxPressureSetting", setting.Value.ToString(CultureInfo.InvariantCulture));
            setting = ParseSinglePressureSetting(eventEnumerator, SettingsChangeEventType.MinEPAPSetting, isSetConfig);
            settingChangeEvents.Add(setting);
            settings.Add("MinEPAPPressureSetting", setting.Value.ToString(CultureInfo.InvariantCulture));
            setting = ParseSinglePressureSetting(eventEnumerator, SettingsChangeEventType.MaxEPAPSetting, isSetConfig);
            settingChangeEvents.Add(setting);
            settings.Add("MaxEPAPPressureSetting", setting.Value.ToString(CultureInfo.InvariantCulture));
            setting = ParseSinglePressureSetting(eventEnumerator, SettingsChangeEventType.MinPSSetting, isSetConfig);
            settingChangeEvents.Add(setting);
            settings.Add("MinPressureSupportSetting", setting.Value.ToString(CultureInfo.InvariantCulture));
            setting = ParseSinglePressureSetting(eventEnumerator, SettingsChangeEventType.MaxPSSetting, isSetConfig);
            settingChangeEvents.Add(setting);
            settings.Add("MaxPressureSupportSetting", setting.Value.ToString(CultureInfo.InvariantCulture));

            // The payload is expected to be 5 bytes; a longer declared size, for example 7, skips
            // the 2 extra bytes and flags them as possibly valid but unparsed.
            if (zero != 0x05) {
                //pressure settings are invalid or new notation we don't recognize
                eventEnumerator.TryMove(zero - 0x05);
                hasPossiblyValidUnparsableData = true;
                Log.LogWarn(string.Format("Unexpected Pressure Setting ID {0} size. Expected {1} Actual {2}",
                    settingID, 0x05, zero.ToString(CultureInfo.InvariantCulture)), typeof(DreamStationAutoSVPrescriptionParser));
            }
        }

        /// <summary>
        /// Converts one raw byte to pressure in steps of 0.125, rounded to one decimal: byte 80
        /// gives 10.0 and byte 36 gives 4.5. Ranges are checked only when isSetConfig is false;
        /// EPAP must be 4 to 25, pressure support at most 26, and max pressure 4 to 30.
        /// </summary>
        internal override SettingsChangeEvent ParseSinglePressureSetting(DataEnumerator eventEnumerator, SettingsChangeEventType pressureType, bool isSetConfig) {
            var value = (byte)eventEnumerator.TryGetNext();
            // A byte tops out at 255, giving at most 31.9, so a max pressure byte above 240 (30.0)
            // is the only way past the upper limit here.
            float pressure = (float)Math.Round(value * 0.125f, 1);

            if (!isSetConfig) {
                //EPAP
                if (pressureType == SettingsChangeEventType.MinEPAPSetting ||
                    pressureType == SettingsChangeEventType.MaxEPAPSetting) {
                    if (pressure < 4f || pressure > 25f) {
                        throw new UdfException("Bad EPAP Pressure Rx value", UDFParserErrorType.InvalidPressureEpapRx, pressure);
                    }
                }
                //PS
                else if (pressureType == SettingsChangeEventType.MinPSSetting ||
                         pressureType == SettingsChangeEventType.MaxPSSetting) {
                    if (pressure > 26f) {
                        throw new UdfException("Bad Pressure Support Rx value", UDFParserErrorType.InvalidPressureEpapRx, pressure);
                    }
                }
                //Max Pressure
                else if (pressureType == SettingsChangeEventType.MaxCPAPSetting) {
                    if (pressure < 4f || pressure > 30f) {
                        throw new UdfException("Bad Max Pressure Rx value", UDFParserErrorType.InvalidPressureEpapRx, pressure);
                    }
                }
            }

            // The event gets a zero time offset because a prescription setting applies from the
            // start of the session.
            return new SettingsChangeEvent(pressureType, TimeSpan.Zero, pressure);
        }


        /// <summary>
        /// Payload is a length byte and then three bytes: backup-breath mode, rate and inspiratory
        /// time. Modes 0 and 1 carry no backup breath, and only mode 2 has its rate and time
        /// checked; any other mode throws.
        /// </summary>
        private static void ParseBreathRate(DataEnumerator eventEnumerator, int settingID, Dictionary<string, string> settings,
            bool isSetConfig, List<SettingsChangeEvent> settingChangeEvents, out bool hasPossiblyValidUnparsableData) {
            hasPossiblyValidUnparsableData = false;
            int expectedDataLength = eventEnumerator.TryGetNext();

            int backupBreathSetting = eventEnumerator.TryGetNext();
            // The mode name is recorded only for values defined in the enum; undefined values
            // still reach the switch below and throw there.
            if (Enum.IsDefined(typeof(AutoSVFC3BackupBreathSetting), backupBreathSetting)) {
                settings.Add("BackupBreathSetting", ((AutoSVFC3BackupBreathSetting)backupBreathSetting).ToString());
            }

            switch (backupBreathSetting) {
                case 0x00:
                case 0x01:
                    //no backup breath
                    if (!isSetConfig) {
                        settingChangeEvents.Add(new SettingsChangeEvent(SettingsChangeEventType.BackupBreathTRateSetting, TimeSpan.Zero, backupBreathSetting));
                    }
                    // Modes 0 and 1 still occupy the rate and time bytes, so both are skipped
                    // unread to keep the 3-byte layout aligned.
                    eventEnumerator.TryMove(0x02); //move past remaining data
                    break;
                case 0x02:
                    byte backupBreathRate = eventEnumerator.TryGetNext();
                    settings.Add("TimedBreathRateSetting", backupBreathRate.ToString(CultureInfo.InvariantCulture));
                    // A rate outside 4 to 30 throws after its text has already been stored in
                    // Data.
                    if (backupBreathRate < 4 || backupBreathRate > 30) {
                        throw new UdfException("Bad Timed Breath Rate Rx value", UDFParserErrorType.InvalidTimedBreathRateRx, backupBreathRate);
                    }
                    if (!isSetConfig) {
                        settingChangeEvents.Add(new SettingsChangeEvent(SettingsChangeEventType.BackupBreathTRateSetting, TimeSpan.Zero, backupBreathRate));
                    }
                    var value = eventEnumerator.TryGetNext();
                    // Inspiratory time is in tenths: raw 15 becomes 1.5. It must be 0.5 to 3.0 and
                    // at most 30 divided by the rate, so at rate 12 the ceiling is 2.5, raw 25
                    // passes and raw 30 throws.
                    float inspiratoryTime = (float)Math.Round(value * 0.1f, 1);
                    settings.Add("InspiratoryTimeSetting", inspiratoryTime.ToString(CultureInfo.InvariantCulture));
                    // The raw value is range-checked while the computed time is compared with the
                    // rate limit; a rate of zero cannot get here because the rate check above
                    // rejects it.
                    if (value < 5 || value > 30 || inspiratoryTime > 30.0 / backupBreathRate) {
                        throw new UdfException("Bad Inspiratory Time Rx value", UDFParserErrorType.InvalidInspTimeRx, value);
                    }
                    break;
                default:
                    throw new UdfException("Bad Backup Breath Rx value", UDFParserErrorType.InvalidBackupBreathRx, backupBreathSetting);
            }


            //Checking to ensure the expected data size matches the amount of data specified in the event
            if (expectedDataLength != 0x03) {
                eventEnumerator.TryMove(expectedDataLength - 0x03);
                hasPossiblyValidUnparsableData = true;
                Log.LogWarn(string.Format("Unexpected Breath Rate Setting ID {0} size. Expected {1} Actual {2}",
                    settingID, 0x03.ToString(CultureInfo.InvariantCulture), expectedDataLength.ToString(CultureInfo.InvariantCulture)), typeof(DreamStationAutoSVPrescriptionParser));
            }
        }

        /// <summary>
        /// Payload is a length byte, a control byte whose top three bits give the comfort type and
        /// whose bit 4 is reserved, then a comfort level byte. Control byte 0x45 yields type code
        /// (0x45 &amp; 0xE0) &gt;&gt; 5 = 2 with bit 4 clear.
        /// </summary>
        internal static void ParseComfortFeature(DataEnumerator eventEnumerator, int settingID, Dictionary<string, string> settings,
            bool isSetConfig, List<SettingsChangeEvent> settingChangeEvents, out bool hasPossiblyValidUnparsableData,
            out AutoSVFC3ComfortTypeCodes comfortType, out byte comfortSetting) {

            hasPossiblyValidUnparsableData = false;
            // Minus one marks a type code not defined in the enum; it stays set when the lookup
            // below fails and routes to the throwing case of the switch.
            comfortType = (AutoSVFC3ComfortTypeCodes)(-1);
            comfortSetting = 0;

            int expectedDataLength = eventEnumerator.TryGetNext();

            byte comfortControlData = eventEnumerator.TryGetNext();
            // Recorded as enabled unconditionally, before the type is checked, so even an invalid
            // packet leaves this key in Data.
            settings.Add("Comfort Feature Enabled", "True");

            //handle comfort feature codes
            int comfortTypeCode = Convert.ToInt32((comfortControlData & 0xE0) >> 5);
            if (Enum.IsDefined(typeof(AutoSVFC3ComfortTypeCodes), comfortTypeCode)) {
                comfortType = (AutoSVFC3ComfortTypeCodes)Enum.ToObject(typeof(AutoSVFC3ComfortTypeCodes), comfortTypeCode);
                settings.Add("Comfort Type", comfortType.ToString());
            }

            // The level byte is read before the type is validated, so the enumerator has advanced
            // past both payload bytes even when the type check throws.
            comfortSetting = eventEnumerator.TryGetNext();
            settings.Add("Comfort Setting", comfortSetting.ToString(CultureInfo.InvariantCulture));

            // AFLC accepts levels 1 to 3 and SoftPhase 1 to 6; any other defined type gets no
            // level check at all.
            switch (comfortType) {
                case AutoSVFC3ComfortTypeCodes.AFLC:
                    if (comfortSetting < 1 || comfortSetting > 3) {
                        throw new UdfException("Bad Comfort Setting Rx value", UDFParserErrorType.InvalidComfortSettingRx, comfortSetting);
                    }
                    break;
                case AutoSVFC3ComfortTypeCodes.SOFTPHASE:
                    if (comfortSetting < 1 || comfortSetting > 6) {
                        throw new UdfException("Bad Comfort Setting Rx value", UDFParserErrorType.InvalidComfortSettingRx, comfortSetting);
                    }
                    break;
                case (AutoSVFC3ComfortTypeCodes)(-1):
                    settings.Add("Comfort Type", "invalid");
                    throw new UdfException("Bad Comfort Type Rx value", UDFParserErrorType.InvalidComfortTypeRx, comfortTypeCode);
            }

            // A set reserved bit does not fail parsing; it only marks the data as possibly holding
            // more than is decoded, and the warning text names setting 46 regardless of settingID.
            bool reservedBit = Convert.ToBoolean(comfortControlData & 0x10);
            if (reservedBit) {
                hasPossiblyValidUnparsableData = true;
                Log.LogWarn(string.Format("Reserved bit 4 is set.  More data than we know how to parse for setting ID 46, with a data package of {0}",
                    comfortControlData), typeof(DreamStationAutoSVPrescriptionParser));
            }

            // Always true as called from ParseSetting, so one ComfortSetting event is produced for
            // every accepted comfort packet.
            if (!isSetConfig) {
                settingChangeEvents.Add(new SettingsChangeEvent(SettingsChangeEventType.ComfortSetting, TimeSpan.Zero, comfortSetting));
            }

            //Checking to ensure the expected data size matches the amount of data specified in the event
            if (expectedDataLength != 0x02) {
                eventEnumerator.TryMove(expectedDataLength - 0x02);
                hasPossiblyValidUnparsableData = true;
                Log.LogWarn(string.Format("Unexpected Comfort_Feature_Control Setting ID {0} size. Expected {1} Actual {2}",
                    (int)AutoSVFC3PrescriptionSettingsIDs.SetComfortFeature, 0x02.ToString(CultureInfo.InvariantCulture), expectedDataLength.ToString(CultureInfo.InvariantCulture)), typeof(DreamStationAutoSVPrescriptionParser));
            }
        }
    }
}
