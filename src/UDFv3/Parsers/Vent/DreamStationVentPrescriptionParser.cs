/*
 * Decodes the prescription settings of a ventilator event, one setting ID per ParseSetting call,
 * reading a length byte and then a payload from a shared DataEnumerator. ParseSetting checks that
 * each pressure, volume and breath-rate setting follows an allowed previous setting ID, then hands
 * the bytes to a per-setting reader that scales and range-checks the value, writes a readable
 * entry into the event's Data dictionary and collects SettingsChangeEvents. Those events are
 * appended to the session's vent data, and pressures, breath rate and flex level also go to the
 * summary builder. The Data dictionary is shared state: the comfort type written there by the mode
 * attribute is read back by the comfort setting case and by ValidateSettings, which checks that
 * the keys required by the mode, comfort type and airway management combination are present. Bad
 * values and bad order throw UdfException, while length mismatches raise RxMayHaveUnparsedUDF.
 */
using Encore.Exception;
using Encore.Logger;
using CalveLin.TherapyDataContainers;
using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyDataContainers.DataParsing.Common;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyDataContainers.PTD.DeviseSpecificTherapySession;
using CalveLin.TherapyDataContainers.PTD.Events;
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv3.Parsers.Vent
{
    /// <summary>
    /// Decoder for the Prescription Settings sent by the vent firmware
    /// </summary>
    internal class DreamStationVentPrescriptionParser : BaseUDFV3PrescriptionParser
    {
        #region Public Methods

        /// <summary>
        /// Maps the prescription therapy mode to an internal value
        /// </summary>
        /// <param name="therapyModeRaw">Raw therapy mode value</param>
        /// <returns>Therapy mode internal value</returns>
        internal override TherapyModes MapTherapyMode(byte therapyModeRaw)
        {
            // The CPAP start value is replaced in every matched case and can never be returned for
            // an unmatched byte, because the default case throws instead of breaking.
            TherapyModes therapyMode = TherapyModes.CPAP;

            switch (therapyModeRaw)
            {
                // Each case compares the raw byte with a named constant code, so supporting a new
                // mode needs both a case here and a TherapyModes member to map to.
                case GenericPrescriptionMessageAttributes.CPAPTherapyModeCode:
                    therapyMode = TherapyModes.CPAP;
                    break;

                case GenericPrescriptionMessageAttributes.BiLevelSTTherapyModeCode:
                    therapyMode = TherapyModes.BiLevelST;
                    break;

                case GenericPrescriptionMessageAttributes.BiLevelTimedTherapyModeCode:
                    therapyMode = TherapyModes.BiLevelTimed;
                    break;

                case GenericPrescriptionMessageAttributes.PressureControlTherapyModeCode:
                    therapyMode = TherapyModes.PressureControl;
                    break;

                case GenericPrescriptionMessageAttributes.AVAPSTherapyModeCode:
                    therapyMode = TherapyModes.AVAPS;
                    break;

                case GenericPrescriptionMessageAttributes.AVAPS_AETherapyModeCode:
                    therapyMode = TherapyModes.AVAPS_AE;
                    break;

                default:
                    // A byte outside the six listed codes stops parsing rather than falling back
                    // to CPAP; the exception carries the raw byte for reporting.
                    throw new UdfException("Bad Therapy Mode Rx value", UDFParserErrorType.BadTherapyMode, therapyModeRaw);
            }

            return therapyMode;
        }

        /// <summary>
        /// Overridden Parse Setting method
        /// </summary>
        /// <param name="session">Session object in which corresponding last therapy session is stored</param>
        /// <param name="eventEnumerator">Enumerator on the event bytes</param>
        /// <param name="summaryBuilder">Buils therapy summary and corresponding MMAP</param>
        /// <param name="RxMayHaveUnparsedUDF">Flag indicates that there may be more parseable data</param>
        /// <param name="ev">Raw event object</param>
        /// <param name="settingID">Setting Id</param>
        /// <param name="isSetConfig">if its a set config event</param>
        /// <param name="lastSettingID"> Last setting ID</param>
        /// <returns>Setting Id</returns>
        internal override int ParseSetting(TherapySession session,
            DataEnumerator eventEnumerator,
            BaseUDFV3SummaryBuilder summaryBuilder,
            ref bool RxMayHaveUnparsedUDF,
            RawEvent ev,
            int settingID,
            bool isSetConfig,
            int lastSettingID)
        {
            // The previous setting ID is cast to the vent setting enum so each case can demand
            // specific predecessors; the therapy mode case accepts only -1, so it must be the
            // first setting handled.
            VentFC6PrescriptionSettingsIDs lastSetting = (VentFC6PrescriptionSettingsIDs)lastSettingID;
            // Set by whichever reader runs when the declared payload length differs from the size
            // it expects; it is folded into RxMayHaveUnparsedUDF after the switch.
            bool hasPossiblyValidUnparsableData = false;
            // Holds only the events produced by this one setting; they reach the session after the
            // switch, so a setting that throws mid-parse adds nothing to the session's list.
            List<SettingsChangeEvent> settingChangeEvents = new List<SettingsChangeEvent>();
            // -1 is outside the defined comfort codes and acts as "no comfort type yet". The
            // mode-attribute case assigns a real code to this local, and the comfort setting case
            // takes the code that the mode attribute stored in the event.
            VentFC6ComfortTypeCodes comfortType = (VentFC6ComfortTypeCodes)(-1);

            // The as cast gives null both when there is no session and when its device-specific
            // data is of another type; in either case the collected events are not stored at the
            // end.
            DreamstationVentTherapyData therapyData = session == null ? null : session.DeviceSpecificTherapySessionData as DreamstationVentTherapyData;

            // Each pressure, volume and breath-rate case throws MalformedPrescriptionSettingsOrder
            // unless lastSetting is one of the enum members it names; the ramp, comfort,
            // humidifier, mask, tube and screen cases have no such check and are accepted at any
            // point.
            switch (settingID)
            {
                case GenericPrescriptionMessageAttributes.TherapyModeSettingsId:
                    if (lastSetting != (VentFC6PrescriptionSettingsIDs)(-1))
                    {
                        throw new UdfException("Malformed Prescription Settings Order", UDFParserErrorType.MalformedPrescriptionSettingsOrder);
                    }

                    TherapyModes therapyMode;
                    // The mode returned here is stored on the session so that the mode-attribute
                    // case, which must come next, can refine it with the comfort type.
                    ParseTherapyModeSetting(eventEnumerator, settingID, ev.Data, out therapyMode, out hasPossiblyValidUnparsableData);

                    if (session != null)
                    {
                        session.TherapyMode = therapyMode;
                    }

                    break;

                case GenericPrescriptionMessageAttributes.ModeAttributeSettingsId:
                    // Accepted only right after the therapy mode setting, because the switch below
                    // reads and refines the session.TherapyMode that case stored.
                    if (lastSetting != VentFC6PrescriptionSettingsIDs.ThearpyMode)
                    {
                        throw new UdfException("Malformed Prescription Settings Order", UDFParserErrorType.MalformedPrescriptionSettingsOrder);
                    }

                    // Besides returning the comfort type, ParseModeAttribute writes its enum name
                    // under "Comfort Type" in ev.Data, where ValidateSettings later looks for it.
                    ParseModeAttribute(eventEnumerator, settingID, ev.Data, out hasPossiblyValidUnparsableData, out comfortType);

                    if (session != null)
                    {
                        // Combines the base mode and comfort type into a refined mode: Flex turns
                        // BiLevelST into BiLevelSTF, BiLevelTimed into BiLevelTimedF,
                        // PressureControl into BiLevelATF and AVAPS into BiLevelAVAPSASF, while
                        // CFlex turns AVAPS into BiLevelAVAPSAS. Comfort codes not named in a
                        // mode's inner switch leave the mode as it is.
                        switch (session.TherapyMode)
                        {
                            // CPAP rejects CFlex and Flex; CFlexPlus and any other comfort code
                            // keep plain CPAP.
                            case TherapyModes.CPAP:

                                switch (comfortType)
                                {
                                    case VentFC6ComfortTypeCodes.CFlex:
                                    case VentFC6ComfortTypeCodes.Flex:
                                        throw new UdfException(string.Format("Invalid Mode/Mode Attribute combination {0} - {1}", session.TherapyMode.ToString(), comfortType.ToString()));


                                    case VentFC6ComfortTypeCodes.CFlexPlus:
                                        break;
                                }
                                break;

                            // For BiLevelST only CFlex is rejected; Flex refines the mode and any
                            // other code leaves it unchanged.
                            case TherapyModes.BiLevelST:

                                switch (comfortType)
                                {
                                    case VentFC6ComfortTypeCodes.CFlex:
                                        throw new UdfException(string.Format("Invalid Mode/Mode Attribute combination {0} - {1}", session.TherapyMode.ToString(), comfortType.ToString())); ;

                                    case VentFC6ComfortTypeCodes.CFlexPlus:
                                        break;

                                    case VentFC6ComfortTypeCodes.Flex:
                                        session.TherapyMode = TherapyModes.BiLevelSTF;
                                        break;
                                }

                                break;

                            // BiLevelTimed follows the same rule as BiLevelST, with its own flex
                            // variant.
                            case TherapyModes.BiLevelTimed:

                                switch (comfortType)
                                {
                                    case VentFC6ComfortTypeCodes.CFlex:
                                        throw new UdfException(string.Format("Invalid Mode/Mode Attribute combination {0} - {1}", session.TherapyMode.ToString(), comfortType.ToString()));

                                    case VentFC6ComfortTypeCodes.CFlexPlus:
                                        break;

                                    case VentFC6ComfortTypeCodes.Flex:
                                        session.TherapyMode = TherapyModes.BiLevelTimedF;
                                        break;
                                }

                                break;

                            // PressureControl with Flex becomes BiLevelATF, not a
                            // PressureControl-named mode.
                            case TherapyModes.PressureControl:

                                switch (comfortType)
                                {
                                    case VentFC6ComfortTypeCodes.CFlex:
                                        throw new UdfException(string.Format("Invalid Mode/Mode Attribute combination {0} - {1}", session.TherapyMode.ToString(), comfortType.ToString()));

                                    case VentFC6ComfortTypeCodes.CFlexPlus:
                                        break;

                                    case VentFC6ComfortTypeCodes.Flex:
                                        session.TherapyMode = TherapyModes.BiLevelATF;
                                        break;
                                }

                                break;

                            // AVAPS is the only mode that accepts CFlex, and no comfort code
                            // throws here; each of CFlex and Flex maps to its own refined mode.
                            case TherapyModes.AVAPS:

                                switch (comfortType)
                                {
                                    case VentFC6ComfortTypeCodes.CFlex:
                                        session.TherapyMode = TherapyModes.BiLevelAVAPSAS;
                                        break;

                                    case VentFC6ComfortTypeCodes.Flex:
                                        session.TherapyMode = TherapyModes.BiLevelAVAPSASF;
                                        break;
                                }

                                break;

                            // AVAPS_AE rejects both CFlex and Flex and keeps its mode for any
                            // other code.
                            case TherapyModes.AVAPS_AE:
                                switch (comfortType)
                                {
                                    case VentFC6ComfortTypeCodes.CFlex:
                                    case VentFC6ComfortTypeCodes.Flex:
                                        throw new UdfException(string.Format("Invalid Mode/Mode Attribute combination {0} - {1}", session.TherapyMode.ToString(), comfortType.ToString()));
                                }

                                break;

                            // Any mode outside the six handled above, such as an already refined
                            // BiLevelSTF, is rejected together with its comfort type.
                            default:
                                throw new UdfException(string.Format("Invalid Mode/Mode Attribute combination {0} - {1}", session.TherapyMode.ToString(), comfortType.ToString()));

                        }
                    }

                    break;

                case GenericPrescriptionMessageAttributes.AutomatedAirwayManagementSettingsId:
                    // Airway management must directly follow the mode attribute; its Enable or
                    // Disable value is one of the three keys ValidateSettings requires.
                    if (lastSetting != VentFC6PrescriptionSettingsIDs.ModeAttribute)
                    {
                        throw new UdfException("Malformed Prescription Settings Order", UDFParserErrorType.MalformedPrescriptionSettingsOrder);
                    }

                    ParseAutomatedAirwayManagement(eventEnumerator, settingID, ev.Data, false, settingChangeEvents, out hasPossiblyValidUnparsableData);
                    break;

                case GenericPrescriptionMessageAttributes.CPAPPressureSettingsId:
                    // CPAP and EPAP share the same predecessor, AutomatedAirwayManagement, so
                    // either one can open the pressure settings.
                    if (lastSetting != VentFC6PrescriptionSettingsIDs.AutomatedAirwayManagement)
                    {
                        throw new UdfException("Malformed Prescription Settings Order", UDFParserErrorType.MalformedPrescriptionSettingsOrder);
                    }

                    // The label passed here becomes the dictionary key, so "CPAP" is exactly what
                    // ValidateSettings looks for in CPAP mode.
                    ParsePressure(eventEnumerator, settingID, ev.Data, false, settingChangeEvents, SettingsChangeEventType.CPAP, "CPAP", summaryBuilder, session, out hasPossiblyValidUnparsableData);
                    break;

                case GenericPrescriptionMessageAttributes.EPAPPressureSettingsId:
                    if (lastSetting != VentFC6PrescriptionSettingsIDs.AutomatedAirwayManagement)
                    {
                        throw new UdfException("Malformed Prescription Settings Order", UDFParserErrorType.MalformedPrescriptionSettingsOrder);
                    }

                    ParsePressure(eventEnumerator, settingID, ev.Data, false, settingChangeEvents, SettingsChangeEventType.EPAP, "EPAP", summaryBuilder, session, out hasPossiblyValidUnparsableData);
                    break;

                case GenericPrescriptionMessageAttributes.MinimumEPAPPressureSettingsId:
                    // Minimum EPAP has three allowed predecessors: EPAPPressure, ModeAttribute or
                    // AutomatedAirwayManagement.
                    if (lastSetting != VentFC6PrescriptionSettingsIDs.EPAPPressure && lastSetting != VentFC6PrescriptionSettingsIDs.ModeAttribute && lastSetting != VentFC6PrescriptionSettingsIDs.AutomatedAirwayManagement)
                    {
                        throw new UdfException("Malformed Prescription Settings Order", UDFParserErrorType.MalformedPrescriptionSettingsOrder);
                    }

                    ParsePressure(eventEnumerator, settingID, ev.Data, false, settingChangeEvents, SettingsChangeEventType.MinEpap, "EPAPMin", summaryBuilder, session, out hasPossiblyValidUnparsableData);
                    break;

                case GenericPrescriptionMessageAttributes.MaximumEPAPPressureSettingsId:
                    // Maximum EPAP must directly follow minimum EPAP, giving the EPAPMin/EPAPMax
                    // pair ValidateSettings expects when airway management is enabled.
                    if (lastSetting != VentFC6PrescriptionSettingsIDs.MinimumEPAPPressure)
                    {
                        throw new UdfException("Malformed Prescription Settings Order", UDFParserErrorType.MalformedPrescriptionSettingsOrder);
                    }

                    ParsePressure(eventEnumerator, settingID, ev.Data, false, settingChangeEvents, SettingsChangeEventType.MaxEpap, "EPAPMax", summaryBuilder, session, out hasPossiblyValidUnparsableData);
                    break;

                case GenericPrescriptionMessageAttributes.IPAPPressureSettingsId:
                    // IPAP and minimum IPAP both need EPAPPressure as predecessor, so a fixed EPAP
                    // is followed either by a fixed IPAP or by the start of an IPAP range.
                    if (lastSetting != VentFC6PrescriptionSettingsIDs.EPAPPressure)
                    {
                        throw new UdfException("Malformed Prescription Settings Order", UDFParserErrorType.MalformedPrescriptionSettingsOrder);
                    }

                    ParsePressure(eventEnumerator, settingID, ev.Data, false, settingChangeEvents, SettingsChangeEventType.IPAP, "IPAP", summaryBuilder, session, out hasPossiblyValidUnparsableData);
                    break;

                case GenericPrescriptionMessageAttributes.MinimumIPAPPressureSettingsId:
                    if (lastSetting != VentFC6PrescriptionSettingsIDs.EPAPPressure)
                    {
                        throw new UdfException("Malformed Prescription Settings Order", UDFParserErrorType.MalformedPrescriptionSettingsOrder);
                    }

                    ParsePressure(eventEnumerator, settingID, ev.Data, false, settingChangeEvents, SettingsChangeEventType.MinIPAP, "IPAPMin", summaryBuilder, session, out hasPossiblyValidUnparsableData);
                    break;

                case GenericPrescriptionMessageAttributes.MaximumIPAPPressureSettingsId:
                    // Maximum IPAP closes the IPAP range and must follow its minimum.
                    if (lastSetting != VentFC6PrescriptionSettingsIDs.MinimumIPAPPressure)
                    {
                        throw new UdfException("Malformed Prescription Settings Order", UDFParserErrorType.MalformedPrescriptionSettingsOrder);
                    }

                    ParsePressure(eventEnumerator, settingID, ev.Data, false, settingChangeEvents, SettingsChangeEventType.MaxIPAP, "IPAPMax", summaryBuilder, session, out hasPossiblyValidUnparsableData);
                    break;

                case GenericPrescriptionMessageAttributes.PressureSupportSettingsId:
                    // Pressure support and minimum pressure support both follow the end of the
                    // EPAP range, MaximumEPAPPressure.
                    if (lastSetting != VentFC6PrescriptionSettingsIDs.MaximumEPAPPressure)
                    {
                        throw new UdfException("Malformed Prescription Settings Order", UDFParserErrorType.MalformedPrescriptionSettingsOrder);
                    }

                    ParsePressure(eventEnumerator, settingID, ev.Data, false, settingChangeEvents, SettingsChangeEventType.PressureSupport, "PS", summaryBuilder, session, out hasPossiblyValidUnparsableData);
                    break;

                case GenericPrescriptionMessageAttributes.MinimumPressureSupportSettingsId:
                    if (lastSetting != VentFC6PrescriptionSettingsIDs.MaximumEPAPPressure)
                    {
                        throw new UdfException("Malformed Prescription Settings Order", UDFParserErrorType.MalformedPrescriptionSettingsOrder);
                    }

                    ParsePressure(eventEnumerator, settingID, ev.Data, false, settingChangeEvents, SettingsChangeEventType.MinPS, "PSMin", summaryBuilder, session, out hasPossiblyValidUnparsableData);
                    break;

                case GenericPrescriptionMessageAttributes.MaximumPressureSupportSettingsId:
                    // Maximum pressure support must follow MinimumPSPressure, and the maximum
                    // pressure case in turn requires MaximumPSPressure.
                    if (lastSetting != VentFC6PrescriptionSettingsIDs.MinimumPSPressure)
                    {
                        throw new UdfException("Malformed Prescription Settings Order", UDFParserErrorType.MalformedPrescriptionSettingsOrder);
                    }

                    ParsePressure(eventEnumerator, settingID, ev.Data, false, settingChangeEvents, SettingsChangeEventType.MaxPS, "PSMax", summaryBuilder, session, out hasPossiblyValidUnparsableData);
                    break;

                case GenericPrescriptionMessageAttributes.MaximumPressureSettingsId:
                    if (lastSetting != VentFC6PrescriptionSettingsIDs.MaximumPSPressure)
                    {
                        throw new UdfException("Malformed Prescription Settings Order", UDFParserErrorType.MalformedPrescriptionSettingsOrder);
                    }

                    ParsePressure(eventEnumerator, settingID, ev.Data, false, settingChangeEvents, SettingsChangeEventType.MaxmumPressure, "MaximumPressure", summaryBuilder, session, out hasPossiblyValidUnparsableData);
                    break;

                case GenericPrescriptionMessageAttributes.TargetTidalVolumeSettingsId:
                    // Target tidal volume comes after either the end of the IPAP range or the
                    // maximum pressure setting.
                    if (lastSetting != VentFC6PrescriptionSettingsIDs.MaximumIPAPPressure && lastSetting != VentFC6PrescriptionSettingsIDs.MaximumPressure)
                    {
                        throw new UdfException("Malformed Prescription Settings Order", UDFParserErrorType.MalformedPrescriptionSettingsOrder);
                    }

                    ParseTidalVolume(eventEnumerator, settingID, ev.Data, false, settingChangeEvents, out hasPossiblyValidUnparsableData);
                    break;

                case GenericPrescriptionMessageAttributes.BreathRateParametersSettingsId:
                    // Breath rate parameters may follow a fixed IPAP, the target tidal volume or
                    // pressure support, the last setting of each pressure chain.
                    if (lastSetting != VentFC6PrescriptionSettingsIDs.IPAPPressure && lastSetting != VentFC6PrescriptionSettingsIDs.TargetTidalVolume && lastSetting != VentFC6PrescriptionSettingsIDs.PSPressure)
                    {
                        throw new UdfException("Malformed Prescription Settings Order", UDFParserErrorType.MalformedPrescriptionSettingsOrder);
                    }

                    ParseBreathRateParameters(eventEnumerator, settingID, ev.Data, false, settingChangeEvents, out hasPossiblyValidUnparsableData);
                    if (summaryBuilder != null)
                    {
                        // The builder is cast to the vent summary builder type, so a builder of
                        // any other type makes this line throw InvalidCastException.
                        LogBreathRateStatistics(settingChangeEvents, (DreamStationVentSummaryBuilder)summaryBuilder, isSetConfig);
                    }
                    break;

                // From here on the cases carry no order check and only read their setting and
                // collect its events.
                case GenericPrescriptionMessageAttributes.RampTimeStartDelaySettingsId:
                    ParseRampDuration(eventEnumerator, settingID, ev.Data, false, settingChangeEvents, out hasPossiblyValidUnparsableData);
                    break;

                case GenericPrescriptionMessageAttributes.RampStartPressureSettingsId:
                    ParseRampPressure(eventEnumerator, settingID, ev.Data, false, settingChangeEvents, out hasPossiblyValidUnparsableData);
                    break;

                case GenericPrescriptionMessageAttributes.ComfortSettingsId:
                    byte comfortSetting;
                    string comfortTypeName;
                    VentFC6ComfortTypeCodes parsedComfortType;
                    // The comfort type is recovered from the name stored in ev.Data; if the key is
                    // missing or the name does not parse, comfortType stays at -1 and
                    // ParseComforSetting applies no range check.
                    if (ev.Data.TryGetValue("Comfort Type", out comfortTypeName) && Enum.TryParse(comfortTypeName, out parsedComfortType))
                    {
                        comfortType = parsedComfortType;
                    }
                    ParseComforSetting(eventEnumerator, settingID, ev.Data, false, settingChangeEvents, out hasPossiblyValidUnparsableData, comfortType, out comfortSetting);
                    // The flex level statistic is recorded only for modes IsFlexMode accepts and
                    // only outside set-config events; the float cast keeps the level as is, so 3
                    // becomes 3.0.
                    if (summaryBuilder != null && !isSetConfig && TherapyModeUtilities.IsFlexMode(session.TherapyMode))
                    {
                        summaryBuilder.SetStatistic(MMAPTypes.FlexCPAPLevel, (float)comfortSetting);
                    }

                    break;

                case GenericPrescriptionMessageAttributes.ComfortFeatureLockSettingsId:
                    ParseComfortFeatureLock(eventEnumerator, settingID, ev.Data, false, settingChangeEvents, out hasPossiblyValidUnparsableData);
                    break;

                case GenericPrescriptionMessageAttributes.HeatedTubeTemperatureSettingsId:
                    ParseHeatedTubeTempControl(eventEnumerator, settingID, ev.Data, false, settingChangeEvents, out hasPossiblyValidUnparsableData);
                    break;

                case GenericPrescriptionMessageAttributes.HumidifierControlSettingsId:
                    ParseHumidifierControl(eventEnumerator, settingID, ev.Data, false, settingChangeEvents, out hasPossiblyValidUnparsableData);
                    break;

                case GenericPrescriptionMessageAttributes.HumidificationModeControlSettingsId:
                    ParseHumidificationModeControl(eventEnumerator, settingID, ev.Data, false, settingChangeEvents, out hasPossiblyValidUnparsableData);
                    break;

                case GenericPrescriptionMessageAttributes.HumidifierStatusSettingsId:
                    ParseHumidifierStatus(eventEnumerator, settingID, ev.Data, false, settingChangeEvents, out hasPossiblyValidUnparsableData);
                    break;

                case GenericPrescriptionMessageAttributes.MaskResistanceLockSettingsId:
                    ParseMaskResistanceLock(eventEnumerator, settingID, ev.Data, false, settingChangeEvents, out hasPossiblyValidUnparsableData);
                    break;

                case GenericPrescriptionMessageAttributes.MaskResistanceSettingsId:
                    ParseMaskResistanceSetting(eventEnumerator, settingID, ev.Data, false, settingChangeEvents, out hasPossiblyValidUnparsableData);
                    break;

                case GenericPrescriptionMessageAttributes.TubeTypeLockSettingsId:
                    ParseTubeTypeLock(eventEnumerator, settingID, ev.Data, false, settingChangeEvents, out hasPossiblyValidUnparsableData);
                    break;

                case GenericPrescriptionMessageAttributes.TubeTypeSettingsId:
                    ParseTubeTypeSetting(eventEnumerator, settingID, ev.Data, false, settingChangeEvents, out hasPossiblyValidUnparsableData);
                    break;

                case GenericPrescriptionMessageAttributes.ViewOptionalScreensSettingsId:
                    ParseViewOptionalScreens(eventEnumerator, settingID, ev.Data, false, settingChangeEvents, out hasPossiblyValidUnparsableData);
                    break;

                default:
                    {
                        // Unknown IDs are still consumed, a length byte and then that many payload
                        // bytes, so the enumerator stays aligned on the next setting.
                        string key = string.Format("Unknown SettingID {0}", settingID);

                        int length = eventEnumerator.TryGetNext();
                        StringBuilder value = new StringBuilder();

                        // Bytes are written back to back, so a payload of 0A FF becomes "0x0A0xFF"
                        // under a key such as "Unknown SettingID 42".
                        for (int i = 0; i < length; ++i)
                        {
                            byte currByte = eventEnumerator.TryGetNext();
                            value.Append("0x" + currByte.ToString("X2"));
                        }

                        // A repeated unknown ID keeps the first value and only logs a warning;
                        // calling Dictionary.Add again with the same key would throw
                        // ArgumentException.
                        if (!ev.Data.ContainsKey(key))
                        {
                            ev.Data.Add(key, value.ToString());
                        }
                        else
                        {
                            Log.LogWarn(string.Format("The prescription set configuration packet has the setting ID {0} entered multiple times.", settingID),
                                                                        typeof(DreamStationVentPrescriptionParser));
                        }

                        // Any unrecognised ID marks the prescription as possibly holding data this
                        // parser cannot read.
                        RxMayHaveUnparsedUDF = true;
                    }
                    break;
            }

            // Events are appended to the session's list, which is created on first use; the Count
            // check avoids creating an empty list for settings that produce no events.
            if (settingChangeEvents != null && settingChangeEvents.Count > 0 && therapyData != null)
            {
                if (therapyData.PrescriptionSettingEvents == null)
                {
                    therapyData.PrescriptionSettingEvents = new List<SettingsChangeEvent>();
                }

                therapyData.PrescriptionSettingEvents.AddRange(settingChangeEvents);
            }

            // The ref flag is only ever raised in this method, never cleared, so one setting with
            // extra bytes leaves RxMayHaveUnparsedUDF true for the caller.
            if (hasPossiblyValidUnparsableData)
            {
                RxMayHaveUnparsedUDF = true;
            }

            // Returns the ID it was given, unchanged.
            return settingID;
        }

        #endregion


        #region Protected Methods

        /// <summary>
        /// Parse the payload of an Automated Airway Management message
        /// </summary>
        private static void ParseAutomatedAirwayManagement(DataEnumerator eventEnumerator,
                                                       int settingID,
                                                       Dictionary<string, string> settings,
                                                       bool isSetConfig,
                                                       List<SettingsChangeEvent> settingChangeEvents,
                                                       out bool hasPossiblyValidUnparsableData)
        {
            const int expectedPayloadLength = 1;

            hasPossiblyValidUnparsableData = false;

            // The first byte is the declared payload length; the value byte is read whatever that
            // length is, so a declared length of 0 still reads one byte as the value.
            int payloadLength = eventEnumerator.TryGetNext();

            byte aamRaw = eventEnumerator.TryGetNext();
            // Convert.ToBoolean maps 0 to false and any non-zero byte to true, so 0x02 is stored
            // as "Enable" just like 0x01.
            bool aam = Convert.ToBoolean(aamRaw);
            AddSetting(settings, "AutomatedAirwayManagement", aam ? "Enable" : "Disable");

            // A length other than 1 is passed with both lengths to
            // HandleUnparsedExtraBytesInSetting, and the flag tells ParseSetting to raise
            // RxMayHaveUnparsedUDF.
            if (payloadLength != expectedPayloadLength)
            {
                HandleUnparsedExtraBytesInSetting(eventEnumerator, settingID, settings, "AutomatedAirwayManagement", payloadLength, expectedPayloadLength);
                hasPossiblyValidUnparsableData = true;
            }

        }

        /// <summary>
        /// Reads one pressure byte, scales and rounds it, range checks it by pressure type outside
        /// set-config events, and wraps it in an event with TimeSpan.Zero as its time.
        /// </summary>
        internal override SettingsChangeEvent ParseSinglePressureSetting(
            DataEnumerator eventEnumerator,
            SettingsChangeEventType pressureType,
            bool isSetConfig)
        {
            byte pressureRaw = eventEnumerator.TryGetNext();
            // Pressure comes in steps of 0.125 and is rounded to one decimal: raw 80 gives 10.0,
            // raw 33 gives 4.125 and then 4.1.
            float pressure = (float)Math.Round(pressureRaw * 0.125f, 1);

            // Range checks run only when isSetConfig is false; ParsePressure receives false from
            // every ParseSetting case, so pressures routed through ParseSetting are always
            // checked.
            if (!isSetConfig)
            {
                // Types not listed below pass through unchecked.
                switch (pressureType)
                {
                    case SettingsChangeEventType.EPAP:
                    case SettingsChangeEventType.MinEpap:
                    case SettingsChangeEventType.MaxEpap:
                        // EPAP and both ends of its range must lie in 4 to 25, which is raw 32 to
                        // 200.
                        if (pressure < 4f || pressure > 25f)
                            throw new UdfException("Bad EPAP Rx value", UDFParserErrorType.BadPressureValue, pressure);
                        break;

                    case SettingsChangeEventType.PressureSupport:
                    case SettingsChangeEventType.MinPS:
                    case SettingsChangeEventType.MaxPS:
                        // Pressure support has only an upper bound: 26, so a raw value above 208
                        // throws, while zero is accepted.
                        if (pressure > 26f)
                            throw new UdfException("Bad Pressure Support Rx value", UDFParserErrorType.BadPressureValue, pressure);
                        break;

                    case SettingsChangeEventType.MaxmumPressure:
                        // Maximum pressure 4 to 30 corresponds to raw 32 to 240.
                        if (pressure < 4f || pressure > 30f)
                            throw new UdfException("Bad Max Pressure Rx value", UDFParserErrorType.BadPressureValue, pressure);
                        break;

                    case SettingsChangeEventType.CPAP:
                        // CPAP has the narrowest range, 4 to 20, which is raw 32 to 160.
                        if (pressure < 4f || pressure > 20f)
                            throw new UdfException("Bad CPAP Rx value", UDFParserErrorType.BadPressureValue, pressure);
                        break;

                    case SettingsChangeEventType.IPAP:
                    case SettingsChangeEventType.MinIPAP:
                    case SettingsChangeEventType.MaxIPAP:
                        // IPAP and both ends of its range share the 4 to 30 limit of maximum
                        // pressure.
                        if (pressure < 4f || pressure > 30f)
                            throw new UdfException("Bad IPAP Rx value", UDFParserErrorType.BadPressureValue, pressure);
                        break;
                }
            }
            return new SettingsChangeEvent(pressureType, TimeSpan.Zero, pressure);
        }

        /// <summary>
        /// Method to check all the settings are present or not and throw exception if anyone is missing
        /// </summary>
        /// <param name="rawEvent">Raw event object</param>
        internal override void ValidateSettings(RawEvent rawEvent)
        {

            // The mode, airway management state and comfort type decide which branch applies, so
            // all three keys must be present before any of them is read.
            if (!rawEvent.Data.ContainsKey("Therapy Mode")
                || !rawEvent.Data.ContainsKey("AutomatedAirwayManagement")
                || !rawEvent.Data.ContainsKey("Comfort Type"))
            {
                throw new UdfException("Malformed Prescription settings", UDFParserErrorType.MalformedPrescriptionSettingsOrder);
            }

            // Values are compared as exact, case-sensitive strings: comfort type holds enum names
            // such as "None", "Flex" or "AVAPS", and airway management holds "Enable" or "Disable"
            // as written by ParseAutomatedAirwayManagement.
            string therapyMode = rawEvent.Data["Therapy Mode"];
            string comfortLevel = rawEvent.Data["Comfort Type"];
            string aam = rawEvent.Data["AutomatedAirwayManagement"];

            //Validation CPAP with no Functions
            if (therapyMode == "CPAP")    //Only one setting
            {
                // In CPAP mode the comfort type and airway management values are not consulted;
                // only the "CPAP" pressure key is required.
                if (!rawEvent.Data.ContainsKey("CPAP"))
                {
                    throw new UdfException("Malformed Prescription settings", UDFParserErrorType.MalformedPrescriptionSettingsOrder);
                }
            }

            //Validation AVAPS mode with no Function
            else if (therapyMode == "AVAPS" && (comfortLevel == "None" || comfortLevel == "Flex") && aam == "Disable")
            {
                // AVAPS with comfort None or Flex and airway management off needs a fixed EPAP and
                // IPAP pair.
                if (!rawEvent.Data.ContainsKey("EPAP") || !rawEvent.Data.ContainsKey("IPAP"))
                {
                    throw new UdfException("Malformed Prescription settings", UDFParserErrorType.MalformedPrescriptionSettingsOrder);
                }
            }

            //Validation AVAPS mode with AVAPS
            else if (therapyMode == "AVAPS" && comfortLevel == "AVAPS" && aam == "Disable")
            {
                // With AVAPS comfort and airway management off, the fixed EPAP is paired with an
                // IPAP range and a target tidal volume.
                if (!rawEvent.Data.ContainsKey("EPAP") || !rawEvent.Data.ContainsKey("IPAPMin") || !rawEvent.Data.ContainsKey("IPAPMax")
                    || !rawEvent.Data.ContainsKey("TargetTidalVolume"))
                {
                    throw new UdfException("Malformed Prescription settings", UDFParserErrorType.MalformedPrescriptionSettingsOrder);
                }
            }

            //Validation AVAPS mode with AAM Rx
            else if (therapyMode == "AVAPS" && (comfortLevel == "None" || comfortLevel == "Flex") && aam == "Enable")
            {
                // With airway management on, an EPAP range replaces the fixed EPAP and a fixed
                // pressure support replaces IPAP.
                if (!rawEvent.Data.ContainsKey("EPAPMin") || !rawEvent.Data.ContainsKey("EPAPMax") || !rawEvent.Data.ContainsKey("PS"))
                {
                    throw new UdfException("Malformed Prescription settings", UDFParserErrorType.MalformedPrescriptionSettingsOrder);
                }
            }

            //Validation AVAPS mode with AVAPS and AAM
            else if (therapyMode == "AVAPS" && comfortLevel == "AVAPS" && aam == "Enable")
            {
                // Airway management together with AVAPS comfort needs both ranges, the maximum
                // pressure and the volume target.
                if (!rawEvent.Data.ContainsKey("EPAPMin") || !rawEvent.Data.ContainsKey("EPAPMax") || !rawEvent.Data.ContainsKey("PSMin") || !rawEvent.Data.ContainsKey("PSMax")
                    || !rawEvent.Data.ContainsKey("MaximumPressure") || !rawEvent.Data.ContainsKey("TargetTidalVolume"))
                {
                    throw new UdfException("Malformed Prescription settings", UDFParserErrorType.MalformedPrescriptionSettingsOrder);
                }
            }

            //Validation ST/Timed/PC with No Function and no AAM
            else if ((therapyMode == "BiLevelST" || therapyMode == "BiLevelTimed" || therapyMode == "PressureControl") && comfortLevel == "None" && aam == "Disable")
            {
                // The bi-level family needs the same keys as the matching AVAPS branch plus
                // BackupBreathSetting; only comfort "None" or "AVAPS" match for these three modes,
                // and any other comfort name reaches the final else and throws.
                if (!rawEvent.Data.ContainsKey("EPAP") || !rawEvent.Data.ContainsKey("IPAP") || !rawEvent.Data.ContainsKey("BackupBreathSetting"))
                {
                    throw new UdfException("Malformed Prescription settings", UDFParserErrorType.MalformedPrescriptionSettingsOrder);
                }
            }

            //Validation ST/Timed/PC with AVAPS and no AAM
            else if ((therapyMode == "BiLevelST" || therapyMode == "BiLevelTimed" || therapyMode == "PressureControl") && comfortLevel == "AVAPS" && aam == "Disable")
            {
                // Fixed EPAP with an IPAP range, the volume target and the backup breath setting.
                if (!rawEvent.Data.ContainsKey("EPAP") || !rawEvent.Data.ContainsKey("IPAPMin") || !rawEvent.Data.ContainsKey("IPAPMax")
                    || !rawEvent.Data.ContainsKey("TargetTidalVolume") || !rawEvent.Data.ContainsKey("BackupBreathSetting"))
                {
                    throw new UdfException("Malformed Prescription settings", UDFParserErrorType.MalformedPrescriptionSettingsOrder);
                }
            }

            //Validation ST/Timed/PC with No function and AAM
            else if ((therapyMode == "BiLevelST" || therapyMode == "BiLevelTimed" || therapyMode == "PressureControl") && comfortLevel == "None" && aam == "Enable")
            {
                // EPAP range with fixed pressure support, plus the backup breath setting.
                if (!rawEvent.Data.ContainsKey("EPAPMin") || !rawEvent.Data.ContainsKey("EPAPMax") || !rawEvent.Data.ContainsKey("PS") || !rawEvent.Data.ContainsKey("BackupBreathSetting"))
                {
                    throw new UdfException("Malformed Prescription settings", UDFParserErrorType.MalformedPrescriptionSettingsOrder);
                }
            }
            //Validation ST/Timed/PC with AVAPS and AAM, and AVAPS AE
            else if ((therapyMode == "BiLevelST" || therapyMode == "BiLevelTimed" || therapyMode == "PressureControl") && comfortLevel == "AVAPS" && aam == "Enable"
                    || therapyMode == "AVAPS_AE" && comfortLevel == "None")
            {
                // Because && binds tighter than ||, this branch matches either a bi-level mode
                // with AVAPS comfort and airway management on, or AVAPS_AE with comfort None
                // whatever the airway management value.
                if (!rawEvent.Data.ContainsKey("EPAPMin") || !rawEvent.Data.ContainsKey("EPAPMax") || !rawEvent.Data.ContainsKey("PSMin") || !rawEvent.Data.ContainsKey("PSMax")
                    || !rawEvent.Data.ContainsKey("MaximumPressure") || !rawEvent.Data.ContainsKey("TargetTidalVolume") || !rawEvent.Data.ContainsKey("BackupBreathSetting"))
                {
                    throw new UdfException("Malformed Prescription settings", UDFParserErrorType.MalformedPrescriptionSettingsOrder);
                }
            }
            else
            {
                // Any other combination, such as AVAPS_AE with Flex or an unlisted mode name, is
                // rejected even when every pressure key is present.
                throw new UdfException("Malformed Prescription settings", UDFParserErrorType.MalformedPrescriptionSettingsOrder);
            }
        }

        /// <summary>
        /// Parse the payload of an Breath Rate Parameters message
        /// </summary>
        private static void ParseBreathRateParameters(DataEnumerator eventEnumerator,
                                                       int settingID,
                                                       Dictionary<string, string> settings,
                                                       bool isSetConfig,
                                                       List<SettingsChangeEvent> settingChangeEvents,
                                                       out bool hasPossiblyValidUnparsableData)
        {
            // Three payload bytes: backup breath setting, timed breath rate and inspiratory time;
            // the last two are read only in Set mode and are skipped otherwise.
            const int expectedPayloadLength = 3;
            hasPossiblyValidUnparsableData = false;

            int payloadLength = eventEnumerator.TryGetNext();

            int backupBreathSettingRaw = eventEnumerator.TryGetNext();

            // The name is recorded only for defined codes; an undefined code leaves no entry and
            // reaches the default case below, which throws.
            if (Enum.IsDefined(typeof(VentFC6BackupBreathSetting), backupBreathSettingRaw))
            {
                AddSetting(settings, "BackupBreathSetting", ((VentFC6BackupBreathSetting)backupBreathSettingRaw).ToString());
            }

            switch (backupBreathSettingRaw)
            {
                case (int)VentFC6BackupBreathSetting.Auto:
                case (int)VentFC6BackupBreathSetting.AutoBackupDisabled:
                    if (!isSetConfig)
                    {
                        // In the Auto cases the event's value is the backup breath code itself,
                        // not a rate; LogBreathRateStatistics then records that code as the breath
                        // rate statistic.
                        settingChangeEvents.Add(new SettingsChangeEvent(SettingsChangeEventType.BreathRate, TimeSpan.Zero, backupBreathSettingRaw));
                    }
                    // TryMove(2) steps over the rate and time bytes so the enumerator ends at the
                    // same place as in Set mode.
                    eventEnumerator.TryMove(2);
                    break;
                case (int)VentFC6BackupBreathSetting.Set:
                    byte timedBreathRate = eventEnumerator.TryGetNext();
                    // The rate is recorded before its range check, so a rejected rate is still in
                    // the dictionary when the exception propagates.
                    AddSetting(settings, "TimedBreathRateSetting", timedBreathRate.ToString(CultureInfo.InvariantCulture));
                    if (timedBreathRate < 0 || timedBreathRate > 30)
                        throw new UdfException("Bad Timed Breath Rate Rx value", UDFParserErrorType.BadBreathRateRxValue, timedBreathRate);
                    if (!isSetConfig)
                    {
                        settingChangeEvents.Add(new SettingsChangeEvent(SettingsChangeEventType.BreathRate, TimeSpan.Zero, timedBreathRate));
                    }
                    byte inspiratoryTimeRaw = eventEnumerator.TryGetNext();
                    // Inspiratory time is in tenths of a second: raw 12 gives 1.2.
                    float inspiratoryTime = (float)Math.Round(inspiratoryTimeRaw * 0.1f, 1);
                    AddSetting(settings, "InspiratoryTimeSetting", inspiratoryTime.ToString(CultureInfo.InvariantCulture));
                    // Raw 5 to 30 allows 0.5 to 3.0 seconds, and the time may not exceed 30
                    // divided by the rate: at 20 breaths the limit is 1.5, so raw 16 (1.6) throws
                    // while raw 15 passes. A rate of 0 makes 30.0 / 0 positive infinity, so only
                    // the raw bounds then apply.
                    if (inspiratoryTimeRaw < 5 ||
                        inspiratoryTimeRaw > 30 ||
                        inspiratoryTime > (30.0 / timedBreathRate))
                        throw new UdfException("Bad Inspiratory Time Rx value", UDFParserErrorType.BadInspiratoryTimeRxValue, inspiratoryTimeRaw);
                    break;
                default:
                    // Undefined backup codes throw before any rate or time byte is read.
                    throw new UdfException("Bad Backup Breath Rx value", UDFParserErrorType.BadBackupBreathValue, backupBreathSettingRaw);
            }

            // The length check comes last, after the three expected bytes are read or skipped, and
            // any mismatch is handed to HandleUnparsedExtraBytesInSetting.
            if (payloadLength != expectedPayloadLength)
            {
                HandleUnparsedExtraBytesInSetting(eventEnumerator, settingID, settings, "BreathRateParameters", payloadLength, expectedPayloadLength);
                hasPossiblyValidUnparsableData = true;
            }
        }

        /// <summary>
        /// Records the first BreathRate event in this setting's list as the RxIPAPBreathRate
        /// statistic; outside set-config events a list without one throws BadBreathRateRxValue, and
        /// for set-config events nothing is recorded.
        /// </summary>
        private static void LogBreathRateStatistics(List<SettingsChangeEvent> settings,
                                                    DreamStationVentSummaryBuilder dreamStationVentSummaryBuilder,
                                                    bool isSetConfig)
        {
            if (!isSetConfig)
            {
                SettingsChangeEvent breathRateSetting = settings.Find(x => x.Type == SettingsChangeEventType.BreathRate);

                if (breathRateSetting != null)
                {
                    dreamStationVentSummaryBuilder.SetStatistic(MMAPTypes.RxIPAPBreathRate, breathRateSetting.Value);
                }
                else
                {
                    throw new UdfException("Unknown breath rate setting type", UDFParserErrorType.BadBreathRateRxValue);
                }
            }
        }

        /// <summary>
        /// Parse the payload of an CPAP/EPAP/IPAP/PS Pressure message
        /// </summary>
        internal virtual void ParsePressure(DataEnumerator eventEnumerator,
                                                   int settingID,
                                                   Dictionary<string, string> settings,
                                                   bool isSetConfig,
                                                   List<SettingsChangeEvent> settingChangeEvents,
                                                   SettingsChangeEventType settingType,
                                                   string rxDesc,
                                                   BaseUDFV3SummaryBuilder summaryBuilder,
                                                   TherapySession session,
                                                   out bool hasPossiblyValidUnparsableData)
        {
            //Initializing
            const int expectedPayloadLength = 1;
            // Cleared first because out parameters must be assigned before any return; it is
            // raised only when the length byte differs from 1.
            hasPossiblyValidUnparsableData = false;

            int payloadLength = eventEnumerator.TryGetNext();

            // Reading and checking the pressure byte is left to the overridable
            // ParseSinglePressureSetting, which does the scaling and the range check by type.
            SettingsChangeEvent settingChangeEvent = ParseSinglePressureSetting(eventEnumerator, settingType, isSetConfig);
            settingChangeEvents.Add(settingChangeEvent);
            // The dictionary gets the scaled value under rxDesc in invariant culture, so 10.0 is
            // stored as "10" and 4.1 as "4.1", never with a comma decimal.
            AddSetting(settings, rxDesc, settingChangeEvent.Value.ToString(CultureInfo.InvariantCulture));

            // Extra bytes are handled after the value is recorded, so a length mismatch still
            // keeps the first pressure byte as the setting.
            if (payloadLength != expectedPayloadLength)
            {
                hasPossiblyValidUnparsableData = true;
                HandleUnparsedExtraBytesInSetting(eventEnumerator, settingID, settings, rxDesc, payloadLength, expectedPayloadLength);
            }

            // Statistics need both a builder and a session; the builder is cast to the vent
            // summary type, and a builder of another type throws InvalidCastException.
            if (summaryBuilder != null && session != null)
            {
                LogPressureStatistic(settingChangeEvent, (DreamStationVentSummaryBuilder)summaryBuilder, session, isSetConfig);
            }
        }

        /// <summary>
        /// Copies a pressure into both a summary statistic and the matching field of the session's
        /// vent data, choosing both by the event type.
        /// </summary>
        private static void LogPressureStatistic(SettingsChangeEvent setting,
                                                DreamStationVentSummaryBuilder summaryBuilder,
                                                TherapySession session,
                                                bool isSetConfig)
        {
            // A direct cast rather than as, so a session whose device data is another type throws
            // InvalidCastException here, even for set-config events that record nothing.
            DreamstationVentTherapyData ventSession = (DreamstationVentTherapyData)session.DeviceSpecificTherapySessionData;

            if (!isSetConfig)
            {
                // Each type writes the same value to two places, and CPAP, EPAP and IPAP use
                // statistic names that differ from their event type names.
                switch (setting.Type)
                {
                    case SettingsChangeEventType.CPAP:
                        summaryBuilder.SetStatistic(MMAPTypes.RxCPAP, setting.Value);
                        ventSession.CPAPSetting = setting.Value;
                        break;
                    case SettingsChangeEventType.EPAP:
                        summaryBuilder.SetStatistic(MMAPTypes.RxEPAP, setting.Value);
                        ventSession.EPAPSetting = setting.Value;
                        break;
                    case SettingsChangeEventType.IPAP:
                        summaryBuilder.SetStatistic(MMAPTypes.RxIPAP, setting.Value);
                        ventSession.IPAPSetting = setting.Value;
                        break;
                    case SettingsChangeEventType.MaxmumPressure:
                        summaryBuilder.SetStatistic(MMAPTypes.MaxmumPressure, setting.Value);
                        ventSession.MaxPressureSetting = setting.Value;
                        break;
                    case SettingsChangeEventType.MinEpap:
                        summaryBuilder.SetStatistic(MMAPTypes.MinEpap, setting.Value);
                        ventSession.MinEPAPSetting = setting.Value;
                        break;
                    case SettingsChangeEventType.MaxEpap:
                        summaryBuilder.SetStatistic(MMAPTypes.MaxEpap, setting.Value);
                        ventSession.MaxEPAPSetting = setting.Value;
                        break;
                    case SettingsChangeEventType.MinIPAP:
                        summaryBuilder.SetStatistic(MMAPTypes.RxMinIPAP, setting.Value);
                        ventSession.MinIPAPSetting = setting.Value;
                        break;
                    case SettingsChangeEventType.MaxIPAP:
                        summaryBuilder.SetStatistic(MMAPTypes.RxMaxIPAP, setting.Value);
                        ventSession.MaxIPAPSetting = setting.Value;
                        break;
                    case SettingsChangeEventType.PressureSupport:
                        summaryBuilder.SetStatistic(MMAPTypes.PressureSupport, setting.Value);
                        ventSession.PressureSupportSetting = setting.Value;
                        break;
                    case SettingsChangeEventType.MinPS:
                        summaryBuilder.SetStatistic(MMAPTypes.RxMinPS, setting.Value);
                        ventSession.MinPressureSupportSetting = setting.Value;
                        break;
                    case SettingsChangeEventType.MaxPS:
                        summaryBuilder.SetStatistic(MMAPTypes.RxMaxPS, setting.Value);
                        ventSession.MaxPressureSupportSetting = setting.Value;
                        break;
                    default:
                        // Any event type not listed throws UnknownPressureSettingType, so a new
                        // pressure case in ParseSetting also needs a case here.
                        throw new UdfException("Unknown pressure setting type", UDFParserErrorType.UnknownPressureSettingType, setting);
                }
            }
        }
        /// <summary>
        /// Parse the payload of an Tidal volume message
        /// </summary>
        private static void ParseTidalVolume(DataEnumerator eventEnumerator,
                                                   int settingID,
                                                   Dictionary<string, string> settings,
                                                   bool isSetConfig,
                                                   List<SettingsChangeEvent> settingChangeEvents,
                                                   out bool hasPossiblyValidUnparsableData)
        {
            //Initializing
            const int expectedPayloadLength = 1;
            // Cleared first because out parameters must be assigned before any return.
            hasPossiblyValidUnparsableData = false;

            int payloadLength = eventEnumerator.TryGetNext();

            byte tidalVolumeRaw = eventEnumerator.TryGetNext();
            // Volume comes in steps of 10: raw 50 gives 500, and the 200 to 1500 range means raw
            // 20 to 150.
            int tidalVolume = tidalVolumeRaw * 10;
            // The value is recorded before the range check, so a rejected volume is still in the
            // dictionary when the exception propagates.
            AddSetting(settings, "TargetTidalVolume", tidalVolume.ToString(CultureInfo.InvariantCulture));

            if (tidalVolume < 200 || tidalVolume > 1500)
            {
                throw new UdfException("Bad Target Tidal Volume Rx value", UDFParserErrorType.BadTargetTidalVolumeRxValue, tidalVolume);
            }
            // A mismatched length is only checked once the volume has passed its range check.
            if (payloadLength != expectedPayloadLength)
            {
                HandleUnparsedExtraBytesInSetting(eventEnumerator, settingID, settings, "TargetTidalVolume", payloadLength, expectedPayloadLength);
                hasPossiblyValidUnparsableData = true;
            }
        }
        /// <summary>
        /// This reads the therapy mode variant byte and records it as a variant flag. Undefined
        /// codes are recorded as "unknown value" and then throw.
        /// </summary>
        internal override void ParseTherapyModeVariant(DataEnumerator eventEnumerator, int settingID,
            Dictionary<string, string> settings,
            out TherapyModeVariantFlags variant, out bool hasUnparsedData)
        {
            //Initializing
            const int expectedPayloadLength = 1;

            hasUnparsedData = false;
            // Zero is the no-flags value and is what raw 0x00 leaves in place.
            variant = 0;

            int payloadLength = eventEnumerator.TryGetNext();

            byte variantRaw = eventEnumerator.TryGetNext();

            switch (variantRaw)
            {
                case 0x00:
                    AddSetting(settings, "Therapy Mode Variant", "none");
                    break;

                case 0x01:
                    AddSetting(settings, "Therapy Mode Variant", "Opti-Start");
                    // Raw 0x01 is the only byte that sets a variant flag.
                    variant = TherapyModeVariantFlags.OptiStart;
                    break;

                default:
                    AddSetting(settings, "Therapy Mode Variant", string.Format("unknown value {0}", variantRaw));
                    throw new UdfException("Bad Therapy Mode Variant Rx value", UDFParserErrorType.InvalidTherapyModeVariant, variantRaw);
            }

            // The length is checked only after a valid variant byte, since an unknown byte has
            // already thrown.
            if (payloadLength != expectedPayloadLength)
            {
                HandleUnparsedExtraBytesInSetting(eventEnumerator, settingID, settings, "Therapy Mode Variant", payloadLength, expectedPayloadLength);
                hasUnparsedData = true;
            }
        }
        /// <summary>
        /// Reads the comfort type byte, records its enum name under "Comfort Type" and returns it;
        /// an undefined byte is recorded as "invalid" and throws BadComfortTypeRxValue.
        /// </summary>
        private static void ParseModeAttribute(DataEnumerator eventEnumerator,
                                                   int settingID,
                                                   Dictionary<string, string> settings,
                                                   out bool hasPossiblyValidUnparsableData,
                                                   out VentFC6ComfortTypeCodes comfortType)
        {
            //Initializing
            const int expectedPayloadLength = 1;

            hasPossiblyValidUnparsableData = false;
            // Assigned up front so the out parameter holds the -1 value on the throwing path as
            // well.
            comfortType = (VentFC6ComfortTypeCodes)(-1);

            int payloadLength = eventEnumerator.TryGetNext();

            byte comfortTypeRaw = eventEnumerator.TryGetNext();
            
            // "Comfort Feature Enabled" is written as "True" for every mode attribute, whatever
            // the comfort type turns out to be.
            AddSetting(settings, "Comfort Feature Enabled", true.ToString());

            // The int cast checks the byte against the enum's defined values, and Enum.ToObject
            // then converts the byte to that enum.
            if (Enum.IsDefined(typeof(VentFC6ComfortTypeCodes), (int)comfortTypeRaw))
            {
                comfortType = (VentFC6ComfortTypeCodes)Enum.ToObject(typeof(VentFC6ComfortTypeCodes), comfortTypeRaw);
                AddSetting(settings, "Comfort Type", comfortType.ToString());
            }
            else
            {
                AddSetting(settings, "Comfort Type", "invalid");
                throw new UdfException("Bad Comfort Type Rx value", UDFParserErrorType.BadComfortTypeRxValue, comfortTypeRaw);
            }

            // Extra bytes are handled only after a defined comfort type has been recorded.
            if (payloadLength != expectedPayloadLength)
            {
                HandleUnparsedExtraBytesInSetting(eventEnumerator, settingID, settings, "Comfort Type", payloadLength, expectedPayloadLength);
                hasPossiblyValidUnparsableData = true;
            }

        }
        /// <summary>
        /// Reads the comfort level byte and range checks it for the comfort type supplied by
        /// ParseSetting: CFlex allows 1 to 3, Flex allows 1 to 6, and any other type, including the
        /// -1 value, is not checked.
        /// </summary>
        private static void ParseComforSetting(DataEnumerator eventEnumerator,
                                                   int settingID,
                                                   Dictionary<string, string> settings,
                                                   bool isSetConfig,
                                                   List<SettingsChangeEvent> settingChangeEvents,
                                                   out bool hasPossiblyValidUnparsableData,
                                                   VentFC6ComfortTypeCodes comfortType,
                                                   out byte comfortSetting)
        {
            //Initializing
            const int expectedPayloadLength = 1;

            hasPossiblyValidUnparsableData = false;
            comfortSetting = 0;

            int payloadLength = eventEnumerator.TryGetNext();

            comfortSetting = eventEnumerator.TryGetNext();
            // The level is recorded before its range check, so a rejected level is still in the
            // dictionary when the exception propagates.
            AddSetting(settings, "Comfort Setting", comfortSetting.ToString(CultureInfo.InvariantCulture));

            switch (comfortType)
            {
                case VentFC6ComfortTypeCodes.CFlex:
                    if (comfortSetting < 1 || comfortSetting > 3)
                        throw new UdfException("Bad Comfort Setting Rx value", UDFParserErrorType.BadComfortFeatureRxValue, comfortSetting);
                    break;

                case VentFC6ComfortTypeCodes.Flex:
                    if (comfortSetting < 1 || comfortSetting > 6)
                        throw new UdfException("Bad Comfort Setting Rx value", UDFParserErrorType.BadComfortFeatureRxValue, comfortSetting);
                    break;
            }

            // The flex setting event is added only outside set-config events; every ParseSetting
            // case passes false, so ParseSetting always gets one here.
            if (isSetConfig == false)
            {
                settingChangeEvents.Add(new SettingsChangeEvent(SettingsChangeEventType.FlexSetting, TimeSpan.Zero, comfortSetting));
            }

            // As in the other readers, a length other than 1 is passed to
            // HandleUnparsedExtraBytesInSetting and raises the flag for ParseSetting.
            if (payloadLength != expectedPayloadLength)
            {
                HandleUnparsedExtraBytesInSetting(eventEnumerator, settingID, settings, "Comfort Setting", payloadLength, expectedPayloadLength);
                hasPossiblyValidUnparsableData = true;
            }
        }
        #endregion
    }
}
