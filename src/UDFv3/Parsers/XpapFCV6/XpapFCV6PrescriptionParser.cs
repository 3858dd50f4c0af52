/*
 * Decodes the prescription block of XPAP UDF v3 packets into string entries of a RawEvent's Data
 * dictionary. The block is a run of records, each a setting ID byte, a size byte and that many
 * data bytes. ParseFromSessionBegin applies the result to a TherapySession and a summary builder,
 * range-checks pressures and gathers pressure SettingsChangeEvents. ParseSetConfigRequestPacket
 * only fills a RawEvent attached to the packet. Both loops dispatch each ID to one private helper,
 * which must consume exactly its record from the shared DataEnumerator so the next MoveNext lands
 * on the next ID.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using CalveLin.TherapyDataContainers;
using CalveLin.TherapyDataContainers.DataParsing.Common;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyDataContainers.PTD.Events;
using Encore.Logger;

/// -------------------------------------------------------------------
/// <summary>
/// Parses XPAP Flow Generator V6+ Prescription or Clinical Prescription UDF Data.  Handles all the
/// actual parsing for this rev of Xpap.  XPAP is a family of devices, so there may be some rev-specific
/// data sets in this file, based on sub-type of the XPAP family.
/// </summary>
/// -------------------------------------------------------------------

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv3.Parsers.XpapFCV6
{
    /// <summary>
    /// Holds no fields. Everything a parse needs is passed in or handed back through out
    /// parameters. State that spans records lives only in the enumerator position, the shared Data
    /// dictionary, the session, and locals of the two entry loops.
    /// </summary>
    internal static class XpapFCV6PrescriptionParser
    {
#region Methods

        #region Receive Prescription Packet from Session Begin Method

        /// <summary>
        /// Parses the prescription block from the session begin packet.  Makes up a complete prescription from reading the UDF.
        /// </summary>
        /// <param name="session"></param>
        /// <param name="eventEnumerator"></param>
        /// <param name="summaryBuilder"></param>
        /// <param name="RxMayHaveUnparsedUDF"></param>
        /// <returns></returns>
        internal static RawEvent ParseFromSessionBegin(TherapySession session,
                                                                                            DataEnumerator eventEnumerator,
                                                                                            XpapFamilyFC6SummaryBuilder summaryBuilder,
                                                                                            out bool RxMayHaveUnparsedUDF)
        {
            // create an empty event for prescription data
            RawEvent prescriptionRawEvent = new RawEvent("Prescription");

            // The flag starts false and, inside the loop, only ever turns true. An unknown ID or
            // any helper reporting surplus bytes or set reserved bits raises it. Nothing lowers it
            // again, so one odd record marks the whole prescription.
            RxMayHaveUnparsedUDF = false;

            // And a new empty List<SettingsChangeEvent> to hold SettingChangeEvents for pressures that are dynamic.
            List<SettingsChangeEvent> pressureSettingsList = new List<SettingsChangeEvent>();

            int settingID = -1;

            RxMayHaveUnparsedUDF = false;
            TherapyModeVariantFlags therapyModeVariant = TherapyModeVariantFlags.NotSet;
            // Declared outside the loop because record 48 reads the value left by the most recent
            // record 46. If 48 comes first, or 46 is absent, it is still false, and 48 then adds
            // no event and no statistic.
            bool dailyComfortEnabled = false;

            // Each pass starts with the enumerator on a setting ID byte. The helper chosen for
            // that ID reads the size byte and the data bytes with TryGetNext and skips any surplus
            // with TryMove, so the following MoveNext lands on the next ID. The loop ends when
            // MoveNext reports no more data.
            while (eventEnumerator.MoveNext())
            {
                settingID = eventEnumerator.CurrentByte;

                // Both are reset for every record so one helper's report cannot leak into the
                // next. parsedPressureEvents stays null for IDs whose helpers return no list: 0,
                // 1, 41, 65 and unknown IDs. The check after the switch skips it in that case.
                bool hasPossiblyValidUnparsableData = false;
                List<SettingsChangeEvent> parsedPressureEvents = null;
                // Every helper writes into the same Data dictionary with Dictionary.Add. A setting
                // ID that occurs twice therefore throws ArgumentException, and so do two IDs that
                // write the same key. Only the unknown-ID branch guards against duplicates.
                switch (settingID)
                {
                    case 0: // TherapyModeSetting
                        // The decoded mode is copied to the session at once because record 46
                        // reads session.TherapyMode to derive a combined comfort mode. A mode byte
                        // outside 0 to 4 sets the session to NotSet. A record 0 that arrives after
                        // 46 overwrites the combined mode with the base mode again.
                        ParseTherapyModeSetting(eventEnumerator, settingID, prescriptionRawEvent.Data, out TherapyModes therapyMode, out hasPossiblyValidUnparsableData);
                        session.TherapyMode = therapyMode;
                        break;
                    case 1: // TherapyModeVariantSetting
                        // The variant goes onto the session immediately. Records 42 and 66, and
                        // the check after the loop, read it back from the session rather than from
                        // this local.
                        ParseTherapyModeVariant(eventEnumerator, settingID, prescriptionRawEvent.Data, out therapyModeVariant, out hasPossiblyValidUnparsableData);
                        session.TherapyModeVariant = therapyModeVariant;
                        break;
                    case 10: // CPAPSetting
                        // Passing false selects the session-begin behaviour. The pressure goes
                        // through the range checks in ParseSinglePressureSetting, which throw
                        // UdfException for a value outside 40 to 200 raw.
                        ParseCPAPSetting(eventEnumerator, settingID, prescriptionRawEvent.Data, false, out parsedPressureEvents, out hasPossiblyValidUnparsableData);
                        break;
                    case 11: // PressureStatusSetting
                        // Setting 11 only stores a baseline string. Its helper always returns an
                        // empty list, so this record adds nothing to pressureSettingsList or to
                        // the summary statistics.
                        ParseCPAPCheckPressures(eventEnumerator, settingID, prescriptionRawEvent.Data, out parsedPressureEvents, out hasPossiblyValidUnparsableData);
                        break;
                    case 13: // AutoCPAPPressures
                        // Yields a Min CPAP event and a Max CPAP event, in that order. The
                        // statistics loop after the main loop maps them to CPAPMin and CPAPMax.
                        ParseAutoCPAPPressures(eventEnumerator, settingID, prescriptionRawEvent.Data, false, out parsedPressureEvents, out hasPossiblyValidUnparsableData);
                        break;
                    case 14: // BilevelPressures
                        // Yields an EPAP event followed by an IPAP event. They are range-checked
                        // as bilevel pressures (40 to 250 raw) and later map to EPAPLevel and
                        // IPAPLevel.
                        ParseBiLevelPressures(eventEnumerator, settingID, prescriptionRawEvent.Data, false, out parsedPressureEvents, out hasPossiblyValidUnparsableData);
                        break;
                    case 15: // AutoBilevelPreesures
                        // Yields four events. Only EPAPMinimum and IPAPMaximum reach the summary.
                        // The two pressure-support events (Min and Max IPAP types) are accepted by
                        // the statistics loop but not forwarded.
                        ParseAutoBiLevelPressures(eventEnumerator, settingID, prescriptionRawEvent.Data, false, out parsedPressureEvents, out hasPossiblyValidUnparsableData);
                        break;
                    case 12: // CPAPCheckStatus 
                        // Yields min, max and baseline events typed as Min CPAP, Max CPAP and
                        // CPAP. They therefore feed the same statistics as settings 10 and 13, and
                        // SetStatistic is called once for each of them.
                        ParseCPAPCheckStatusPressures(eventEnumerator, settingID, prescriptionRawEvent.Data, false, out parsedPressureEvents, out hasPossiblyValidUnparsableData);
                        break;
                    case 16: // AutoTrialPressures
                        // Besides the trial duration string, yields Min and Max CPAP events. They
                        // feed the same CPAPMin and CPAPMax statistics as setting 13.
                        ParseAutoTrialPressures(eventEnumerator, settingID, prescriptionRawEvent.Data, false, out parsedPressureEvents, out hasPossiblyValidUnparsableData);
                        break;
                    case 41: // ResetGPAP
                    case 65: // ResetEZAutoStart
                        // IDs 41 and 65 share one helper, which picks its dictionary key from the
                        // ID. With false the helper logs a warning because it treats a reset
                        // record as write-only, but it still stores the entry.
                        ParseResetGPAP(eventEnumerator, settingID, prescriptionRawEvent.Data, false, out hasPossiblyValidUnparsableData);
                        break;
                    case 42: // GPAPStatus
                    case 66: // EZAutoStartStatus
                        // If GPAP or AutoStart is inactive then remove the variant from this session.
                        ParseGPAPStatus(eventEnumerator, settingID, prescriptionRawEvent.Data, out parsedPressureEvents, out hasPossiblyValidUnparsableData,
                                                  out bool gpapActive);
                        // Tests the variant currently on the session, which record 1 sets when it
                        // comes earlier in the block. An inactive status from either ID 42 or 66
                        // clears a GPAP or EZAutoStart variant here. If record 1 has not been seen
                        // yet, this test fails and the check after the loop handles the status
                        // through its dictionary key.
                        if (session.TherapyModeVariant.Is(TherapyModeVariantFlags.GPAP) ||
                                session.TherapyModeVariant.Has(TherapyModeVariantFlags.EZAutoStart))
                        {
                            if (gpapActive == false)
                            {
                                session.TherapyModeVariant = TherapyModeVariantFlags.NotSet;
                            }
                        }
                        break;
                    case 43: // UDFRampType 
                        ParseRampType(eventEnumerator, settingID, prescriptionRawEvent.Data, out parsedPressureEvents, out hasPossiblyValidUnparsableData);
                        break;
                    case 44: // UDFRampDuration
                        ParseRampDuration(eventEnumerator, settingID, prescriptionRawEvent.Data, false, out parsedPressureEvents, out hasPossiblyValidUnparsableData);
                        break;
                    case 45: // UDFRampPressure
                        ParseRampPressure(eventEnumerator, settingID, prescriptionRawEvent.Data, out parsedPressureEvents, out hasPossiblyValidUnparsableData);
                        break;
                    case 47: // DailyComfortFeaturesLocked
                        ParseComfortFeatureLock(eventEnumerator, settingID, prescriptionRawEvent.Data, out parsedPressureEvents, out hasPossiblyValidUnparsableData);
                        break;
                    case 46: // DailyComfortFeaturesControl 
                        // comfortType only matters when dailyComfortEnabled is true. Otherwise the
                        // helper leaves it at -1 and this mapping block is skipped entirely.
                        ParseComfortFeatureControl(eventEnumerator, settingID, prescriptionRawEvent.Data, out parsedPressureEvents, out hasPossiblyValidUnparsableData, out dailyComfortEnabled, out XpapFC6ComfortTypeCodes comfortType);
                        if (dailyComfortEnabled)
                        {
                            // Combines the base mode already on the session with the comfort type
                            // into one combined mode. Example: session mode CPAP with comfort type
                            // Flex gives CPAP_FlexPlus, while AutoCPAP with Flex matches no branch
                            // and throws. A comfort type of -1, from an unrecognised code, throws
                            // for every listed mode, and so does NightTimeSupport, which no branch
                            // maps.
                            TherapyModes currentTherapyMode = session.TherapyMode;
                            TherapyModes comfortTherapyMode = TherapyModes.NotSet;

                            switch (currentTherapyMode)
                            {
                                case TherapyModes.CPAP:
                                    if (comfortType == XpapFC6ComfortTypeCodes.Naps)
                                    {
                                        comfortTherapyMode = TherapyModes.CPAP_FlexPlusNaps;
                                    }
                                    else if (comfortType == XpapFC6ComfortTypeCodes.Flex)
                                    {
                                        comfortTherapyMode = TherapyModes.CPAP_FlexPlus;
                                    }
                                    else
                                    {
                                        // Throws with the comfort type attached. At this point
                                        // session.TherapyMode and TherapyModeVariant may already
                                        // be written, but session.Prescription and the pressure
                                        // settings are not, since those are assigned only after
                                        // the loop.
                                        throw new UdfException(string.Format("Comfort Type incompatible with Therapy Mode"), UDFParserErrorType.InvalidComfortFeatureForCurrentSetting, comfortType);
                                    }
                                    break;
                                // BiLevel is the only base mode that accepts MyAir as well as Naps
                                // and Flex.
                                case TherapyModes.BiLevel:
                                    if (comfortType == XpapFC6ComfortTypeCodes.Naps)
                                    {
                                        comfortTherapyMode = TherapyModes.BiLevel_FlexPlusNaps;
                                    }
                                    else if (comfortType == XpapFC6ComfortTypeCodes.Flex)
                                    {
                                        comfortTherapyMode = TherapyModes.BiLevel_FlexPlus;
                                    }
                                    else if (comfortType == XpapFC6ComfortTypeCodes.MyAir)
                                    {
                                        comfortTherapyMode = TherapyModes.BiLevel_MyAir;
                                    }
                                    else
                                    {
                                        throw new UdfException(string.Format("Comfort Type incompatible with Therapy Mode"), UDFParserErrorType.InvalidComfortFeatureForCurrentSetting, comfortType);
                                    }
                                    break;
                                case TherapyModes.AVAPS:
                                    if (comfortType == XpapFC6ComfortTypeCodes.Naps)
                                    {
                                        comfortTherapyMode = TherapyModes.AVAPS_FlexPlusNaps;
                                    }
                                    else if (comfortType == XpapFC6ComfortTypeCodes.Flex)
                                    {
                                        comfortTherapyMode = TherapyModes.AVAPS_FlexPlus;
                                    }
                                    else
                                    {
                                        throw new UdfException(string.Format("Comfort Type incompatible with Therapy Mode"), UDFParserErrorType.InvalidComfortFeatureForCurrentSetting, comfortType);
                                    }
                                    break;
                                // The two auto modes accept Ramp instead of Flex, so a Flex
                                // comfort type throws for AutoCPAP and AutoBiLevel.
                                case TherapyModes.AutoCPAP:
                                    if (comfortType == XpapFC6ComfortTypeCodes.Naps)
                                    {
                                        comfortTherapyMode = TherapyModes.AutoCPAP_FlexPlusNaps;
                                    }
                                    else if (comfortType == XpapFC6ComfortTypeCodes.Ramp)
                                    {
                                        comfortTherapyMode = TherapyModes.AutoCPAP_RampPlus;
                                    }
                                    else
                                    {
                                        throw new UdfException(string.Format("Comfort Type incompatible with Therapy Mode"), UDFParserErrorType.InvalidComfortFeatureForCurrentSetting, comfortType);
                                    }
                                    break;
                                case TherapyModes.AutoBiLevel:
                                    if (comfortType == XpapFC6ComfortTypeCodes.Naps)
                                    {
                                        comfortTherapyMode = TherapyModes.AutoBiLevel_FlexPlusNaps;
                                    }
                                    else if (comfortType == XpapFC6ComfortTypeCodes.Ramp)
                                    {
                                        comfortTherapyMode = TherapyModes.AutoBiLevel_RampPlus;
                                    }
                                    else
                                    {
                                        throw new UdfException(string.Format("Comfort Type incompatible with Therapy Mode"), UDFParserErrorType.InvalidComfortFeatureForCurrentSetting, comfortType);
                                    }
                                    break;
                                // Modes without a case, such as NotSet, AVAPS-derived or other
                                // values, fall through with comfortTherapyMode still NotSet.
                                default:
                                    break;
                            }

                            // Runs for every mode once comfort is enabled, so a mode without a
                            // case becomes NotSet on the session. summaryBuilder.SetMode after the
                            // loop receives whatever this leaves.
                            session.TherapyMode = comfortTherapyMode;
                        }
                        break;
                    case 48: // DailyComofortFeaturesSetting
                        // The raw byte is recorded in the dictionary in every case. It becomes a
                        // session event and the DailyComfortSettings statistic only when an
                        // earlier record 46 enabled comfort.
                        ParseComfortFeatureSetting(eventEnumerator, settingID, prescriptionRawEvent.Data, out parsedPressureEvents, out hasPossiblyValidUnparsableData, out byte comfortSetting);
                        if (dailyComfortEnabled)
                        {
                            // The offset is TimeSpan.Zero because the record carries no time. This
                            // is the only event the method adds to the session directly rather
                            // than through pressureSettingsList.
                            session.AddEvent(new SettingsChangeEvent(SettingsChangeEventType.SettingChange_DailyComfortFeatures, TimeSpan.Zero, comfortSetting));
                            summaryBuilder.SetStatistic(MMAPTypes.DailyComfortSettings, comfortSetting);
                        }
                        break;
                    case 49: // HeatedTubeTempControl
                        // With false, the helpers for settings 49, 50 and 51 log that the value
                        // was reported back although they treat it as write-only. They still
                        // decode and store it.
                        ParseHeatedTubeTempControl(eventEnumerator, settingID, prescriptionRawEvent.Data, false, out parsedPressureEvents, out hasPossiblyValidUnparsableData);
                        break;
                    case 50: // HumidifierControl
                        ParseHumidifierControl(eventEnumerator, settingID, prescriptionRawEvent.Data, false, out parsedPressureEvents, out hasPossiblyValidUnparsableData);
                        break;
                    case 51: // HumidificationModeControl
                        ParseHumidificationModeControl(eventEnumerator, settingID, prescriptionRawEvent.Data, false, out parsedPressureEvents, out hasPossiblyValidUnparsableData);
                        break;
                    case 53: // HumidifierStatus
                        // The humidifier status helper warns only when writingRx is true, so on
                        // this path it decodes without a warning.
                        ParseHumidifierStatus(eventEnumerator, settingID, prescriptionRawEvent.Data, false, out parsedPressureEvents, out hasPossiblyValidUnparsableData);
                        break;
                    case 55: // MaskResistanceViewScreens
                        ParseMaskResistanceViewScreens(eventEnumerator, settingID, prescriptionRawEvent.Data, out parsedPressureEvents, out hasPossiblyValidUnparsableData);
                        break;
                    case 54: // MaskResistanceLock
                        ParseMaskResistanceLock(eventEnumerator, settingID, prescriptionRawEvent.Data, out parsedPressureEvents, out hasPossiblyValidUnparsableData);
                        break;
                    case 56: // MaskResistanceSetting
                        ParseMaskResistanceSetting(eventEnumerator, settingID, prescriptionRawEvent.Data, out parsedPressureEvents, out hasPossiblyValidUnparsableData);
                        break;
                    case 58: // TubingTypeViewScreens
                        ParseTubeTypeViewScreens(eventEnumerator, settingID, prescriptionRawEvent.Data, out parsedPressureEvents, out hasPossiblyValidUnparsableData);
                        break;
                    case 57: // TubingTypeLock
                        ParseTubeTypeLock(eventEnumerator, settingID, prescriptionRawEvent.Data, out parsedPressureEvents, out hasPossiblyValidUnparsableData);
                        break;
                    case 59: // TubingTypeSetting
                    case 64: // TubingTypeRev1Setting
                        // Both tubing IDs share one helper. Only 64 accepts code 3, and any code
                        // the helper does not know throws UdfException, here and on the set-config
                        // path alike.
                        ParseTubeTypeSetting(eventEnumerator, settingID, prescriptionRawEvent.Data, out parsedPressureEvents, out hasPossiblyValidUnparsableData);
                        break;
                    case 60: // ViewoptionalScreens
                        ParseViewoptionalScreens(eventEnumerator, settingID, prescriptionRawEvent.Data, out parsedPressureEvents, out hasPossiblyValidUnparsableData);
                        break;
                    case 61: // BiLevelTrialDuration
                        ParseBilevelTrialDuration(eventEnumerator, settingID, prescriptionRawEvent.Data, out parsedPressureEvents, out hasPossiblyValidUnparsableData);
                        break;
                    case 62: // AutoOnSetting
                        ParseAutoOn(eventEnumerator, settingID, prescriptionRawEvent.Data, out parsedPressureEvents, out hasPossiblyValidUnparsableData);
                        break;
                    case 63: // AutoOffSetting
                        ParseAutoOff(eventEnumerator, settingID, prescriptionRawEvent.Data, out parsedPressureEvents, out hasPossiblyValidUnparsableData);
                        break;
                    default:
                        // Unknown IDs are recorded under a key that contains the ID, with the ID
                        // itself as the value. Example: ID 70 gives the entry "Unknown SettingID
                        // 70" = "70". The record's data bytes are not kept.
                        string unknownSettingIDKey = string.Format("Unknown SettingID {0}", settingID);
                                
                        // Reads the size byte and skips that many data bytes so the loop
                        // resynchronises on the next setting ID.
                        int size = eventEnumerator.TryGetNext();

                        // skip over the data of the unknown setting.
                        eventEnumerator.TryMove(size);

                        // Only the first occurrence is stored. A repeat is logged instead of
                        // calling Add, which would throw on the duplicate key.
                        if (prescriptionRawEvent.Data.ContainsKey(unknownSettingIDKey) == false)
                        {
                            // store the invalid data.
                            prescriptionRawEvent.Data.Add(unknownSettingIDKey, settingID.ToString(CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            // We will just log a warning if the same setting appears more than once.
                            Log.LogWarn(string.Format("The prescription set config packet has the setting ID {0} entered multiple times.", settingID), typeof(XpapFCV6PrescriptionParser));
                        }
                        RxMayHaveUnparsedUDF = true;
                        break;
                }

                // Add to our total list of SettingsChangeEvents for each setting in the prescription.
                if (parsedPressureEvents != null && parsedPressureEvents.Count > 0)
                {
                    // Events are appended in record order, which is also the order in which the
                    // statistics loop later forwards them to the summary builder.
                    pressureSettingsList.AddRange(parsedPressureEvents);
                }
                if (hasPossiblyValidUnparsableData)
                {
                    RxMayHaveUnparsedUDF = true;
                }
            }

            // For the GPAP/EZStart therapy variants, handle the removal of these settings
            if (session.TherapyModeVariant.Is(TherapyModeVariantFlags.GPAP) || session.TherapyModeVariant.Has(TherapyModeVariantFlags.EZAutoStart))
            {
                // Check for GPAP status.  if it's set to inactive then we remove the variant and alter the prescription data
                // to remove the variant.
                string gpapVariantKey = session.TherapyModeVariant.Is(TherapyModeVariantFlags.GPAP) ? "GPAP" : "EZAutoStart";

                // The status record stores "Active" or "Inactive" under a key chosen by its own
                // ID: 42 gives "GPAP", 66 gives "EZAutoStart". A variant must therefore be paired
                // with the matching ID. Example: variant GPAP with only record 66 present finds no
                // "GPAP" key and throws below.
                if (prescriptionRawEvent.Data.TryGetValue(gpapVariantKey, out string gpapStatus))
                {
                    if (gpapStatus == "Inactive")
                    {
                        session.TherapyModeVariant = TherapyModeVariantFlags.NotSet;
                    }
                }
                else
                {
                    // Reached whenever a GPAP or EZAutoStart variant survived the loop but the
                    // matching status key is absent, including when no record 42 or 66 appeared at
                    // all. session.Prescription has not been assigned when this throws.
                    throw new UdfException("EZStart variant must have GPAP status prescription setting", UDFParserErrorType.MissingRequiredUdfForParsing);
                }
            }

            // Written after every record has been handled, as "True" or "False" from
            // Boolean.ToString. It therefore covers unknown IDs as well as surplus or reserved-bit
            // reports.
            prescriptionRawEvent.Data.Add("RxHasUnParsedData", RxMayHaveUnparsedUDF.ToString(CultureInfo.InvariantCulture));
                
            // Mode and variant reach the summary only now, after comfort mapping and GPAP or
            // EZAutoStart clearing have had their final effect on the session.
            summaryBuilder.SetMode(session.TherapyMode);
            summaryBuilder.SetVariant(session.TherapyModeVariant);

            session.Prescription = prescriptionRawEvent.Data;

            // The as-cast yields null when the session's device data is of another type, and the
            // next line then throws NullReferenceException. This method therefore requires
            // NirvanaTherapyData on the session.
            NirvanaTherapyData deviceSpecificTherapyData = session.DeviceSpecificTherapySessionData as NirvanaTherapyData;
            deviceSpecificTherapyData.PressureSettings = pressureSettingsList;

            //Send pressure settings to summary builder
            foreach (SettingsChangeEvent pressureSetting in pressureSettingsList)
            {
                // Each pressure event is forwarded by its type. A type produced by several
                // records, such as Max CPAP from settings 12, 13 and 16, is passed to SetStatistic
                // once per occurrence, in list order.
                switch (pressureSetting.Type)
                {
                    case SettingsChangeEventType.SettingChange_CPAPPressure:
                        summaryBuilder.SetStatistic(MMAPTypes.CPAPLevel, pressureSetting.Value);
                        break;
                    case SettingsChangeEventType.SettingChange_EPAPPressure:
                        summaryBuilder.SetStatistic(MMAPTypes.EPAPLevel, pressureSetting.Value);
                        break;
                    case SettingsChangeEventType.SettingChange_IPAPPressure:
                        summaryBuilder.SetStatistic(MMAPTypes.IPAPLevel, pressureSetting.Value);
                        break;
                    case SettingsChangeEventType.SettingChange_Min_CPAPPressure:
                        summaryBuilder.SetStatistic(MMAPTypes.CPAPMin, pressureSetting.Value);
                        break;
                    case SettingsChangeEventType.SettingChange_Max_CPAPPressure:
                        summaryBuilder.SetStatistic(MMAPTypes.CPAPMax, pressureSetting.Value);
                        break;
                    case SettingsChangeEventType.SettingChange_EPAPMinimum:
                        summaryBuilder.SetStatistic(MMAPTypes.EPAPMin, pressureSetting.Value);
                        break;
                    case SettingsChangeEventType.SettingChange_IPAPMaximum:
                        summaryBuilder.SetStatistic(MMAPTypes.IPAPMax, pressureSetting.Value);
                        break;
                    // Pressure-support events from setting 15 and the PressureStatus type have no
                    // matching statistic here and are passed over without error.
                    case SettingsChangeEventType.SettingChange_Min_IPAPPressure:
                    case SettingsChangeEventType.SettingChange_Max_IPAPPressure:
                    case SettingsChangeEventType.SettingChange_PressureStatus:
                        break;
                    default:
                        // Any other event type throws. A helper that starts producing a new
                        // SettingsChangeEventType needs a case here before session-begin parsing
                        // can succeed.
                        throw new UdfException("Unknown pressure setting type", UDFParserErrorType.UnknownUDFEventKeyReadingUDF, pressureSetting);
                }
            }

            return prescriptionRawEvent;
        }
        
        #endregion


        #region Receive Prescription Packet Method

        /// <summary>
        /// Parses the prescription setting from the set device config packet.
        /// </summary>
        /// <param name="udfPacket"></param>
        /// <param name="eventEnumerator"></param>
        /// <param name="RxMayHaveUnparsedUDF"></param>
        internal static void ParseSetConfigRequestPacket(UDFv3SetConfigRequestPacket udfPacket, DataEnumerator eventEnumerator, out bool RxMayHaveUnparsedUDF)
        {
            // create an empty event for prescription data.
            RawEvent prescriptionRawEvent = new RawEvent("Prescription");

            // The event is attached to the packet before any record is parsed. Because the helpers
            // write into its Data dictionary, whatever was decoded before a UdfException or
            // duplicate-key exception is still on the packet.
            udfPacket.RawEvents.Add(prescriptionRawEvent);

            int settingID = -1;

            RxMayHaveUnparsedUDF = false;
            // Same record loop and dispatch as ParseFromSessionBegin, but with writingRx true.
            // Pressure and ramp-duration range checks are off, no session or summary is touched,
            // and mode, variant, event lists and comfort values come back as locals and go no
            // further. No comfort-mode mapping or GPAP clearing happens on this path.
            while (eventEnumerator.MoveNext())
            {
                settingID = eventEnumerator.CurrentByte;
                
                // Reset for each record so one helper's surplus-data report does not carry over
                // into the next.
                bool hasPossiblyValidUnparsableData = false;
                switch (settingID)
                {
                    case 0: // TherapyModeSetting
                        ParseTherapyModeSetting(eventEnumerator, settingID, prescriptionRawEvent.Data, out TherapyModes therapyMode, out hasPossiblyValidUnparsableData);
                        break;
                    case 1: // TherapyModeVariantSetting
                        ParseTherapyModeVariant(eventEnumerator, settingID, prescriptionRawEvent.Data, out TherapyModeVariantFlags therapyModeVariant, out hasPossiblyValidUnparsableData);
                        break;
                    case 10: // CPAPSetting
                        // With true, the pressure range check is skipped, so any byte from 0 to
                        // 255 is accepted and stored as value / 10. Example: 250 stores "25".
                        ParseCPAPSetting(eventEnumerator, settingID, prescriptionRawEvent.Data, true, out List<SettingsChangeEvent> cpapEvents, out hasPossiblyValidUnparsableData);
                        break;
                    case 11: // PressureStatusSetting
                        ParseCPAPCheckPressures(eventEnumerator, settingID, prescriptionRawEvent.Data, out List<SettingsChangeEvent> cpapCheckEvents, out hasPossiblyValidUnparsableData);
                        break;
                    case 13: // AutoCPAPPressures
                        ParseAutoCPAPPressures(eventEnumerator, settingID, prescriptionRawEvent.Data, true, out List<SettingsChangeEvent> autoCPAPEvents, out hasPossiblyValidUnparsableData);
                        break;
                    case 14: // BilevelPressures
                        ParseBiLevelPressures(eventEnumerator, settingID, prescriptionRawEvent.Data, true, out List<SettingsChangeEvent> biLevelEvents, out hasPossiblyValidUnparsableData);
                        break;
                    case 15: // AutoBilevelPreesures
                        ParseAutoBiLevelPressures(eventEnumerator, settingID, prescriptionRawEvent.Data, true, out List<SettingsChangeEvent> autoBilevelEvents, out hasPossiblyValidUnparsableData);
                        break;
                    case 41: // ResetGPAP
                    case 65: // ResetEZAutoStart
                        // With true, the reset helper stays silent. It treats the set-config path
                        // as the one where reset records belong.
                        ParseResetGPAP(eventEnumerator, settingID, prescriptionRawEvent.Data, true, out hasPossiblyValidUnparsableData);
                        break;
                    case 12: // CPAPCheckStatus 
                        // The CPAP-Check status helper logs a warning on this path because it
                        // treats setting 12 as read-only. It still decodes all three pressures.
                        ParseCPAPCheckStatusPressures(eventEnumerator, settingID, prescriptionRawEvent.Data, true, out List<SettingsChangeEvent> cpapCheckStatusEvents, out hasPossiblyValidUnparsableData);
                        break;
                    case 16: // AutoTrialPressures
                        ParseAutoTrialPressures(eventEnumerator, settingID, prescriptionRawEvent.Data, true, out List<SettingsChangeEvent> autoTrialEvents, out hasPossiblyValidUnparsableData);
                        break;
                    case 42: // GPAPStatus
                    case 66: // EZAutoStartStatus
                        // On this path the status is recorded only as the dictionary entry
                        // "Active" or "Inactive" under "GPAP" or "EZAutoStart", depending on the
                        // ID.
                        ParseGPAPStatus(eventEnumerator, settingID, prescriptionRawEvent.Data, out List<SettingsChangeEvent> gpapEvents, out hasPossiblyValidUnparsableData, out bool gpapActive);
                        break;
                    case 43: // UDFRampType 
                        ParseRampType(eventEnumerator, settingID, prescriptionRawEvent.Data, out List<SettingsChangeEvent> rampEvents , out hasPossiblyValidUnparsableData);
                        break;
                    case 44: // UDFRampDuration
                        // With true, ramp durations that exceed 45 or are not multiples of 5 are
                        // stored as they are, without throwing.
                        ParseRampDuration(eventEnumerator, settingID, prescriptionRawEvent.Data, true, out List<SettingsChangeEvent> rampDurationEvents, out hasPossiblyValidUnparsableData);
                        break;
                    case 45: // UDFRampPressure
                        ParseRampPressure(eventEnumerator, settingID, prescriptionRawEvent.Data, out List<SettingsChangeEvent> rampPressureEvents, out hasPossiblyValidUnparsableData);
                        break;
                    case 47: // DailyComfortFeaturesLocked
                        ParseComfortFeatureLock(eventEnumerator, settingID, prescriptionRawEvent.Data, out List<SettingsChangeEvent> dailyComforLockEvents, out hasPossiblyValidUnparsableData);
                        break;
                    case 46: // DailyComfortFeaturesControl 
                        // The comfort type is decoded and stored as a string only. Without the
                        // mode mapping, a type that does not fit the therapy mode does not throw
                        // here.
                        ParseComfortFeatureControl(eventEnumerator, settingID, prescriptionRawEvent.Data, out List<SettingsChangeEvent> dailyComfortCtrlEvents, out hasPossiblyValidUnparsableData, out bool dailyComfortEnabled, out XpapFC6ComfortTypeCodes comfortType);
                        break;
                    case 48: // DailyComofortFeaturesSetting
                        // The comfort byte is stored whatever record 46 said. The session path, by
                        // contrast, needs comfort enabled before it emits an event.
                        ParseComfortFeatureSetting(eventEnumerator, settingID, prescriptionRawEvent.Data, out List<SettingsChangeEvent> dailyComfortEvents, out hasPossiblyValidUnparsableData, out byte comfortSetting);
                        break;
                    case 49: // HeatedTubeTempControl
                        // With true, settings 49, 50 and 51 decode without the read-only warning
                        // they log on the session path.
                        ParseHeatedTubeTempControl(eventEnumerator, settingID, prescriptionRawEvent.Data, true, out List<SettingsChangeEvent> heatedEvents, out hasPossiblyValidUnparsableData);
                        break;
                    case 50: // HumidifierControl
                        ParseHumidifierControl(eventEnumerator, settingID, prescriptionRawEvent.Data, true, out List<SettingsChangeEvent> humidifierEvents, out hasPossiblyValidUnparsableData);
                        break;
                    case 51: // HumidificationModeControl
                        ParseHumidificationModeControl(eventEnumerator, settingID, prescriptionRawEvent.Data, true, out List<SettingsChangeEvent> humidificationModeEvents, out hasPossiblyValidUnparsableData);
                        break;
                    case 53: // HumidifierStatus
                        ParseHumidifierStatus(eventEnumerator, settingID, prescriptionRawEvent.Data, true, out List<SettingsChangeEvent> humidiStatusEvents, out hasPossiblyValidUnparsableData);
                        break;
                    case 55: // MaskResistanceViewScreens
                        ParseMaskResistanceViewScreens(eventEnumerator, settingID, prescriptionRawEvent.Data, out List<SettingsChangeEvent> maskResistEvents, out hasPossiblyValidUnparsableData);
                        break;
                    case 54: // MaskResistanceLock
                        ParseMaskResistanceLock(eventEnumerator, settingID, prescriptionRawEvent.Data, out List<SettingsChangeEvent> maskLockEvents, out hasPossiblyValidUnparsableData);
                        break;
                    case 56: // MaskResistanceSetting
                        ParseMaskResistanceSetting(eventEnumerator, settingID, prescriptionRawEvent.Data, out List<SettingsChangeEvent> maskResistSettingEvents, out hasPossiblyValidUnparsableData);
                        break;
                    case 58: // TubingTypeViewScreens
                        ParseTubeTypeViewScreens(eventEnumerator, settingID, prescriptionRawEvent.Data, out List<SettingsChangeEvent> tubingTypeViewScreenEvents, out hasPossiblyValidUnparsableData);
                        break;
                    case 57: // TubingTypeLock
                        ParseTubeTypeLock(eventEnumerator, settingID, prescriptionRawEvent.Data, out List<SettingsChangeEvent> tubingTypeLockEvent, out hasPossiblyValidUnparsableData);
                        break;
                    case 59: // TubingTypeSetting
                    case 64: // TubingTypeRev1Setting
                        // Tubing codes are validated on this path too. Code 3 under ID 59, or any
                        // code above 3, throws UdfException.
                        ParseTubeTypeSetting(eventEnumerator, settingID, prescriptionRawEvent.Data, out List<SettingsChangeEvent> tubeTypeEvents, out hasPossiblyValidUnparsableData);
                        break;
                    case 60: // ViewoptionalScreens
                        ParseViewoptionalScreens(eventEnumerator, settingID, prescriptionRawEvent.Data, out List<SettingsChangeEvent> optionalScreenEvents, out hasPossiblyValidUnparsableData);
                        break;
                    case 61: // BiLevelTrialDuration
                        ParseBilevelTrialDuration(eventEnumerator, settingID, prescriptionRawEvent.Data, out List<SettingsChangeEvent> biLevelTrailEvents, out hasPossiblyValidUnparsableData);
                        break;
                    case 62: // AutoOnSetting
                        ParseAutoOn(eventEnumerator, settingID, prescriptionRawEvent.Data, out List<SettingsChangeEvent> autoOnEvents, out hasPossiblyValidUnparsableData);
                        break;
                    case 63: // AutoOffSetting
                        ParseAutoOff(eventEnumerator, settingID, prescriptionRawEvent.Data, out List<SettingsChangeEvent> autoOffEvents, out hasPossiblyValidUnparsableData);
                        break;
                    default:
                        string unknownSettingIDKey = string.Format("Unknown SettingID {0}", settingID);

                        // Skips the unknown record's data using its size byte, as the session path
                        // does, so the next MoveNext lands on the following ID.
                        int size = eventEnumerator.TryGetNext();

                        // skip over the data of the unknown setting.
                        eventEnumerator.TryMove(size);

                        if (prescriptionRawEvent.Data.ContainsKey(unknownSettingIDKey) == false)
                        {
                            // store the invalid data.
                            prescriptionRawEvent.Data.Add(unknownSettingIDKey, settingID.ToString(CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            // We will just log a warning if the same setting appears more than once.
                            Log.LogWarn(string.Format("The prescription set config packet has the setting ID {0} entered multiple times.", settingID), typeof(XpapFCV6PrescriptionParser));
                        }
                        RxMayHaveUnparsedUDF = true;
                        break;
                }

                if (hasPossiblyValidUnparsableData)
                {
                    RxMayHaveUnparsedUDF = true;
                }
            }

            // Added after the loop, so the flag covers all records. No helper writes a key of this
            // name, so the Add does not collide.
            prescriptionRawEvent.Data.Add("RxHasUnParsedData", RxMayHaveUnparsedUDF.ToString(CultureInfo.InvariantCulture));
        }

        #endregion


        #region Helper Methods

        #region Therapy Mode Parsing Helper Methods

        /// <summary>
        /// Parses the therapy mode setting by converting our UDF mode enum to the PTDTherapyMode enum, that we use within the database.
        /// This einal enum val is output as the therapyMode out param, with a Prescription entry added to settings for further fileprocessing.
        /// This is used by both session begin and rx from device packets to set therapy mode.
        /// </summary>
        /// <param name="eventEnumerator"></param>
        /// <param name="settingID"></param>
        /// <param name="settings"></param>
        /// <param name="therapyMode"></param>
        /// <param name="hasPossiblyValidUnparsableData"></param>
        private static void ParseTherapyModeSetting(DataEnumerator eventEnumerator,
                                                                                          int settingID,
                                                                                          Dictionary<string, string> settings,
                                                                                          out TherapyModes therapyMode,
                                                                                          out bool hasPossiblyValidUnparsableData)
        {
            // The defaults let callers read both outputs even on the mismatched-ID path. There no
            // data byte is read and therapyMode stays NotSet.
            therapyMode = TherapyModes.NotSet;
            hasPossiblyValidUnparsableData = false;

            // The size byte is read before the ID check, so even the mismatch path consumes it.
            // Every helper in this class reads in this order.
            int size = eventEnumerator.TryGetNext();

            if (settingID == 0)
            {
                // One data byte selects the mode, 0 to 4. Example: 0x02 yields BiLevel and stores
                // "BiLevel". Any other value logs a warning, and the enum name "NotSet" is stored.
                byte sid0 = eventEnumerator.TryGetNext();
                
                // from XPAP
                switch(sid0)
                {
                    case 0x00: // Continuous Positive Airway Pressure
                        therapyMode = TherapyModes.CPAP;
                        break;
                    case 0x01: // Auto Positive Airway Pressure
                        therapyMode = TherapyModes.AutoCPAP;
                        break;
                    case 0x02: // Bi-level Positive Airway Pressure
                        therapyMode = TherapyModes.BiLevel;
                        break;
                    case 0x03: // Auto-level Positive Airway Pressure  rev5 
                        therapyMode = TherapyModes.AutoBiLevel;
                        break;
                    case 0x04: // Automatic Volume Assured Pressure Support rev6
                        therapyMode = TherapyModes.AVAPS;
                        break;
                    default:
                        Log.LogWarn(string.Format("Unexpected  value for Setting ID {0}. Expected 0-4 Actual {1}",
                                                                                0, sid0),
                                                                                typeof(XpapFCV6PrescriptionParser));
                        break;
                }

                settings.Add("Therapy Mode", therapyMode.ToString());

                // Bytes beyond the single mode byte are skipped and reported as possibly valid
                // unparsed data. Example: size 3 skips 2.
                if (size > 1)
                {
                    eventEnumerator.TryMove(size - 1);
                    hasPossiblyValidUnparsableData = true;

                    Log.LogWarn(string.Format("Unexpected Therapy Mode ID 0 size. Expected 1 Actual {0}",
                                                               size.ToString(CultureInfo.InvariantCulture)),
                                                                typeof(XpapFCV6PrescriptionParser));
                }
            }
            else
            {
                // Reached only when a caller passes an ID other than 0. The two dispatch loops
                // send only ID 0 here.
                hasPossiblyValidUnparsableData = true;
                Log.LogWarn(string.Format("Unexpected Therapy Mode ID. Expected 0 Actual {0}", 
                                            settingID.ToString(CultureInfo.InvariantCulture)), 
                                            typeof(XpapFCV6PrescriptionParser));
            }
        }

        /// <summary>
        /// Parses therapy mode variant setting by combining flags together and converting our UDF therapy mode variant from bitmask to enum.
        /// The single enum is returned as an out param for further processing, and a setting entered for further prescription file processing.
        /// This is needed since there are now multiple variants that be stored within the single UDF byte.  This method differs slightly 
        /// if used during session begin or rx from device packet handling.
        /// </summary>
        /// <param name="eventEnumerator"></param>
        /// <param name="settingID"></param>
        /// <param name="settings"></param>
        /// <param name="variant"></param>
        /// <param name="hasUnparsedData"></param>
        private static void ParseTherapyModeVariant(DataEnumerator eventEnumerator, 
                                                                                        int settingID, 
                                                                                        Dictionary<string, string> settings, 
                                                                                        out TherapyModeVariantFlags variant, 
                                                                                        out bool hasUnparsedData)
        {
            hasUnparsedData = false;
            variant = TherapyModeVariantFlags.NotSet;

             // The size byte picks the encoding. Size 1 means a numbered value; any other size
             // means a second byte holding bit flags.
             int size = eventEnumerator.TryGetNext();

            if (settingID == 1)
            {
                // the variant uses bit masks so there can be up to two bits set in the settingID 1 byte.  Handle both cases
                int expectedVarSize;
                int sid1 = eventEnumerator.TryGetNext();
                // One-byte form: the value is an index. Example: 0x02 stores "Auto-Trial" and
                // returns AutoTrial. Values above 3 store "unknown value N" and leave the variant
                // NotSet.
                if (size == 1)
                {
                    expectedVarSize = 1;
                    switch (sid1)
                    {
                        case 0x00:
                            settings.Add("Therapy Mode Variant", "none");
                            variant = TherapyModeVariantFlags.NotSet;
                            break;
                        case 0x01:
                            settings.Add("Therapy Mode Variant", "GPAP");
                            variant = TherapyModeVariantFlags.GPAP;
                            break;
                        case 0x02:
                            settings.Add("Therapy Mode Variant", "Auto-Trial");
                            variant = TherapyModeVariantFlags.AutoTrial;
                            break;
                        case 0x03:
                            settings.Add("Therapy Mode Variant", "Opti-Start");
                            variant = TherapyModeVariantFlags.OptiStart;
                            break;
                        default:
                            settings.Add("Therapy Mode Variant", string.Format("unknown value {0}", sid1));
                           Log.LogWarn(string.Format("Unexpected  value for Setting ID {0}. Expected 0-3 Actual {1}",
                                                                                1, sid1),
                                                                                typeof(XpapFCV6PrescriptionParser));
                           break;
                    }
                }
                else
                {
                    // Two-byte form: the variant comes from the second data byte, a mask with one
                    // flag per variant in bits 7 to 4. Only single flags and the pair 0x30 are
                    // recognised. Any other combination, such as 0xC0, is logged and stored as
                    // "unknown value 192", leaving the variant NotSet.
                    expectedVarSize = 2;
                    int sid2 = eventEnumerator.TryGetNext();
                    switch (sid2)
                    {
                        case 0x00:
                            settings.Add("Therapy Mode Variant", "none");
                            break;
                        case 0x80:
                            settings.Add("Therapy Mode Variant", "GPAP");
                            variant = TherapyModeVariantFlags.GPAP;
                            break;
                        case 0x40:
                            settings.Add("Therapy Mode Variant", "Auto-Trial");
                            variant = TherapyModeVariantFlags.AutoTrial;
                            break;
                        case 0x20:
                            settings.Add("Therapy Mode Variant", "Opti-Start");
                            variant = TherapyModeVariantFlags.OptiStart;
                            break;
                        case 0x10:
                            settings.Add("Therapy Mode Variant", "EZAutoStart");
                            variant = TherapyModeVariantFlags.EZAutoStart;
                            break;
                        case 0x30:
                            // 0x30 is the only combination that is mapped. Both flags are ORed
                            // onto the NotSet start value, and one combined label is stored.
                            variant = variant | TherapyModeVariantFlags.EZAutoStart;
                            variant = variant | TherapyModeVariantFlags.OptiStart;
                            settings.Add("Therapy Mode Variant", "EZAutoStart,Opti-Start");
                            break;
                        default:
                            settings.Add("Therapy Mode Variant", string.Format("unknown value {0}", sid2));
                            Log.LogWarn(string.Format("Unexpected  value for Setting ID {0}. Expected 0x00, 0x10, 0x20, 0x30, 0x40, or 0x80  Actual {1}",
                                                 1, sid2),
                                             typeof(XpapFCV6PrescriptionParser));
                            break;
                    }
                }

                // expectedVarSize is 1 or 2 depending on the branch taken. Any larger size skips
                // the rest and flags it. Example: size 3 in the flag form reads two bytes and
                // skips one.
                if((size != expectedVarSize) && (size > 0))
                {
                    eventEnumerator.TryMove(size - expectedVarSize);
                    hasUnparsedData = true;
                    Log.LogWarn(string.Format("Unexpected Setting ID {0} size. Expected {1} Actual {2}",
                                                              settingID, expectedVarSize.ToString(CultureInfo.InvariantCulture), size.ToString(CultureInfo.InvariantCulture)),
                                                              typeof(XpapFCV6PrescriptionParser));
                }
            }
            else
            {
                // Only the size byte has been consumed here, and nothing is added to the
                // dictionary.
                hasUnparsedData = true;
                Log.LogWarn(string.Format("Unexpected Setting. Expected {0} Actual {1}",
                                            1, settingID.ToString(CultureInfo.InvariantCulture)), 
                                            typeof(XpapFCV6PrescriptionParser));
            }
        }

        #endregion

        #region CPAP Pressures Setting Parser Methods

        /// <summary>
        /// Parses both sets of CPAP Pressure settings.  The Received Prescription, and the Session Begin Packet.
        /// </summary>
        /// <param name="eventEnumerator"></param>
        /// <param name="settingID"></param>
        /// <param name="settings"></param>
        /// <param name="writingRx"></param>
        /// <param name="settingChangeEvents"></param>
        /// <param name="hasPossiblyValidUnparsableData"></param>
        private static void ParseCPAPSetting(DataEnumerator eventEnumerator, 
                                                                          int settingID, 
                                                                          Dictionary<string, string> settings,
                                                                          bool writingRx,
                                                                          out List<SettingsChangeEvent> settingChangeEvents, 
                                                                          out bool hasPossiblyValidUnparsableData)
        {
            hasPossiblyValidUnparsableData = false;
            settingChangeEvents = new List<SettingsChangeEvent>();
            int size = eventEnumerator.TryGetNext();

            if (settingID == 10)
            {
                // One byte scaled by 0.1. Example: 95 gives 9.5 and is stored as "9.5", while 100
                // gives 10 and is stored as "10", because float formatting drops the zero
                // fraction. With writingRx false the byte must lie in 40 to 200.
                SettingsChangeEvent cpapEvent = ParseSinglePressureSetting(eventEnumerator, SettingsChangeEventType.SettingChange_CPAPPressure, writingRx);
                settingChangeEvents.Add(cpapEvent);
                settings.Add("CPAPSetting", cpapEvent.Value.ToString(CultureInfo.InvariantCulture));

                // Surplus bytes beyond the single pressure byte are skipped and flagged. Sizes 0
                // and 1 skip nothing.
                if ((size != 1) && (size > 0))
                {
                    eventEnumerator.TryMove(size - 1);
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn(string.Format("Unexpected CPAP Pressure Setting ID 10 size. Expected 1 Actual {0}",
                                                        size.ToString(CultureInfo.InvariantCulture)),
                                                        typeof(XpapFCV6PrescriptionParser));
                }
            }
            else
            {
                // On an ID mismatch the event list stays empty, the dictionary is untouched, and
                // only the size byte has been consumed.
                hasPossiblyValidUnparsableData = true;
                Log.LogWarn(string.Format("Unexpected CPAP Pressure Setting. Expected 0 Actual {0}", 
                                          settingID.ToString(CultureInfo.InvariantCulture)), 
                                          typeof(XpapFCV6PrescriptionParser));
            }
        }

        #endregion

        #region Humidifier and Heated Tube Parsers

        /// <summary>
        /// Parses the information regarding humidification and tube temperature for the rx from device packet.
        /// </summary>
        /// <param name="eventEnumerator"></param>
        /// <param name="settingID"></param>
        /// <param name="settings"></param>
        /// <param name="writingRx"></param>
        /// <param name="settingChangeEvents"></param>
        /// <param name="hasPossiblyValidUnparsableData"></param>
        private static void ParseHumidifierStatus(DataEnumerator eventEnumerator,
                                                                            int settingID,
                                                                            Dictionary<string, string> settings,
                                                                            bool writingRx,
                                                                            out List<SettingsChangeEvent> settingChangeEvents,
                                                                            out bool hasPossiblyValidUnparsableData)
        {
            hasPossiblyValidUnparsableData = false;
            settingChangeEvents = new List<SettingsChangeEvent>();

            int size = eventEnumerator.TryGetNext();

            if (settingID == 53)
            {
                // Logs when called from the set-config path, where writingRx is true, because this
                // status is treated as device-reported only. Decoding still proceeds.
                if (writingRx == true)
                {
                    Log.LogWarn("Humidifier Status SettingID 53 should be readonly.",
                                        typeof (XpapFCV6PrescriptionParser));
                }

                // Two data bytes. The first carries the humidification method and the humidifier
                // setting, the second the heated-tube setting and the humidity level.
                byte sid53 = eventEnumerator.TryGetNext();
                byte sid39 = eventEnumerator.TryGetNext();

                // The top three bits of the first byte select the method, 0 to 7. Values not
                // defined in HumidificationMethod keep the placeholder -1, which Enum.ToString
                // renders as "-1". In that case neither detail entry below is written.
                int humidificationMethod = (int) (sid53 >> 5);
                var humidificationMethodStatus = (HumidificationMethod)(-1);
                if (Enum.IsDefined(typeof(HumidificationMethod), humidificationMethod) == true)
                {
                    humidificationMethodStatus = (HumidificationMethod)Enum.ToObject(typeof(HumidificationMethod), humidificationMethod);
                }

                settings.Add("Humidification Status", humidificationMethodStatus.ToString());

                // Only one group of detail fields is stored, chosen by the method. A humidifier,
                // or no humidifier, uses bits 4 to 2 of the first byte. Example: 0x54 gives (0x54
                // >> 2) & 7 = 5.
                if (humidificationMethodStatus == HumidificationMethod.NoHumidifier ||
                    humidificationMethodStatus == HumidificationMethod.Humidifier)
                {
                    int humidificationSetting = (sid53 >> 2) & 7;
                    settings.Add("Humidifier Setting", humidificationSetting.ToString(CultureInfo.InvariantCulture));
                }
                else if (humidificationMethodStatus == HumidificationMethod.HeatedTube)
                {
                    // Heated-tube branch reads the second byte. Example: 0xB4 (1011 0100) gives
                    // heated-tube setting 5 from bits 7 to 5 and humidity level (0xB4 >> 2) & 7 =
                    // 5 from bits 4 to 2.
                    int heatedTubeSetting = (sid39 >> 5) & 7;
                    // Setting 49 writes this same key. A block holding both 49 and a heated-tube
                    // record 53 throws ArgumentException on the second Add.
                    settings.Add("HeatedTubeSetting", heatedTubeSetting.ToString(CultureInfo.InvariantCulture));

                    int humidityLevel = (sid39 >> 2) & 7;
                    settings.Add("Humidity Level Setting", humidityLevel.ToString(CultureInfo.InvariantCulture));
                }

                // Bit 1 (mask 2) of each data byte is checked as reserved. If set, the record is
                // flagged as possibly holding data this parser does not decode.
                bool ignoreBit1Value = Convert.ToBoolean(sid53 & 2);
                if(ignoreBit1Value == true)
                {
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn("Humidifier Status Setting ID 53 byte Zero has more data than we can parse.",
                                        typeof (XpapFCV6PrescriptionParser));
                }

                bool ignoreValue2 = Convert.ToBoolean(sid39 & 2);
                if (ignoreValue2 == true)
                {
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn("Humidifier Status Setting ID 39 byte zero has more data than we can parse.",
                                        typeof (XpapFCV6PrescriptionParser));
                }

                // Two bytes are expected here. Surplus beyond them is skipped and flagged, e.g.
                // size 3 skips 1.
                if ((size != 2) && (size > 0))
                {
                    eventEnumerator.TryMove(size - 2);
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn(String.Format("Unexpected Humidifier_Status Setting ID {0} size. Expected {1} Actual {2}", 
                                                       53, 2.ToString(CultureInfo.InvariantCulture), 
                                                       size.ToString(CultureInfo.InvariantCulture)), 
                                                       typeof(XpapFCV6PrescriptionParser));
                }
            }
            else
            {
                hasPossiblyValidUnparsableData = true;
                Log.LogWarn(String.Format("Unexpected Humidifier_Status Setting. Expected {0} Actual {1}", 53, 
                                            settingID.ToString(CultureInfo.InvariantCulture)), 
                                            typeof(XpapFCV6PrescriptionParser));
            }
        }
        #endregion

        #region Auto Pressures Setting Parser Methods
 
        /// <summary>
        /// Parses both RX and session Begin packets that contain the Auto CPAP pressures.
        /// </summary>
        /// <param name="eventEnumerator"></param>
        /// <param name="settingID"></param>
        /// <param name="settings"></param>
        /// <param name="writingRx"></param>
        /// <param name="settingChangeEvents"></param>
        /// <param name="hasPossiblyValidUnparsableData"></param>
        private static void ParseAutoCPAPPressures(DataEnumerator eventEnumerator,
                                                                                   int settingID,
                                                                                   Dictionary<string, string> settings,
                                                                                   bool writingRx,
                                                                                   out List<SettingsChangeEvent> settingChangeEvents,
                                                                                   out bool hasPossiblyValidUnparsableData)
        {
            hasPossiblyValidUnparsableData = false;
            settingChangeEvents = new List<SettingsChangeEvent>();

            int size = eventEnumerator.TryGetNext();

            if (settingID == 13)
            {
                // Reads min then max, following the byte order of the record. Each is one byte
                // scaled by 0.1. On the session path each must lie in 40 to 200 raw, i.e. 4.0 to
                // 20.0, or UdfException is thrown. Example: bytes 50, 150 store "5" and "15".
                SettingsChangeEvent minCPAPEvent = ParseSinglePressureSetting(eventEnumerator, SettingsChangeEventType.SettingChange_Min_CPAPPressure, writingRx);
                SettingsChangeEvent maxCPAPEvent = ParseSinglePressureSetting(eventEnumerator, SettingsChangeEventType.SettingChange_Max_CPAPPressure, writingRx);
                settingChangeEvents.Add(minCPAPEvent);
                settings.Add("Minimum_Pressure", minCPAPEvent.Value.ToString(CultureInfo.InvariantCulture));
                settingChangeEvents.Add(maxCPAPEvent);
                settings.Add("Maximum_Pressure", maxCPAPEvent.Value.ToString(CultureInfo.InvariantCulture));

                // Two bytes are expected. Surplus is skipped and flagged, e.g. size 4 skips 2.
                if ((size != 2) && (size > 0))
                {
                    eventEnumerator.TryMove(size - 2);
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn(string.Format("Unexpected Auto CPAP Pressure Setting ID 12 size. "+
                                                                            "Expected {0} Actual {1}",
                                                        2.ToString(CultureInfo.InvariantCulture), size.ToString(CultureInfo.InvariantCulture)),
                                                        typeof(XpapFCV6PrescriptionParser));
                }
            }
            else
            {
                hasPossiblyValidUnparsableData = true;
                Log.LogWarn(string.Format("Unexpected Auto CPAP Pressure Setting. Expected {0} Actual {1}", 
                                          13,
                                          settingID.ToString(CultureInfo.InvariantCulture)), typeof(XpapFCV6PrescriptionParser));
            }
        }

        /// <summary>
        /// Parses both bilevel (aka S mode) prescription and session begin packet setting 14.
        /// </summary>
        /// <param name="eventEnumerator"></param>
        /// <param name="settingID"></param>
        /// <param name="settings"></param>
        /// <param name="writingRx"></param>
        /// <param name="settingChangeEvents"></param>
        /// <param name="hasPossiblyValidUnparsableData"></param>
        private static void ParseBiLevelPressures(DataEnumerator eventEnumerator,
                                                                               int settingID,
                                                                               Dictionary<string, string> settings,
                                                                               bool writingRx,
                                                                               out List<SettingsChangeEvent> settingChangeEvents,
                                                                               out bool hasPossiblyValidUnparsableData)
        {
            hasPossiblyValidUnparsableData = false;
            settingChangeEvents = new List<SettingsChangeEvent>();

            int size = eventEnumerator.TryGetNext();

            if (settingID == 14)
            {
                // EPAP is the first byte and IPAP the second. On the session path both use the
                // bilevel range 40 to 250 raw (4.0 to 25.0). Example: bytes 50, 120 give 5 and 12.
                SettingsChangeEvent epapEvent = ParseSinglePressureSetting(eventEnumerator, SettingsChangeEventType.SettingChange_EPAPPressure, writingRx);
                SettingsChangeEvent ipapEvent = ParseSinglePressureSetting(eventEnumerator, SettingsChangeEventType.SettingChange_IPAPPressure, writingRx);
                settingChangeEvents.Add(epapEvent);
                settings.Add("EPAPSetting", epapEvent.Value.ToString(CultureInfo.InvariantCulture));
                settingChangeEvents.Add(ipapEvent);
                settings.Add("IPAPSetting", ipapEvent.Value.ToString(CultureInfo.InvariantCulture));

                // Two bytes are expected. Surplus beyond them is skipped and flagged.
                if ((size != 2) && (size > 0))
                {
                    eventEnumerator.TryMove(size - 2);
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn(String.Format("Unexpected Bilevel Pressure Setting ID {0} size. Expected {1} Actual {2}", 
                                                       14, 
                                                       2.ToString(CultureInfo.InvariantCulture), 
                                                       size.ToString(CultureInfo.InvariantCulture)), 
                                                       typeof(XpapFCV6PrescriptionParser));
                }
            }
            else
            {
                hasPossiblyValidUnparsableData = true;
                Log.LogWarn(String.Format("Unexpected Bilevel Pressure Setting. Expected {0} Actual {1}", 
                                   14, 
                                   settingID.ToString(CultureInfo.InvariantCulture)), 
                                   typeof(XpapFCV6PrescriptionParser));
            }
        }

        /// <summary>
        /// Parses the resett gpap settting FN 107
        /// </summary>
        /// <param name="eventEnumerator"></param>
        /// <param name="settingID"></param>
        /// <param name="settings"></param>
        /// <param name="writingRx"></param>
        /// <param name="hasPossiblyValidUnparsableData"></param>
        private static void ParseResetGPAP(DataEnumerator eventEnumerator,
                                                                     int settingID,
                                                                     Dictionary<string, string> settings,
                                                                     bool writingRx,
                                                                     out bool hasPossiblyValidUnparsableData)
        {
            hasPossiblyValidUnparsableData = false;

            // Warns when called from the session-begin path. The helper treats a reset as a
            // command written to the device, not a value the device reports.
            if (writingRx == false)
            {
                Log.LogWarn("Received the Reset GPAP setting which should be write only.",
                                    typeof(XpapFCV6PrescriptionParser));
            }

            int size = eventEnumerator.TryGetNext();

            // The key depends on the ID: 41 gives "ResetGPAP", any other ID gives
            // "ResetEZAutoStart". The stored value is always "True", because the record's presence
            // is the whole command.
            string resetGPAPString = settingID == 41 ? "ResetGPAP" : "ResetEZAutoStart";
            if ((settingID == 41) || (settingID == 65))
            {
                settings.Add(resetGPAPString, true.ToString());

                // No data bytes are expected, so every data byte present is skipped and the record
                // flagged. Example: size 2 skips 2.
                if ((size != 0) && (size > 0))
                {
                    eventEnumerator.TryMove(size);
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn(string.Format("Unexpected Setting ID {0} size. Expected {1} Actual {2}",
                                                        settingID, 0.ToString(CultureInfo.InvariantCulture), size.ToString(CultureInfo.InvariantCulture)),
                                                        typeof(XpapFCV6PrescriptionParser));
                }
            }
            else
            {
                // With an unexpected ID, the key computed above only appears in the log message,
                // and nothing is added to the dictionary.
                hasPossiblyValidUnparsableData = true;
                Log.LogWarn(String.Format("Unexpected {0} Reset Setting. Expected {1} or {2} Actual {3}", resetGPAPString,
                                    41, 65, settingID.ToString(CultureInfo.InvariantCulture)),
                                    typeof(XpapFCV6PrescriptionParser));
            }
        }


        /// <summary>
        /// Parses both presc and session begin pressures for setting ID 15.
        /// </summary>
        /// <param name="eventEnumerator"></param>
        /// <param name="settingID"></param>
        /// <param name="settings"></param>
        /// <param name="writingRx"></param>
        /// <param name="settingChangeEvents"></param>
        /// <param name="hasPossiblyValidUnparsableData"></param>
        private static void ParseAutoBiLevelPressures(DataEnumerator eventEnumerator,
                                                                                   int settingID,
                                                                                   Dictionary<string, string> settings,
                                                                                   bool writingRx,
                                                                                   out List<SettingsChangeEvent> settingChangeEvents,
                                                                                   out bool hasPossiblyValidUnparsableData)
        {
            hasPossiblyValidUnparsableData = false;
            settingChangeEvents = new List<SettingsChangeEvent>();

            int size = eventEnumerator.TryGetNext();

            if (settingID == 15)
            {
                // Four bytes in this order: minimum EPAP, maximum IPAP, then minimum and maximum
                // pressure support. On the session path the first two use the 40 to 250 bilevel
                // range. The last two have only an upper limit of 80 raw (8.0), so 0 is accepted
                // for them.
                SettingsChangeEvent minEPAPEvent = ParseSinglePressureSetting(eventEnumerator, SettingsChangeEventType.SettingChange_EPAPMinimum, writingRx);
                SettingsChangeEvent maxIPAPEvent = ParseSinglePressureSetting(eventEnumerator, SettingsChangeEventType.SettingChange_IPAPMaximum, writingRx);
                SettingsChangeEvent minPresSuppEvent = ParseSinglePressureSetting(eventEnumerator, SettingsChangeEventType.SettingChange_Min_IPAPPressure, writingRx);
                SettingsChangeEvent maxPresSuppEvent = ParseSinglePressureSetting(eventEnumerator, SettingsChangeEventType.SettingChange_Max_IPAPPressure, writingRx);
                settingChangeEvents.Add(minEPAPEvent);
                settings.Add("MinEPAPSetting", minEPAPEvent.Value.ToString(CultureInfo.InvariantCulture));
                settingChangeEvents.Add(maxIPAPEvent);
                settings.Add("MaxIPAPSetting", maxIPAPEvent.Value.ToString(CultureInfo.InvariantCulture));
                settingChangeEvents.Add(minPresSuppEvent);
                settings.Add("MinPressureSupportSetting", minPresSuppEvent.Value.ToString(CultureInfo.InvariantCulture));
                settingChangeEvents.Add(maxPresSuppEvent);
                settings.Add("MaxPressureSupportSetting", maxPresSuppEvent.Value.ToString(CultureInfo.InvariantCulture));
                
                // Four bytes are expected. Surplus beyond them is skipped and flagged, e.g. size 5
                // skips 1.
                if ((size != 4) && (size > 0))
                {
                    eventEnumerator.TryMove(size - 4);
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn(String.Format("Unexpected Auto Bilevel Pressure Setting ID {0} size. Expected {1} Actual {2}", 
                                                       15, 
                                                       4.ToString(CultureInfo.InvariantCulture), 
                                                       size.ToString(CultureInfo.InvariantCulture)), 
                                                       typeof(XpapFCV6PrescriptionParser));
                }
            }
            else
            {
                hasPossiblyValidUnparsableData = true;
                Log.LogWarn(String.Format("Unexpected Auto Bilevel Pressure Setting. Expected {0} Actual {1}", 
                                       15, 
                                       settingID.ToString(CultureInfo.InvariantCulture)), 
                                       typeof(XpapFCV6PrescriptionParser));
            }
        }
        #endregion

        #region Pressures Status Parser Methods

        /// <summary>
        /// Parses prescription and session pressures for CPAP Check.
        /// </summary>
        /// <param name="eventEnumerator"></param>
        /// <param name="settingID"></param>
        /// <param name="settings"></param>
        /// <param name="settingChangeEvents"></param>
        /// <param name="hasPossiblyValidUnparsableData"></param>
        private static void ParseCPAPCheckPressures(DataEnumerator eventEnumerator,
                                                                                    int settingID,
                                                                                    Dictionary<string, string> settings,
                                                                                    out List<SettingsChangeEvent> settingChangeEvents,
                                                                                    out bool hasPossiblyValidUnparsableData)
        {
            hasPossiblyValidUnparsableData = false;
            settingChangeEvents = new List<SettingsChangeEvent>();

            int size = eventEnumerator.TryGetNext();

            if (settingID == 11)
            {
                // The baseline byte is scaled by 0.1 with no range check and produces no event.
                // Example: 80 stores "8".
                byte sid00 = eventEnumerator.TryGetNext();
                float baselineCPAPCheckPressure = (float)Math.Round(sid00 * 0.1f, 1);
                // Setting 12 writes the same key. A block with both 11 and 12 throws
                // ArgumentException on the second Add.
                settings.Add("BaselineCPAPCheckSetting", baselineCPAPCheckPressure.ToString(CultureInfo.InvariantCulture));

                if ((size != 1) && (size > 0))
                {
                    eventEnumerator.TryMove(size - 1);
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn(string.Format("Unexpected CPAP-Check Pressure Status Setting ID {0} size. "+
                                                                            "Expected {1} Actual {2}",
                                                        11, 1.ToString(CultureInfo.InvariantCulture), size.ToString(CultureInfo.InvariantCulture)),
                                                        typeof(XpapFCV6PrescriptionParser));
                }
            }
            else
            {
                hasPossiblyValidUnparsableData = true;
                Log.LogWarn(String.Format("Unexpected CPAP-Check Pressure Status Setting. Expected {0} Actual {1}", 
                                    11,
                                    settingID.ToString(CultureInfo.InvariantCulture)), typeof(XpapFCV6PrescriptionParser));
            }
        }

        /// <summary>
        /// Parses both presc and session begin CPAP-Check pressure statuses.
        /// </summary>
        /// <param name="eventEnumerator"></param>
        /// <param name="settingID"></param>
        /// <param name="settings"></param>
        /// <param name="writingRx"></param>
        /// <param name="settingChangeEvents"></param>
        /// <param name="hasPossiblyValidUnparsableData"></param>
        private static void ParseCPAPCheckStatusPressures(DataEnumerator eventEnumerator,
                                                                                             int settingID,
                                                                                             Dictionary<string, string> settings,
                                                                                             bool writingRx,
                                                                                             out List<SettingsChangeEvent> settingChangeEvents,
                                                                                             out bool hasPossiblyValidUnparsableData)
        {
            hasPossiblyValidUnparsableData = false;
            settingChangeEvents = new List<SettingsChangeEvent>();
            // Warns on the set-config path. The record is still decoded, and on that path the
            // pressures skip their range checks.
            if(writingRx == true)
            {
                Log.LogWarn("The CPAP-Check Pressure Status Setting is read only.  We should not be writing this out.",
                                    typeof (XpapFCV6PrescriptionParser));
            }

            int size = eventEnumerator.TryGetNext();

            if (settingID == 12)
            {
                // Three bytes: min, max and baseline. On the session path all three go through the
                // CPAP range check, 40 to 200 raw, because they use CPAP event types.
                SettingsChangeEvent minCPAPCheckEvent = ParseSinglePressureSetting(eventEnumerator, SettingsChangeEventType.SettingChange_Min_CPAPPressure, writingRx);
                SettingsChangeEvent maxCPAPCheckEvent = ParseSinglePressureSetting(eventEnumerator, SettingsChangeEventType.SettingChange_Max_CPAPPressure, writingRx);
                SettingsChangeEvent baselineCPAPCheckEvent = ParseSinglePressureSetting(eventEnumerator, SettingsChangeEventType.SettingChange_CPAPPressure, writingRx);
                settingChangeEvents.Add(minCPAPCheckEvent);
                settings.Add("MinCPAPCheckSetting", minCPAPCheckEvent.Value.ToString(CultureInfo.InvariantCulture));
                settingChangeEvents.Add(maxCPAPCheckEvent);
                settings.Add("MaxCPAPCheckSetting", maxCPAPCheckEvent.Value.ToString(CultureInfo.InvariantCulture));
                settingChangeEvents.Add(baselineCPAPCheckEvent);
                settings.Add("BaselineCPAPCheckSetting", baselineCPAPCheckEvent.Value.ToString(CultureInfo.InvariantCulture));

                // Three bytes are expected. Surplus beyond them is skipped and flagged.
                if ((size != 3) && (size > 0))
                {
                    eventEnumerator.TryMove(size - 3);
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn(string.Format("Unexpected CPAP-Check Pressure Status Setting ID {0} size. "+
                                                                            "Expected {1} Actual {2}",
                                                        12, 3.ToString(CultureInfo.InvariantCulture), size.ToString(CultureInfo.InvariantCulture)),
                                                        typeof(XpapFCV6PrescriptionParser));
                }
            }
            else
            {
                hasPossiblyValidUnparsableData = true;
                Log.LogWarn(String.Format("Unexpected CPAP-Check Pressure Status Setting. Expected {0} Actual {1}",
                                    12,
                                    settingID.ToString(CultureInfo.InvariantCulture)), typeof(XpapFCV6PrescriptionParser));
            }
        }

        /// <summary>
        /// Parses both presc and session begin start trial.
        /// </summary>
        /// <param name="eventEnumerator"></param>
        /// <param name="settingID"></param>
        /// <param name="settings"></param>
        /// <param name="writingRx"></param>
        /// <param name="settingChangeEvents"></param>
        /// <param name="hasPossiblyValidUnparsableData"></param>
        private static void ParseAutoTrialPressures(DataEnumerator eventEnumerator,
                                                                                   int settingID,
                                                                                   Dictionary<string, string> settings,
                                                                                   bool writingRx,
                                                                                   out List<SettingsChangeEvent> settingChangeEvents,
                                                                                   out bool hasPossiblyValidUnparsableData)
        {
            hasPossiblyValidUnparsableData = false;
            settingChangeEvents = new List<SettingsChangeEvent>();

            int size = eventEnumerator.TryGetNext();

            if (settingID == 16)
            {
                // The first byte is a duration, stored as an integer string with no range check.
                // The next two are min and max pressures typed as Min and Max CPAP, checked
                // against 40 to 200 on the session path. Example: bytes 7, 50, 150 store "7", "5"
                // and "15".
                int sid00 = Convert.ToInt32(eventEnumerator.TryGetNext());
                settings.Add("AutoTrialDuration", sid00.ToString(CultureInfo.InvariantCulture));

                SettingsChangeEvent minStartTrialEvent = ParseSinglePressureSetting(eventEnumerator, SettingsChangeEventType.SettingChange_Min_CPAPPressure, writingRx);
                SettingsChangeEvent maxStartTrialEvent = ParseSinglePressureSetting(eventEnumerator, SettingsChangeEventType.SettingChange_Max_CPAPPressure, writingRx);
                settingChangeEvents.Add(minStartTrialEvent);
                settings.Add("AutoTrialMinSetting", minStartTrialEvent.Value.ToString(CultureInfo.InvariantCulture));
                settingChangeEvents.Add(maxStartTrialEvent);
                settings.Add("AutoTrialMaxSetting", maxStartTrialEvent.Value.ToString(CultureInfo.InvariantCulture));

                // Three bytes are expected: one duration plus two pressures. Surplus is skipped
                // and flagged.
                if ((size != 3) && (size > 0))
                {
                    eventEnumerator.TryMove(size - 3);
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn(string.Format("Unexpected CPAP-Check Pressure Status Setting ID {0} size. "+
                                                                            "Expected {1} Actual {2}",
                                                        16, 3.ToString(CultureInfo.InvariantCulture), size.ToString(CultureInfo.InvariantCulture)),
                                                        typeof(XpapFCV6PrescriptionParser));
                }
            }
            else
            {
                hasPossiblyValidUnparsableData = true;
                Log.LogWarn(String.Format("Unexpected CPAP-Check Pressure Status Setting. Expected {0} Actual {1}",
                                    16,
                                    settingID.ToString(CultureInfo.InvariantCulture)), typeof(XpapFCV6PrescriptionParser));
            }
        }

        #endregion

        #region Ramp Methods

        /// <summary>
        /// Parses the GPAP status for both session begin and RX packet.  This also parses AutoStart in rev6 devices.
        /// </summary>
        /// <param name="eventEnumerator"></param>
        /// <param name="settingID"></param>
        /// <param name="settings"></param>
        /// <param name="settingChangeEvents"></param>
        /// <param name="hasPossiblyValidUnparsableData"></param>
        /// <param name="gpapActive"></param>
        private static void ParseGPAPStatus(DataEnumerator eventEnumerator,
                                                                          int settingID,
                                                                          Dictionary<string, string> settings,
                                                                          out List<SettingsChangeEvent> settingChangeEvents,
                                                                          out bool hasPossiblyValidUnparsableData,
                                                                          out bool gpapActive)
        {
            hasPossiblyValidUnparsableData = false;
            settingChangeEvents = new List<SettingsChangeEvent>();
            // Stays false on the mismatch path. In ParseFromSessionBegin a false value clears a
            // GPAP or EZAutoStart variant already on the session.
            gpapActive = false;

            // The key depends only on the ID: 42 gives "GPAP", otherwise "EZAutoStart".
            // ParseFromSessionBegin looks this key up after its loop, so it must match the
            // session's variant.
            string gpapAutoStartString = settingID == 42 ? "GPAP" : "EZAutoStart";
            int size = eventEnumerator.TryGetNext(); 
            if ((settingID == 42) || (settingID == 66))
            {
                byte sid7 = eventEnumerator.TryGetNext();

                // Bit 7 is the active flag; shifting the byte right by 7 leaves 0 or 1. Example:
                // 0x80 stores "Active". 0x7F stores "Inactive" and also sets reserved bit 6, which
                // flags the record.
                gpapActive = Convert.ToBoolean(sid7 >> 7);
                if (gpapActive == true)
                {
                    settings.Add(gpapAutoStartString, "Active");
                }
                else
                {
                    settings.Add(gpapAutoStartString, "Inactive");
                }

                // Bit 6 (mask 64) is the reserved bit checked here. When set, the record is
                // flagged as possibly holding data this parser does not decode.
                bool ignoreBit6Value = ((sid7 & 64) == 0 ? false : true);
                if (ignoreBit6Value == true)
                {
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn(string.Format("Reserved bit 6 is set.  More data than we know how to parse for setting ID {0}, "+
                                                         "with a data package of {1}", settingID, sid7),
                                                         typeof(XpapFCV6PrescriptionParser));
                }
                
                // One byte is expected. Surplus is skipped and flagged, e.g. size 2 skips 1.
                if ((size != 1) && (size > 0))
                {
                    eventEnumerator.TryMove(size - 1);
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn(String.Format("Unexpected {0} Status Setting ID {1} size. Expected {2} Actual {3}",
                                       gpapAutoStartString,
                                       settingID,
                                       1.ToString(CultureInfo.InvariantCulture),
                                       size.ToString(CultureInfo.InvariantCulture)),
                                       typeof(XpapFCV6PrescriptionParser));
                }
            }
            else
            {
                hasPossiblyValidUnparsableData = true;
                Log.LogWarn(String.Format("Unexpected {0} Status Setting. Expected {1} or {2} Actual {3}",
                                    gpapAutoStartString,
                                    42,
                                    66,
                                    settingID.ToString(CultureInfo.InvariantCulture)), typeof(XpapFCV6PrescriptionParser));
            }
        }

        /// <summary>
        /// Parses both Auto and Fixed type ramps.  Used by both the Rx and session begin methods.
        /// </summary>
        /// <param name="eventEnumerator"></param>
        /// <param name="settingID"></param>
        /// <param name="settings"></param>
        /// <param name="settingChangeEvents"></param>
        /// <param name="hasPossiblyValidUnparsableData"></param>
        private static void ParseRampType(DataEnumerator eventEnumerator,
                                                                   int settingID,
                                                                   Dictionary<string, string> settings,
                                                                   out List<SettingsChangeEvent> settingChangeEvents,
                                                                   out bool hasPossiblyValidUnparsableData)
        {
            hasPossiblyValidUnparsableData = false;
            settingChangeEvents = new List<SettingsChangeEvent>();

            int size = eventEnumerator.TryGetNext();
            if (settingID == 43)
            {
                byte sid0 = eventEnumerator.TryGetNext();

                // Bit 7 chooses the label: set gives "Auto Ramp", clear gives "Fixed Ramp". No
                // event is produced, so the ramp type never reaches the summary statistics.
                bool rampType = Convert.ToBoolean(sid0 >> 7);
                if (rampType == true)
                {
                    settings.Add("RampType", "Auto Ramp");
                }
                else
                {
                    settings.Add("RampType", "Fixed Ramp");
                }

                // Bit 6 is masked and shifted down to 0 or 1 before Convert.ToBoolean. When set,
                // the record is flagged as possibly unparsed.
                bool ignoreBit6Value = Convert.ToBoolean((sid0 & 64) >> 6);
                if (ignoreBit6Value == true)
                {
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn(string.Format("Reserved bit 6 is set.  More data than we know how to parse for setting ID 30, "+
                                                         "with a data package of {0}", sid0),
                                      typeof(XpapFCV6PrescriptionParser));
                }
                
                if ((size != 1) && (size > 0))
                {
                    eventEnumerator.TryMove(size - 1);
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn(String.Format("Unexpected Ramp type Setting ID {0} size. Expected {1} Actual {2}",
                                                       43, 1.ToString(CultureInfo.InvariantCulture),
                                                       size.ToString(CultureInfo.InvariantCulture)),
                                                       typeof(XpapFCV6PrescriptionParser));
                }
            }
            else
            {
                hasPossiblyValidUnparsableData = true;
                Log.LogWarn(String.Format("Unexpected Ramp type Setting. Expected {0} Actual {1}",
                                   43,
                                   settingID.ToString(CultureInfo.InvariantCulture)), typeof(XpapFCV6PrescriptionParser));
            }
        }


        /// <summary>
        /// Parses the RX and Session Begin setting ramp durations.
        /// </summary>
        /// <param name="eventEnumerator"></param>
        /// <param name="settingID"></param>
        /// <param name="settings"></param>
        /// <param name="writingRx"></param>
        /// <param name="settingChangeEvents"></param>
        /// <param name="hasPossiblyValidUnparsableData"></param>
        private static void ParseRampDuration(DataEnumerator eventEnumerator,
                                                                           int settingID,
                                                                           Dictionary<string, string> settings,
                                                                           bool writingRx,
                                                                           out List<SettingsChangeEvent> settingChangeEvents,
                                                                           out bool hasPossiblyValidUnparsableData)
        {
            hasPossiblyValidUnparsableData = false;
            settingChangeEvents = new List<SettingsChangeEvent>();

            int size = eventEnumerator.TryGetNext();
            if (settingID == 44)
            {
                // The byte is widened to uint. 0 is stored as "Disabled", any other value as its
                // number.
                uint sid00 = eventEnumerator.TryGetNext();
                settings.Add("Ramp Time", sid00 == 0 ? "Disabled" : sid00.ToString(CultureInfo.InvariantCulture));

                //only range check the ramp time when we are not writing the Rx.
                if (writingRx == false)
                {
                    // Session path only. Accepted values are 0, 5, 10 and so on up to 45. Example:
                    // 30 passes, 32 fails the modulo test and 50 fails the upper bound. Each
                    // failure throws BadRampDuration after the dictionary entry has already been
                    // added.
                    if ((sid00 > 45) || ((sid00 % 5) != 0))
                    {
                        throw new UdfException("Bad Ramp Time Rx value", UDFParserErrorType.BadRampDuration, sid00);
                    }
                }

                if ((size != 1) && (size > 0))
                {
                    eventEnumerator.TryMove(size - 1);
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn(String.Format("Unexpected Ramp_Duration Setting ID {0} size. Expected {1} Actual {2}", 
                                                        44, 
                                                        1.ToString(CultureInfo.InvariantCulture), 
                                                        size.ToString(CultureInfo.InvariantCulture)), 
                                                        typeof(XpapFCV6PrescriptionParser));
                }
            }
            else
            {
                hasPossiblyValidUnparsableData = true;
                Log.LogWarn(String.Format("Unexpected Ramp_Duration Setting. Expected {0} Actual {1}", 
                                   44, 
                                   settingID.ToString(CultureInfo.InvariantCulture)), 
                                   typeof(XpapFCV6PrescriptionParser));
            }
        }

        /// <summary>
        /// Parses both Rx and Session begin packets for the ramp pressures.
        /// </summary>
        /// <param name="eventEnumerator"></param>
        /// <param name="settingID"></param>
        /// <param name="settings"></param>
        /// <param name="settingChangeEvents"></param>
        /// <param name="hasPossiblyValidUnparsableData"></param>
        private static void ParseRampPressure(DataEnumerator eventEnumerator,
                                                                    int settingID,
                                                                    Dictionary<string, string> settings,
                                                                    out List<SettingsChangeEvent> settingChangeEvents,
                                                                    out bool hasPossiblyValidUnparsableData)
        {
            hasPossiblyValidUnparsableData = false;
            settingChangeEvents = new List<SettingsChangeEvent>();

            int size = eventEnumerator.TryGetNext();
            if (settingID == 45)
            {
                byte sid00 = eventEnumerator.TryGetNext();
                // Scaled by 0.1 like the pressures, but never range-checked and never turned into
                // an event. 0 stores "Disabled". Example: 40 stores "4".
                float rampStartPressure = (float)Math.Round(sid00 * 0.1f, 1);
                settings.Add("Ramp Start Pressure", rampStartPressure == 0 ? "Disabled" : rampStartPressure.ToString(CultureInfo.InvariantCulture));

                if ((size != 1) && (size > 0))
                {
                    eventEnumerator.TryMove(size - 1);
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn(String.Format("Unexpected Ramp_Pressure Setting ID {0} size. Expected {1} Actual {2}", 
                                                       45, 
                                                       1.ToString(CultureInfo.InvariantCulture),
                                                       size.ToString(CultureInfo.InvariantCulture)), 
                                                       typeof(XpapFCV6PrescriptionParser));
                }
            }
            else
            {
                hasPossiblyValidUnparsableData = true;
                Log.LogWarn(String.Format("Unexpected Ramp_Pressure Setting. Expected {0} Actual {1}", 
                                   45,
                                   settingID.ToString(CultureInfo.InvariantCulture)), 
                                   typeof(XpapFCV6PrescriptionParser));
            }
        }
        #endregion
        
        #region ComfortFeature methods

        /// <summary>
        /// Parses the RX and session begin information for comfort feature lock status.
        /// </summary>
        /// <param name="eventEnumerator"></param>
        /// <param name="settingID"></param>
        /// <param name="settings"></param>
        /// <param name="settingChangeEvents"></param>
        /// <param name="hasPossiblyValidUnparsableData"></param>
        private static void ParseComfortFeatureLock(DataEnumerator eventEnumerator,
                                                                                    int settingID,
                                                                                    Dictionary<string, string> settings,
                                                                                    out List<SettingsChangeEvent> settingChangeEvents,
                                                                                    out bool hasPossiblyValidUnparsableData)
        {
            hasPossiblyValidUnparsableData = false;
            settingChangeEvents = new List<SettingsChangeEvent>();

            int size = eventEnumerator.TryGetNext();
            if (settingID == 47)
            {
                byte sid32 = eventEnumerator.TryGetNext();

                // Bit 7 (mask 128) set stores "True", clear stores "False". Bit 6 is the reserved
                // bit checked below.
                bool comfortFeaturesLockedFlag = ((sid32 & 128) == 0 ? false : true);
                if (comfortFeaturesLockedFlag == true)
                {
                    settings.Add("Comfort Feature Locked", "True");
                }
                else
                {
                    settings.Add("Comfort Feature Locked", "False");
                }

                bool ignoreBit6Value = Convert.ToBoolean((sid32 & 64) >> 6);
                if (ignoreBit6Value == true)
                {
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn(String.Format("Reserved bit 6 is set.  More data than we know how to parse for setting ID 48, with a data package of {0}", sid32), typeof(XpapFCV6PrescriptionParser));
                }
                
                // One byte is expected. Surplus is skipped and flagged.
                if ((size != 1) && (size > 0))
                {
                    eventEnumerator.TryMove(size - 1);
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn(String.Format("Unexpected Comfort_Feature_Control Setting ID {0} size. Expected {1} Actual {2}", 46, 1.ToString(CultureInfo.InvariantCulture), size.ToString(CultureInfo.InvariantCulture)), typeof(XpapFCV6PrescriptionParser));
                }
            }
            else
            {
                hasPossiblyValidUnparsableData = true;
                Log.LogWarn(String.Format("Unexpected Comfort_Feature_Control Setting. Expected {0} Actual {1}", 46, settingID.ToString(CultureInfo.InvariantCulture)), typeof(XpapFCV6PrescriptionParser));
            }
        }

        /// <summary>
        /// Parses the RX and Session Begin information for the comport feature control information.
        /// </summary>
        /// <param name="eventEnumerator"></param>
        /// <param name="settingID"></param>
        /// <param name="settings"></param>
        /// <param name="settingChangeEvents"></param>
        /// <param name="hasPossiblyValidUnparsableData"></param>
        /// <param name="comfortEnabled"></param>
        /// <param name="comfortType"></param>
        private static void ParseComfortFeatureControl(DataEnumerator eventEnumerator,
                                                                                       int settingID,
                                                                                       Dictionary<string, string> settings,
                                                                                       out List<SettingsChangeEvent> settingChangeEvents,
                                                                                       out bool hasPossiblyValidUnparsableData,
                                                                                       out bool comfortEnabled,
                                                                                       out XpapFC6ComfortTypeCodes comfortType)
        {
            hasPossiblyValidUnparsableData = false;
            settingChangeEvents = new List<SettingsChangeEvent>();
            
            // -1 marks "no valid type". It stays so when comfort is disabled, when the ID
            // mismatches, or when the type code is not one of the five accepted values.
            comfortType = (XpapFC6ComfortTypeCodes)(-1);
            comfortEnabled = false;

            int size = eventEnumerator.TryGetNext();

            if (settingID == 46)
            {
                byte sid33 = eventEnumerator.TryGetNext();

                // Bit 7 enables comfort features. The type field is decoded only when it is set.
                comfortEnabled = Convert.ToBoolean(sid33 >> 7);
                if (comfortEnabled == true)
                {
                    settings.Add("Comfort Feature Enabled", "True");
                    
                    // Bits 6 to 4 (mask 112, i.e. 0x70) hold the type code, 0 to 7. Example: byte
                    // 0xA0 (1010 0000) is enabled with code 2. The name of whichever enum member
                    // has that value is stored.
                    int comfortTypeSid33 = Convert.ToInt32((sid33 & 112) >> 4);
                    switch(comfortTypeSid33)
                    {
                        // Only the five listed codes are decoded. Any other code stores "invalid"
                        // and leaves comfortType at -1. On the session path that -1 makes the mode
                        // mapping throw.
                        case (int)XpapFC6ComfortTypeCodes.Naps:
                        case (int)XpapFC6ComfortTypeCodes.Ramp:
                        case (int)XpapFC6ComfortTypeCodes.Flex:
                        case (int)XpapFC6ComfortTypeCodes.MyAir:
                        case (int)XpapFC6ComfortTypeCodes.NightTimeSupport:
                            comfortType = (XpapFC6ComfortTypeCodes)(-1);
                            if (Enum.IsDefined(typeof(XpapFC6ComfortTypeCodes), comfortTypeSid33) == true)
                            {
                                comfortType = (XpapFC6ComfortTypeCodes)Enum.ToObject(typeof(XpapFC6ComfortTypeCodes), comfortTypeSid33);
                            }
                            settings.Add("Comfort Type", comfortType.ToString());
                            break;
                        default:
                            settings.Add("Comfort Type", "invalid");
                            Log.LogWarn(string.Format("Invalid udf value {0} for comfort type, setting ID 33.", comfortTypeSid33.ToString(CultureInfo.InvariantCulture)), typeof(XpapFCV6PrescriptionParser));
                            break;
                    }
                }
                else
                {
                    settings.Add("Comfort Feature Enabled", "False");
                }
                
                // Bit 3 (mask 8) is checked as reserved whether or not comfort is enabled. When
                // set, the record is flagged.
                bool ignoreBit3Value = Convert.ToBoolean((sid33 & 8) >> 3);
                if (ignoreBit3Value == true)
                {
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn(String.Format("Reserved bit 3 is set.  More data than we know how to parse for setting ID 33, with a data package of {0}", sid33), typeof(XpapFCV6PrescriptionParser));
                }
                
                if ((size != 1) && (size > 0))
                {
                    eventEnumerator.TryMove(size - 1);
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn(String.Format("Unexpected Comfort_Feature_Control Setting ID {0} size. Expected {1} Actual {2}", 46, 1.ToString(CultureInfo.InvariantCulture), size.ToString(CultureInfo.InvariantCulture)), typeof(XpapFCV6PrescriptionParser));
                }
            }
            else
            {
                hasPossiblyValidUnparsableData = true;
                Log.LogWarn(String.Format("Unexpected Comfort_Feature_Control Setting. Expected {0} Actual {1}", 46, settingID.ToString(CultureInfo.InvariantCulture)), typeof(XpapFCV6PrescriptionParser));
            }
        }

        /// <summary>
        /// Parses the RX and Session Begin daily comfort feature information.
        /// </summary>
        /// <param name="eventEnumerator"></param>
        /// <param name="settingID"></param>
        /// <param name="settings"></param>
        /// <param name="settingChangeEvents"></param>
        /// <param name="hasPossiblyValidUnparsableData"></param>
        /// <param name="comfortSetting"></param>
        private static void ParseComfortFeatureSetting(DataEnumerator eventEnumerator,
                                                                                       int settingID,
                                                                               Dictionary<string, string> settings,
                                                                               out List<SettingsChangeEvent> settingChangeEvents,
                                                                               out bool hasPossiblyValidUnparsableData,
                                                                               out byte comfortSetting)
        {
            hasPossiblyValidUnparsableData = false;
            settingChangeEvents = new List<SettingsChangeEvent>();

            int size = eventEnumerator.TryGetNext();

            // Set to 0 before the ID check so the out value is defined on the mismatch path too.
            comfortSetting = 0;
            if (settingID == 48)
            {
                // The whole byte is the setting. It is stored and returned unchanged, anywhere
                // from 0 to 255.
                comfortSetting = eventEnumerator.TryGetNext();
                
                settings.Add("Comfort Setting", comfortSetting.ToString(CultureInfo.InvariantCulture));

                if ((size != 1) && (size > 0))
                {
                    eventEnumerator.TryMove(size - 1);
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn(String.Format("Unexpected Comfort_Feature_Setting ID {0} size. Expected {1} Actual {2}", 
                                                       48, 
                                                       1.ToString(CultureInfo.InvariantCulture), 
                                                       size.ToString(CultureInfo.InvariantCulture)), 
                                                       typeof(XpapFCV6PrescriptionParser));
                }
            }
            else
            {
                hasPossiblyValidUnparsableData = true;
                Log.LogWarn(String.Format("Unexpected Comfort_Feature_Setting. Expected {0} Actual {1}", 
                                   48,
                                   settingID.ToString(CultureInfo.InvariantCulture)), 
                                   typeof(XpapFCV6PrescriptionParser));
            }
        }

        #endregion

        #region Humidity Methods

        /// <summary>
        /// Parses the RX setting for heated tube temp and humidifier control for the RX from device packet.
        /// </summary>
        /// <param name="eventEnumerator"></param>
        /// <param name="settingID"></param>
        /// <param name="settings"></param>
        /// <param name="writingRx"></param>
        /// <param name="settingChangeEvents"></param>
        /// <param name="hasPossiblyValidUnparsableData"></param>
        private static void ParseHeatedTubeTempControl(DataEnumerator eventEnumerator, 
                                                                           int settingID,
                                                                           Dictionary<string, string> settings, 
                                                                           bool writingRx,
                                                                           out List<SettingsChangeEvent> settingChangeEvents, 
                                                                           out bool hasPossiblyValidUnparsableData)
        {
            hasPossiblyValidUnparsableData = false;
            settingChangeEvents = new List<SettingsChangeEvent>();

            int size = eventEnumerator.TryGetNext();

            if (settingID == 49)
            {
                if (writingRx == false)
                {
                    Log.LogWarn("Heated Tube Temp Control SettingID 49 reported back and should be readonly.",
                                        typeof (XpapFCV6PrescriptionParser));
                }

                byte sid49 = eventEnumerator.TryGetNext();

                // Bits 7 to 5 give a level from 0 to 7. Example: 0xA0 stores "5". Bit 4 (mask 16)
                // is the reserved bit checked below. Setting 53's heated-tube branch writes the
                // same key.
                int heatedTubeReadonlySetting = sid49 >> 5;
                settings.Add("HeatedTubeSetting", heatedTubeReadonlySetting.ToString(CultureInfo.InvariantCulture));

                bool ignoreBit0Value = Convert.ToBoolean(sid49 & 16);
                if(ignoreBit0Value == true)
                {
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn("Heated Tube Temp  Control Setting ID 49 has more data than we can parse.",
                                        typeof (XpapFCV6PrescriptionParser));
                }

                // One byte is expected. Surplus is skipped and flagged.
                if ((size != 1) && (size > 0))
                {
                    eventEnumerator.TryMove(size - 1);
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn(String.Format("Unexpected Heated_Tube_Temperature_Control Setting ID {0} size. Expected {1} Actual {2}", 
                                                       49, 
                                                       1.ToString(CultureInfo.InvariantCulture), 
                                                       size.ToString(CultureInfo.InvariantCulture)), 
                                                       typeof(XpapFCV6PrescriptionParser));
                }
            }
            else
            {
                hasPossiblyValidUnparsableData = true;
                Log.LogWarn(String.Format("Unexpected Heated_Tube_Temperature_Control Setting. Expected {0} Actual {1}", 
                                49, 
                                settingID.ToString(CultureInfo.InvariantCulture)), 
                                typeof(XpapFCV6PrescriptionParser));
            }
        }

        /// <summary>
        /// Parses the control programs code for the UDF from the device at the start of therapy.
        /// </summary>
        /// <param name="eventEnumerator"></param>
        /// <param name="settingID"></param>
        /// <param name="settings"></param>
        /// <param name="writingRx"></param>
        /// <param name="settingChangeEvents"></param>
        /// <param name="hasPossiblyValidUnparsableData"></param>
        private static void ParseHumidifierControl(DataEnumerator eventEnumerator, 
                                                                        int settingID, 
                                                                        Dictionary<string, string> settings, 
                                                                        bool writingRx,
                                                                        out List<SettingsChangeEvent> settingChangeEvents, 
                                                                        out bool hasPossiblyValidUnparsableData)
        {
            hasPossiblyValidUnparsableData = false;
            settingChangeEvents = new List<SettingsChangeEvent>();

            int size = eventEnumerator.TryGetNext();

            if (settingID == 50)
            {
                if (writingRx == false)
                {
                    Log.LogWarn("Heated Tube humidity level Control SettingID 50 reported back and should be readonly.",
                                        typeof (XpapFCV6PrescriptionParser));
                }

                byte sid50 = eventEnumerator.TryGetNext();

                // Same layout as setting 49: bits 7 to 5 hold a value from 0 to 7, and bit 4 is
                // the reserved check. Example: 0x60 stores "3".
                int humidifierControlReadonlySetting = sid50 >> 5;
                settings.Add("Humidifier Control", humidifierControlReadonlySetting.ToString(CultureInfo.InvariantCulture));

                bool ignoreBit0Value = Convert.ToBoolean(sid50 & 16);
                if(ignoreBit0Value == true)
                {
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn("Humidifier Control Setting ID 50 has more data than we can parse.",
                                        typeof (XpapFCV6PrescriptionParser));
                }

                if ((size != 1) && (size > 0))
                {
                    eventEnumerator.TryMove(size - 1);
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn(String.Format("Unexpected Humidifier_Control Setting ID {0} size. Expected {1} Actual {2}", 
                                                       50, 
                                                       1.ToString(CultureInfo.InvariantCulture), 
                                                       size.ToString(CultureInfo.InvariantCulture)), 
                                                       typeof(XpapFCV6PrescriptionParser));
                }
            }
            else
            {
                hasPossiblyValidUnparsableData = true;
                Log.LogWarn(String.Format("Unexpected Humidifier_Control Setting. Expected {0} Actual {1}", 
                                   50,
                                   settingID.ToString(CultureInfo.InvariantCulture)), 
                                   typeof(XpapFCV6PrescriptionParser));
            }
        }

        /// <summary>
        /// Parses the programs adaptive/fixed humidification mode.
        /// </summary>
        /// <param name="eventEnumerator"></param>
        /// <param name="settingID"></param>
        /// <param name="settings"></param>
        /// <param name="writingRx"></param>
        /// <param name="settingChangeEvents"></param>
        /// <param name="hasPossiblyValidUnparsableData"></param>
        private static void ParseHumidificationModeControl(DataEnumerator eventEnumerator, 
                                                                                        int settingID, 
                                                                                        Dictionary<string, string> settings, 
                                                                                        bool writingRx,
                                                                                        out List<SettingsChangeEvent> settingChangeEvents, 
                                                                                        out bool hasPossiblyValidUnparsableData)
        {
            hasPossiblyValidUnparsableData = false;
            settingChangeEvents = new List<SettingsChangeEvent>();

            int size = eventEnumerator.TryGetNext();

            if (settingID == 51)
            {
                if (writingRx == false)
                {
                    Log.LogWarn("Adaptive / Fixed Humidification Mode Control SettingID 51 reported back and should be readonly.",
                                        typeof (XpapFCV6PrescriptionParser));
                }

                byte sid51 = eventEnumerator.TryGetNext();

                // Bit 7 picks one of two fixed labels, with clear giving "Classic". Bit 6 (mask
                // 64) is the reserved check.
                int humidificationModeControlReadonlySetting = sid51 >> 7;
                settings.Add("HumidifierMode", humidificationModeControlReadonlySetting == 0 ? "Classic" : "SystemOne");

                bool ignoreBit6Value = Convert.ToBoolean(sid51 & 64);
                if(ignoreBit6Value == true)
                {
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn("Adaptive / Fixed Humidification Mode Control Setting ID 51 has more data than we can parse.",
                                        typeof (XpapFCV6PrescriptionParser));
                }

                if ((size != 1) && (size > 0))
                {
                    eventEnumerator.TryMove(size - 1);
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn(String.Format("Unexpected Humidification_Mode_Control Setting ID {0} size. Expected {1} Actual {2}", 
                                                       51, 
                                                       1.ToString(CultureInfo.InvariantCulture), 
                                                       size.ToString(CultureInfo.InvariantCulture)), 
                                                       typeof(XpapFCV6PrescriptionParser));
                }
            }
            else
            {
                hasPossiblyValidUnparsableData = true;
                Log.LogWarn(String.Format("Unexpected Humidification_Mode_Control Setting. Expected {0} Actual {1}", 
                                   51,
                                   settingID.ToString(CultureInfo.InvariantCulture)), 
                                   typeof(XpapFCV6PrescriptionParser));
            }
        }

        /// <summary>
        /// Parses the users ability to view optional screens.
        /// </summary>
        /// <param name="eventEnumerator"></param>
        /// <param name="settingID"></param>
        /// <param name="settings"></param>
        /// <param name="settingChangeEvents"></param>
        /// <param name="hasPossiblyValidUnparsableData"></param>
        private static void ParseViewoptionalScreens(DataEnumerator eventEnumerator, 
                                                                              int settingID, 
                                                                              Dictionary<string, string> settings, 
                                                                              out List<SettingsChangeEvent> settingChangeEvents, 
                                                                              out bool hasPossiblyValidUnparsableData)
        {
            hasPossiblyValidUnparsableData = false;
            settingChangeEvents = new List<SettingsChangeEvent>();

            int size = eventEnumerator.TryGetNext();

            if (settingID == 60)
            {
                byte sid60 = eventEnumerator.TryGetNext();

                // Bit 7 set stores "True", clear stores "False" (Boolean.ToString). The reserved
                // check looks at bit 6, mask 64.
                bool allowOptionalScreens = Convert.ToBoolean(sid60 >> 7);
                settings.Add("Allow User To View Optional Screens", allowOptionalScreens.ToString(CultureInfo.InvariantCulture));

                bool ignoreBit0Value = Convert.ToBoolean(sid60 & 64);
                if (ignoreBit0Value == true)
                {
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn("Allow User To View Optional Screens SettingID 60 has more data than we can parse.",
                                        typeof (XpapFCV6PrescriptionParser));
                }

                if ((size != 1) && (size > 0))
                {
                    eventEnumerator.TryMove(size - 1);
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn(String.Format("Unexpected Allow User To View Optional Screens Setting ID {0} size. Expected {1} Actual {2}", 
                                                            60, 
                                                            1.ToString(CultureInfo.InvariantCulture), 
                                                            size.ToString(CultureInfo.InvariantCulture)), 
                                                            typeof(XpapFCV6PrescriptionParser));
                }
            }
            else
            {
                hasPossiblyValidUnparsableData = true;
                Log.LogWarn(String.Format("Unexpected Allow User To View Optional Screens Setting. Expected {0} Actual {1}", 
                                   60,
                                   settingID.ToString(CultureInfo.InvariantCulture)), 
                                   typeof(XpapFCV6PrescriptionParser));
            }
        }

        #endregion

        #region AutoOn and AutoOff parser methods

        /// <summary>
        /// Parses auto on setting during receive prescription.
        /// </summary>
        /// <param name="eventEnumerator"></param>
        /// <param name="settingID"></param>
        /// <param name="settings"></param>
        /// <param name="settingChangeEvents"></param>
        /// <param name="hasPossiblyValidUnparsableData"></param>
        private static void ParseAutoOn(DataEnumerator eventEnumerator, 
                                                                              int settingID, 
                                                                              Dictionary<string, string> settings, 
                                                                              out List<SettingsChangeEvent> settingChangeEvents, 
                                                                              out bool hasPossiblyValidUnparsableData)
        {
            hasPossiblyValidUnparsableData = false;
            settingChangeEvents = new List<SettingsChangeEvent>();

            int size = eventEnumerator.TryGetNext();

            if (settingID == 62)
            {
                byte sid62 = eventEnumerator.TryGetNext();

                // Bit 7 maps to "Enable" or "Disable". Example: 0x80 enables, 0x00 disables, and
                // 0x40 disables while also flagging reserved bit 6.
                bool autoOn = Convert.ToBoolean(sid62 >> 7);
                settings.Add("Auto On", autoOn ? "Enable" : "Disable");

                bool ignoreBit0Value = Convert.ToBoolean(sid62 & 64);
                if (ignoreBit0Value == true)
                {
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn("Auto_On SettingID 62 has more data than we can parse.",
                                        typeof (XpapFCV6PrescriptionParser));
                }

                if ((size != 1) && (size > 0))
                {
                    eventEnumerator.TryMove(size - 1);
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn(String.Format("Unexpected Auto_On Setting ID {0} size. Expected {1} Actual {2}", 
                                                       62, 
                                                       1.ToString(CultureInfo.InvariantCulture), 
                                                       size.ToString(CultureInfo.InvariantCulture)), 
                                                       typeof(XpapFCV6PrescriptionParser));
                }
            }
            else
            {
                hasPossiblyValidUnparsableData = true;
                Log.LogWarn(String.Format("Unexpected Auto_On Setting. Expected {0} Actual {1}", 
                                   62,
                                   settingID.ToString(CultureInfo.InvariantCulture)), 
                                   typeof(XpapFCV6PrescriptionParser));
            }
        }

        /// <summary>
        /// Parses auto off setting during receive prescription.
        /// </summary>
        /// <param name="eventEnumerator"></param>
        /// <param name="settingID"></param>
        /// <param name="settings"></param>
        /// <param name="settingChangeEvents"></param>
        /// <param name="hasPossiblyValidUnparsableData"></param>
        private static void ParseAutoOff(DataEnumerator eventEnumerator, 
                                                                              int settingID, 
                                                                              Dictionary<string, string> settings, 
                                                                              out List<SettingsChangeEvent> settingChangeEvents, 
                                                                              out bool hasPossiblyValidUnparsableData)
        {
            hasPossiblyValidUnparsableData = false;
            settingChangeEvents = new List<SettingsChangeEvent>();

            int size = eventEnumerator.TryGetNext();

            if (settingID == 63)
            {
                byte sid63 = eventEnumerator.TryGetNext();

                // Same single-flag layout as Auto On (setting 62), stored under the key "Auto
                // Off".
                bool autoOff = Convert.ToBoolean(sid63 >> 7);
                settings.Add("Auto Off", autoOff ? "Enable" : "Disable");

                bool ignoreBit0Value = Convert.ToBoolean(sid63 & 64);
                if (ignoreBit0Value == true)
                {
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn("Auto_Off SettingID 63 has more data than we can parse.",
                                        typeof (XpapFCV6PrescriptionParser));
                }

                if ((size != 1) && (size > 0))
                {
                    eventEnumerator.TryMove(size - 1);
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn(String.Format("Unexpected Auto_Off Setting ID {0} size. Expected {1} Actual {2}", 
                                                       63, 
                                                       1.ToString(CultureInfo.InvariantCulture), 
                                                       size.ToString(CultureInfo.InvariantCulture)), 
                                                       typeof(XpapFCV6PrescriptionParser));
                }
            }
            else
            {
                hasPossiblyValidUnparsableData = true;
                Log.LogWarn(String.Format("Unexpected Auto_Off Setting. Expected {0} Actual {1}", 
                                   63,
                                   settingID.ToString(CultureInfo.InvariantCulture)), 
                                   typeof(XpapFCV6PrescriptionParser));
            }
        }

        #endregion

        #region Mask Resistance Methods

        /// <summary>
        /// Parses mask resistance lock information for the session begin packet.
        /// </summary>
        /// <param name="eventEnumerator"></param>
        /// <param name="settingID"></param>
        /// <param name="settings"></param>
        /// <param name="settingChangeEvents"></param>
        /// <param name="hasPossiblyValidUnparsableData"></param>
        private static void ParseMaskResistanceLock(DataEnumerator eventEnumerator,
                                                                                  int settingID,
                                                                                  Dictionary<string, string> settings,
                                                                                  out List<SettingsChangeEvent> settingChangeEvents,
                                                                                  out bool hasPossiblyValidUnparsableData)
        {
            hasPossiblyValidUnparsableData = false;
            settingChangeEvents = new List<SettingsChangeEvent>();

            int size = eventEnumerator.TryGetNext();

            if (settingID == 54)
            {
                byte sid54 = eventEnumerator.TryGetNext();

                // Bit 7 is the lock flag, stored as "True" or "False". Bit 6 set flags the record
                // as possibly holding unparsed data.
                bool maskResistanceLocked = Convert.ToBoolean(sid54 >> 7);
                settings.Add("Lock Mask Resistance", maskResistanceLocked.ToString(CultureInfo.InvariantCulture));

                bool ignoreBit6Vale = Convert.ToBoolean(sid54 & 64);
                if(ignoreBit6Vale == true)
                {
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn(String.Format("Mask_Resistance_Lock SettingID {0} has more data than we can parse.", settingID.ToString(CultureInfo.InvariantCulture)),
                                        typeof (XpapFCV6PrescriptionParser));
                }

                if ((size != 1) && (size > 0))
                {
                    eventEnumerator.TryMove(size - 1);
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn(String.Format("Unexpected Mask_Resistance_Lock Setting ID {0} size. Expected {1} Actual {2}", 
                                                       54, 
                                                       1.ToString(CultureInfo.InvariantCulture), 
                                                       size.ToString(CultureInfo.InvariantCulture)), 
                                                       typeof(XpapFCV6PrescriptionParser));
                }
            }
            else
            {
                hasPossiblyValidUnparsableData = true;
                Log.LogWarn(String.Format("Unexpected Mask_Resistance_Lock Setting. Expected {0} Actual {1}", 
                                   54,
                                   settingID.ToString(CultureInfo.InvariantCulture)), 
                                   typeof(XpapFCV6PrescriptionParser));
            }
        }

        /// <summary>
        /// Parses mask resitance view screen during receive prescription setting ID 55.
        /// </summary>
        /// <param name="eventEnumerator"></param>
        /// <param name="settingID"></param>
        /// <param name="settings"></param>
        /// <param name="settingChangeEvents"></param>
        /// <param name="hasPossiblyValidUnparsableData"></param>
        private static void ParseMaskResistanceViewScreens(DataEnumerator eventEnumerator,
                                                                                  int settingID,
                                                                                  Dictionary<string, string> settings,
                                                                                  out List<SettingsChangeEvent> settingChangeEvents,
                                                                                  out bool hasPossiblyValidUnparsableData)
        {
            hasPossiblyValidUnparsableData = false;
            settingChangeEvents = new List<SettingsChangeEvent>();

            int size = eventEnumerator.TryGetNext();

            if (settingID == 55)
            {
                byte sid55 = eventEnumerator.TryGetNext();

                // Same single-flag layout as setting 54: bit 7 is the flag, and bit 6 is the
                // reserved bit checked.
                bool maskResistanceViewScreenFlag = Convert.ToBoolean(sid55 >> 7);
                settings.Add("Mask Resistance Allow View Screen", maskResistanceViewScreenFlag.ToString(CultureInfo.InvariantCulture));

                bool ignoreBit6Value = Convert.ToBoolean(sid55 & 64);
                if(ignoreBit6Value == true)
                {
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn(String.Format("Mask Resistance Allow View Screen SettingID {0} has more data than we can parse.", settingID.ToString(CultureInfo.InvariantCulture)),
                                        typeof (XpapFCV6PrescriptionParser));
                }

                if ((size != 1) && (size > 0))
                {
                    eventEnumerator.TryMove(size - 1);
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn(String.Format("Unexpected Mask Resistance Allow View Screen Setting ID {0} size. Expected {1} Actual {2}", 
                        55, 
                        1.ToString(CultureInfo.InvariantCulture), 
                        size.ToString(CultureInfo.InvariantCulture)), 
                        typeof(XpapFCV6PrescriptionParser));
                }
            }
            else
            {
                hasPossiblyValidUnparsableData = true;
                Log.LogWarn(String.Format("Unexpected Mask Resistance Allow View Screen Setting. Expected {0} Actual {1}", 
                                   55,
                                   settingID.ToString(CultureInfo.InvariantCulture)), 
                                   typeof(XpapFCV6PrescriptionParser));
            }
        }

        /// <summary>
        /// Parses the mask resistance settingID 56 during receive prescription
        /// </summary>
        /// <param name="eventEnumerator"></param>
        /// <param name="settingID"></param>
        /// <param name="settings"></param>
        /// <param name="settingChangeEvents"></param>
        /// <param name="hasPossiblyValidUnparsableData"></param>
        private static void ParseMaskResistanceSetting(DataEnumerator eventEnumerator,
                                                                                  int settingID,
                                                                                  Dictionary<string, string> settings,
                                                                                  out List<SettingsChangeEvent> settingChangeEvents,
                                                                                  out bool hasPossiblyValidUnparsableData)
        {
            hasPossiblyValidUnparsableData = false;
            settingChangeEvents = new List<SettingsChangeEvent>();

            int size = eventEnumerator.TryGetNext();

            if (settingID == 56)
            {
                byte sid56 = eventEnumerator.TryGetNext();

                // The low six bits (mask 63) hold the resistance value, 0 to 63, and bit 7 is the
                // reserved bit checked. Example: 0x83 stores "3" and flags unparsed data.
                int maskResistanceSettingFlag = sid56 & 63;
                settings.Add("Mask Resistance Setting", maskResistanceSettingFlag.ToString(CultureInfo.InvariantCulture));

                bool ignoreBit7Value = Convert.ToBoolean(sid56 & 128);
                if(ignoreBit7Value == true)
                {
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn(String.Format("Mask_Resistance_Setting SettingID {0} has more data than we can parse.", settingID.ToString(CultureInfo.InvariantCulture)),
                                        typeof (XpapFCV6PrescriptionParser));
                }

                if ((size != 1) && (size > 0))
                {
                    eventEnumerator.TryMove(size - 1);
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn(String.Format("Unexpected Mask_Resistance_Setting Setting ID {0} size. Expected {1} Actual {2}", 
                                                       56, 
                                                       1.ToString(CultureInfo.InvariantCulture), 
                                                       size.ToString(CultureInfo.InvariantCulture)), 
                                                       typeof(XpapFCV6PrescriptionParser));
                }
            }
            else
            {
                hasPossiblyValidUnparsableData = true;
                Log.LogWarn(String.Format("Unexpected Mask_Resistance_Setting Setting. Expected {0} Actual {1}", 
                                   56,
                                   settingID.ToString(CultureInfo.InvariantCulture)), 
                                   typeof(XpapFCV6PrescriptionParser));
            }
        }

        #endregion
        
        #region Tube Type Methods

        /// <summary>
        /// Parses the tube type lock setting for the receive prescription packet.
        /// </summary>
        /// <param name="eventEnumerator"></param>
        /// <param name="settingID"></param>
        /// <param name="settings"></param>
        /// <param name="settingChangeEvents"></param>
        /// <param name="hasPossiblyValidUnparsableData"></param>
        private static void ParseTubeTypeLock(DataEnumerator eventEnumerator,
                                                                    int settingID,
                                                                    Dictionary<string, string> settings,
                                                                    out List<SettingsChangeEvent> settingChangeEvents,
                                                                    out bool hasPossiblyValidUnparsableData)
        {
            hasPossiblyValidUnparsableData = false;
            settingChangeEvents = new List<SettingsChangeEvent>();

            int size = eventEnumerator.TryGetNext();

            if (settingID == 57)
            {
                byte sid57 = eventEnumerator.TryGetNext();

                // Bit 7 is the lock flag, stored as "True" or "False". Bit 6 is the reserved
                // check.
                bool tubeTypeLocked =
                    Convert.ToBoolean(sid57 >> 7);
                settings.Add("Lock Tube Type", tubeTypeLocked.ToString(CultureInfo.InvariantCulture));

                bool ignoreBit6Value = Convert.ToBoolean(sid57 & 64);
                if (ignoreBit6Value == true)
                {
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn(String.Format("Tubing_Type_Lock SettingID {0} has more data than we can parse.", settingID.ToString(CultureInfo.InvariantCulture)),
                                        typeof (XpapFCV6PrescriptionParser));
                }

                if ((size != 1) && (size > 0))
                {
                    eventEnumerator.TryMove(size - 1);
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn(String.Format("Unexpected Tubing_Type_Lock Setting ID {0} size. Expected {1} Actual {2}", 
                                                       57, 
                                                       1.ToString(CultureInfo.InvariantCulture), 
                                                       size.ToString(CultureInfo.InvariantCulture)), 
                                                       typeof(XpapFCV6PrescriptionParser));
                }
            }
            else
            {
                hasPossiblyValidUnparsableData = true;
                Log.LogWarn(String.Format("Unexpected Tubing_Type_Lock Setting. Expected {0} Actual {1}", 
                                   57,
                                   settingID.ToString(CultureInfo.InvariantCulture)), 
                                   typeof(XpapFCV6PrescriptionParser));
            }
        }


        /// <summary>
        /// Parses the tube type view screen setting during receive prescription packet.
        /// </summary>
        /// <param name="eventEnumerator"></param>
        /// <param name="settingID"></param>
        /// <param name="settings"></param>
        /// <param name="settingChangeEvents"></param>
        /// <param name="hasPossiblyValidUnparsableData"></param>
        private static void ParseTubeTypeViewScreens(DataEnumerator eventEnumerator,
                                                                           int settingID,
                                                                           Dictionary<string, string> settings,
                                                                           out List<SettingsChangeEvent> settingChangeEvents,
                                                                           out bool hasPossiblyValidUnparsableData)
        {
            hasPossiblyValidUnparsableData = false;
            settingChangeEvents = new List<SettingsChangeEvent>();

            int size = eventEnumerator.TryGetNext();

            if (settingID == 58)
            {
                byte sid58 = eventEnumerator.TryGetNext();

                // Same layout as the tubing lock (setting 57): bit 7 is the flag, and bit 6 is the
                // reserved check.
                bool tubeTypeViewScreenFlag = Convert.ToBoolean(sid58 >> 7);
                settings.Add("Tube Type Allow View Screen", tubeTypeViewScreenFlag.ToString(CultureInfo.InvariantCulture));

                bool ignoreBit6Value = Convert.ToBoolean(sid58 & 64);
                if(ignoreBit6Value == true)
                {
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn(String.Format("Tubing_Type_Allow_View_Screens SettingID {0} has more data than we can parse.", settingID.ToString(CultureInfo.InvariantCulture)),
                                        typeof (XpapFCV6PrescriptionParser));
                }

                if ((size != 1) && (size > 0))
                {
                    eventEnumerator.TryMove(size - 1);
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn(String.Format("Unexpected Tubing_Type_Allow_View_Screens Setting ID {0} size. Expected {1} Actual {2}", 
                                                       58, 
                                                       1.ToString(CultureInfo.InvariantCulture), 
                                                       size.ToString(CultureInfo.InvariantCulture)), 
                                                       typeof(XpapFCV6PrescriptionParser));
                }
            }
            else
            {
                hasPossiblyValidUnparsableData = true;
                Log.LogWarn(String.Format("Unexpected Tubing_Type_Allow_View_Screens Setting. Expected {0} Actual {1}", 
                                   58,
                                   settingID.ToString(CultureInfo.InvariantCulture)), 
                                   typeof(XpapFCV6PrescriptionParser));
            }
        }

        /// <summary>
        /// Parses the tube type setting during receive prescription packet.
        /// </summary>
        /// <param name="eventEnumerator"></param>
        /// <param name="settingID"></param>
        /// <param name="settings"></param>
        /// <param name="settingChangeEvents"></param>
        /// <param name="hasPossiblyValidUnparsableData"></param>
        private static void ParseTubeTypeSetting(DataEnumerator eventEnumerator,
                                                                    int settingID,
                                                                    Dictionary<string, string> settings,
                                                                    out List<SettingsChangeEvent> settingChangeEvents,
                                                                    out bool hasPossiblyValidUnparsableData)
        {
            hasPossiblyValidUnparsableData = false;
            settingChangeEvents = new List<SettingsChangeEvent>();

            int size = eventEnumerator.TryGetNext();

            if (settingID == 59 || settingID == 64)
            {
                // ID 64 writes under its own key, so records 59 and 64 can both appear in one
                // block without a duplicate-key exception.
                string tubeTypeSettingText = settingID == 59 ? "Tube Type Setting" : "Tube Type Setting Rev1";
                byte sid59 = eventEnumerator.TryGetNext();

                // The low six bits hold the tubing code, and bit 7 is checked as reserved.
                // Example: 0x81 gives code 1, stored as "15mm", and bit 7 flags unparsed data.
                int tubeTypeSetting = sid59 & 63;
                switch (tubeTypeSetting)
                { 
                    case 0: settings.Add(tubeTypeSettingText, "22mm"); break;
                    case 1: settings.Add(tubeTypeSettingText, "15mm"); break;
                    case 2: settings.Add(tubeTypeSettingText, "15mm HT"); break;
                    // Code 3 exists only in the Rev1 form (ID 64). Under ID 59 it throws, like any
                    // code above 3. The throw comes before the reserved-bit and size checks.
                    case 3:
                        if (settingID == 64)
                        {
                            settings.Add(tubeTypeSettingText, "12mm");
                        }
                        else
                        {
                            throw new UdfException("Bad Tubing Type Rx setting", UDFParserErrorType.BooleanOutOfRange, tubeTypeSetting);
                        }
                        break;
                    default: throw new UdfException("Bad Tubing Type Rx setting", UDFParserErrorType.BooleanOutOfRange, tubeTypeSetting);
                }

                bool ignoreBit7Value = Convert.ToBoolean(sid59 & 128);
                if(ignoreBit7Value == true)
                {
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn(String.Format("Tubing_Type_Setting SettingID {0} has more data than we can parse.", settingID.ToString(CultureInfo.InvariantCulture)),
                                        typeof (XpapFCV6PrescriptionParser));
                }

                if ((size != 1) && (size > 0))
                {
                    eventEnumerator.TryMove(size - 1);
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn(String.Format("Unexpected Tubing_Type_Setting Setting ID {0} size. Expected {1} Actual {2}", 
                                                       59, 
                                                       1.ToString(CultureInfo.InvariantCulture), 
                                                       size.ToString(CultureInfo.InvariantCulture)), 
                                                       typeof(XpapFCV6PrescriptionParser));
                }
            }
            else
            {
                hasPossiblyValidUnparsableData = true;
                Log.LogWarn(String.Format("Unexpected Tubing_Type_Setting Setting. Expected {0} Actual {1}", 
                                   59,
                                   settingID.ToString(CultureInfo.InvariantCulture)), 
                                   typeof(XpapFCV6PrescriptionParser));
            }
        }

        #endregion

        #region Trial duration

        /// <summary>
        /// Parses the duration, in minutes, of either an automatic-bilevel or bilevel trial therapy mode.
        /// </summary>
        /// <param name="eventEnumerator"></param>
        /// <param name="settingID"></param>
        /// <param name="settings"></param>
        /// <param name="settingChangeEvents"></param>
        /// <param name="hasPossiblyValidUnparsableData"></param>
        private static void ParseBilevelTrialDuration(DataEnumerator eventEnumerator,
                                                                           int settingID,
                                                                           Dictionary<string, string> settings,
                                                                           out List<SettingsChangeEvent> settingChangeEvents,
                                                                           out bool hasPossiblyValidUnparsableData)
        {
            hasPossiblyValidUnparsableData = false;
            settingChangeEvents = new List<SettingsChangeEvent>();

            int size = eventEnumerator.TryGetNext();

            if (settingID == 61)
            {
                // Two bytes. The first carries the trial type in bit 7 and a reserved bit 6; the
                // second is the duration, stored as its integer value. Example: bytes 0x80, 0x3C
                // give "Auto Bi-Level" and "60".
                byte sid61 = eventEnumerator.TryGetNext();
                byte sid63 = eventEnumerator.TryGetNext();

                int biLevelTrialDuration = Convert.ToInt32(sid63);

                bool isAutoBiLevel = Convert.ToBoolean(sid61 >> 7);
                settings.Add("Trial Type", isAutoBiLevel ? "Auto Bi-Level" : "Bi-Level");
                settings.Add("BiLevel Trial Duration", biLevelTrialDuration.ToString(CultureInfo.InvariantCulture));

                bool ignoreBit0Value = Convert.ToBoolean(sid61 & 64);
                if (ignoreBit0Value == true)
                {
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn(String.Format("BiLevel_Trial_Duration SettingID {0} byte zero has more data than we can parse.", settingID.ToString(CultureInfo.InvariantCulture)),
                                        typeof (XpapFCV6PrescriptionParser));
                }

                // Two bytes are expected. Surplus is skipped and flagged, e.g. size 4 skips 2.
                if ((size != 2) && (size > 0))
                {
                    eventEnumerator.TryMove(size - 2);
                    hasPossiblyValidUnparsableData = true;
                    Log.LogWarn(String.Format("Unexpected BiLevel_Trial_Duration Setting ID {0} size. Expected {1} Actual {2}", 
                                                       61, 
                                                       2.ToString(CultureInfo.InvariantCulture), 
                                                       size.ToString(CultureInfo.InvariantCulture)), 
                                                       typeof(XpapFCV6PrescriptionParser));
                }
            }
            else
            {
                hasPossiblyValidUnparsableData = true;
                Log.LogWarn(String.Format("Unexpected BiLevel_Trial_Duration Setting. Expected {0} Actual {1}", 
                                   61,
                                   settingID.ToString(CultureInfo.InvariantCulture)), 
                                   typeof(XpapFCV6PrescriptionParser));
            }
        }
        
        #endregion

        #region Helper Method

        /// <summary>
        /// Parses a single pressure setting for received prescription and session begins packets.
        /// </summary>
        /// <param name="eventEnumerator"></param>
        /// <param name="pressureType"></param>
        /// <param name="writingRx"></param>
        /// <returns></returns>
        private static SettingsChangeEvent ParseSinglePressureSetting(DataEnumerator eventEnumerator, 
                                                                                                SettingsChangeEventType pressureType,
                                                                                                bool writingRx)
        {
            // Consumes exactly one byte. Callers read several pressures in a row, so their call
            // order must follow the byte order of the record.
            byte pressureSetting = eventEnumerator.TryGetNext();

            // Scale is 0.1 per unit, rounded to one decimal place. Example: 123 gives 12.3.
            float pressure = (float)Math.Round(pressureSetting * 0.1f, 1);

            //want to range check pressures for Rx packets only.
            if(writingRx == false)
            {
                // Limits apply to the raw byte before scaling. CPAP types allow 40 to 200 (4.0 to
                // 20.0), bilevel types 40 to 250 (4.0 to 25.0), pressure support at most 80 (8.0),
                // and PressureStatus 40 to 200. Other types are not checked. The exception carries
                // the scaled value, e.g. 30 throws with 3.
                switch (pressureType)
                {
                    case SettingsChangeEventType.SettingChange_Min_CPAPPressure:
                    case SettingsChangeEventType.SettingChange_Max_CPAPPressure:
                    case SettingsChangeEventType.SettingChange_CPAPPressure:
                        if ((pressureSetting < 40) || (pressureSetting > 200))
                        {
                            throw new UdfException("Bad CPAP Pressure Rx value", UDFParserErrorType.CpapPressureOutOfRange, pressure);
                        }
                        break;
                    case SettingsChangeEventType.SettingChange_IPAPPressure:
                    case SettingsChangeEventType.SettingChange_EPAPPressure:
                    case SettingsChangeEventType.SettingChange_EPAPMinimum:
                    case SettingsChangeEventType.SettingChange_IPAPMaximum:
                        if ((pressureSetting < 40) || (pressureSetting > 250))
                        {
                            throw new UdfException("Bad Bi-PAP Pressure Rx value", UDFParserErrorType.BiPapPressureOutofRange, pressure);
                        }
                        break;
                    case SettingsChangeEventType.SettingChange_Min_IPAPPressure:
                    case SettingsChangeEventType.SettingChange_Max_IPAPPressure:
                        if (pressureSetting > 80)
                        {
                            throw new UdfException("Bad Max Pressure Support Rx value", UDFParserErrorType.MaxPressureSupportOutOfRange, pressure);
                        }
                        break;
                    case SettingsChangeEventType.SettingChange_PressureStatus:
                        if ((pressureSetting < 40) || (pressureSetting > 200))
                        {
                            throw new UdfException("Bad 90 % CPAP Pressure Rx value", UDFParserErrorType.CpapPressureOutOfRange, pressure);
                        }
                        break;
                }
            }

            //we don't have a field for the time since there is no time stamp from the device for setting changes.  Using zero.
            SettingsChangeEvent theSetting = new SettingsChangeEvent(pressureType, TimeSpan.Zero, pressure);
            return theSetting;
        }

        #endregion

        #endregion

        #endregion
    }
}
