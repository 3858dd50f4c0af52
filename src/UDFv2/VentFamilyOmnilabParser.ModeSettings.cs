/*
 * Decodes the prescription block of a device settings record for four families of modes: AutoSV,
 * CPAP, bilevel and AVAPS-AE. Each parser walks one shared DataEnumerator field by field in record
 * order. For each field it looks up that field's limits with GetModeSetting, using the therapy
 * mode, the mode attribute and the field name, and throws UdfException on the first value that
 * fails. Each value that is read is stored as invariant-culture text in a new dictionary, which
 * the parser returns. Most values also go to the optional summary builder, and a few become
 * SettingsChangeEvents at offset zero on the session. Fields that a mode or attribute does not use
 * are stepped over with TryMove, so the fields after them are read from the same position.
 */
namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv2
{
    using System.Collections.Generic;
    using System.Globalization;
    using CalveLin.TherapyDataContainers.DataParsing.Common;
    using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2;
    using CalveLin.TherapyDataContainers.Exception;
    using CalveLin.TherapyDataContainers.PTD;
    using CalveLin.TherapyDataContainers.PTD.Events;

    public partial class VentFamilyOmnilabParser
    {
        /// <summary>
        /// Uses the data read from the Autonomous Mode record (0x21) to discern the settings read from the therapy device, then creates the appropriate settings change events and summary records
        /// </summary>
        /// <param name="eventEnumerator">The DataEnumerator containing the settings data</param>
        /// <param name="session">The session to add settings change events to</param>
        /// <param name="summaryBuilder">The SummaryBuilder</param>
        /// <param name="modeAttribute">The mode attribute code for this Autonomous mode record</param>
        /// <returns>The prescription data to be written to the session directory</returns>
        private Dictionary<string, string> ParseAutoSVModeSettings(DataEnumerator eventEnumerator, TherapySession session, VentFamilyOmnilabSummaryBuilder summaryBuilder, OmnilabModeAttributeCodes modeAttribute)
        {
            // Collects the text form of each field read below, keyed by name, and is handed back
            // to the caller as the prescription data.
            var prescriptionMap = new Dictionary<string, string>();

            // Every lookup in this method uses the Autonomous table, narrowed by the record's mode
            // attribute. The setting variable is reused and replaced before each field.
            var setting = this.GetModeSetting(OmnilabTherapyModeCodes.Autonomous, modeAttribute, "Max Pressure");
            // ParseSinglePressureValue gets the enumerator, the map, the key, the limits and the
            // error type for this field. Because it consumes from the shared enumerator, these
            // five pressure calls must stay in this order: Max Pressure, EPAP Min, EPAP Max, PS
            // Min, PS Max.
            var maxPressure = ParseSinglePressureValue(eventEnumerator, prescriptionMap, "MaximumPressure", setting.MinValue, setting.MaxValue, setting.Resolution, UDFParserErrorType.InvalidMaxPressureSetting);

            // Add all Statistics Records
            if (summaryBuilder != null)
            {
                // The summary builder is optional. When it is null, values are still read, checked
                // and put in the map; only the summary records are left out.
                summaryBuilder.RecordSetting(MMAPTypes.MaximumPressureSetting, maxPressure);
            }

            setting = this.GetModeSetting(OmnilabTherapyModeCodes.Autonomous, modeAttribute, "EPAP Min");
            var epapMin = ParseSinglePressureValue(eventEnumerator, prescriptionMap, "EPAPMin", setting.MinValue, setting.MaxValue, setting.Resolution, UDFParserErrorType.InvalidMaxPressureSetting);

            // Add all Statistics Records
            if (summaryBuilder != null)
            {
                summaryBuilder.RecordSetting(MMAPTypes.EPAPMin, epapMin);
            }

            setting = this.GetModeSetting(OmnilabTherapyModeCodes.Autonomous, modeAttribute, "EPAP Max");
            var epapMax = ParseSinglePressureValue(eventEnumerator, prescriptionMap, "EPAPMax", setting.MinValue, setting.MaxValue, setting.Resolution, UDFParserErrorType.InvalidMaxPressureSetting);

            // Add all Statistics Records
            if (summaryBuilder != null)
            {
                summaryBuilder.RecordSetting(MMAPTypes.EPAPMax, epapMax);
            }

            // A failure on any later field throws after the earlier fields have already been
            // recorded to the summary builder. A caller that catches the exception is left with a
            // partly filled summary.
            setting = this.GetModeSetting(OmnilabTherapyModeCodes.Autonomous, modeAttribute, "PS Min");
            var psMin = ParseSinglePressureValue(eventEnumerator, prescriptionMap, "PSMin", setting.MinValue, setting.MaxValue, setting.Resolution, UDFParserErrorType.InvalidMaxPressureSetting);

            // Add all Statistics Records
            if (summaryBuilder != null)
            {
                summaryBuilder.RecordSetting(MMAPTypes.PSMin, psMin);
            }

            setting = this.GetModeSetting(OmnilabTherapyModeCodes.Autonomous, modeAttribute, "PS Max");
            var psMax = ParseSinglePressureValue(eventEnumerator, prescriptionMap, "PSMax", setting.MinValue, setting.MaxValue, setting.Resolution, UDFParserErrorType.InvalidMaxPressureSetting);

            // Add all Statistics Records
            if (summaryBuilder != null)
            {
                summaryBuilder.RecordSetting(MMAPTypes.PSMax, psMax);
            }

            // FixedPS records carry a Flex comfort level in this two-position slot, and every
            // other attribute carries a rise time. Both branches make one TryMove(1) and one
            // TryGetNext in opposite order, so the breath rate is read from the same position
            // either way.
            if (modeAttribute == OmnilabModeAttributeCodes.FixedPS)
            {
                setting = this.GetModeSetting(OmnilabTherapyModeCodes.Autonomous, modeAttribute, "Flex");
                // The first position of the slot is stepped over, and the comfort level is read
                // from the second.
                eventEnumerator.TryMove(1);

                var comfortLevel = eventEnumerator.TryGetNext();
                prescriptionMap.Add("FlexComfort", comfortLevel.ToString(CultureInfo.InvariantCulture));

                // The check runs after the value has been added to the map. On failure the
                // exception leaves the method, so that map is never returned.
                if (comfortLevel > (decimal)setting.MaxValue || comfortLevel < (decimal)setting.MinValue)
                {
                    throw new UdfException("Bad Flex Comfort Rx setting", UDFParserErrorType.InvalidFlexSetting, comfortLevel);
                }

                // A comfort level of zero passes validation but produces no event and no summary
                // record. The session and the summary builder must both be present for either one
                // to be written.
                if (comfortLevel != 0 && session != null && summaryBuilder != null)
                {
                    // TimeSpan.Zero places the Flex event at offset zero of the session.
                    session.AddEvent(new SettingsChangeEvent(SettingsChangeEventType.FirstLevelFlex, System.TimeSpan.Zero, comfortLevel));
                    summaryBuilder.RecordSetting(MMAPTypes.Flex, comfortLevel);
                }
            }
            else
            {
                setting = this.GetModeSetting(OmnilabTherapyModeCodes.Autonomous, modeAttribute, "Rise Time");
                // The rise time is compared against the table limits as read, with no scaling.
                var riseTime = eventEnumerator.TryGetNext();

                prescriptionMap.Add("RiseTime", riseTime.ToString(CultureInfo.InvariantCulture));

                if (riseTime < setting.MinValue || riseTime > setting.MaxValue)
                {
                    throw new UdfException("Bad Rise Time Rx setting", UDFParserErrorType.InvalidRiseTimeSetting, riseTime);
                }

                // Steps over the position that FixedPS records use for the Flex level.
                eventEnumerator.TryMove(1);
            }

            var breathRate = eventEnumerator.TryGetNext();
            // Codes 1 and 0 are stored as the words AUTO and OFF, and any other value as its
            // number; for example, 14 becomes "14".
            prescriptionMap.Add("BreathRate", breathRate == 1 ? "AUTO" : breathRate == 0 ? "OFF" : breathRate.ToString(CultureInfo.InvariantCulture));

            setting = this.GetModeSetting(OmnilabTherapyModeCodes.Autonomous, modeAttribute, "Breath Rate");
            // A value outside the table range passes only when it is the OFF or AUTO code. For
            // example, with a range of 4 to 30, a value of 1 passes as AUTO, while 2 throws.
            if (breathRate > setting.MaxValue || breathRate < setting.MinValue)
            {
                if (breathRate != 1 && breathRate != 0)
                {
                    throw new UdfException("Invalid Breath Rate Rx setting", UDFParserErrorType.InvalidBreathRateSetting, breathRate);
                }
            }

            if (summaryBuilder != null)
            {
                // The summary receives the raw code, including 0 or 1, not the OFF or AUTO text.
                summaryBuilder.RecordSetting(MMAPTypes.BreathRateSetting, breathRate);
            }

            // The inspiration time position is always consumed so that the enumerator stays
            // aligned. It is only checked and stored when the breath rate is a numeric rate; with
            // OFF or AUTO the map gets no InspiratoryTime key.
            var inspirationTime = eventEnumerator.TryGetNext();
            if (breathRate != 0 && breathRate != 1)
            {
                // The raw value counts tenths of a second, and rounding to one decimal removes
                // float error; for example, raw 12 gives 1.2 seconds.
                var actualInspirationTime = (float)System.Math.Round(inspirationTime * 0.1f, 1);
                prescriptionMap.Add("InspiratoryTime", actualInspirationTime.ToString(CultureInfo.InvariantCulture));

                setting = this.GetModeSetting(OmnilabTherapyModeCodes.Autonomous, modeAttribute, "Inspiration Time");
                // Here the comparison is done in float, after the table limits are cast.
                if (actualInspirationTime < (float)setting.MinValue || actualInspirationTime > (float)setting.MaxValue)
                {
                    throw new UdfException("Invalid Inspiratory Time Rx setting", UDFParserErrorType.InspirationTimeOutOfRange, actualInspirationTime);
                }

                if (summaryBuilder != null)
                {
                    summaryBuilder.RecordSetting(MMAPTypes.InspiratoryTimeSetting, actualInspirationTime);
                }
            }

            // Skip reserved afetr inspiration time
            eventEnumerator.TryMove(4);
            return prescriptionMap;
        }

        /// <summary>
        /// Parses CPAP mode settings from the device
        /// </summary>
        /// <param name="eventEnumerator">A DataEnumerator that has its current data position set to the first byte of the settings information to be parsed</param>
        /// <param name="summaryBuilder">A VentFamilyOmnilabSummaryBuilder in which therapy summary data is being collected</param>
        /// <param name="session">The therapy session on which settings information is stored</param>
        /// <param name="modeAttribute">A mode attribute code</param>
        /// <returns>A string indexed dictionary of settings information</returns>
        private Dictionary<string, string> ParseCpapModeSettings(
            DataEnumerator eventEnumerator,
            VentFamilyOmnilabSummaryBuilder summaryBuilder,
            TherapySession session,
            OmnilabModeAttributeCodes modeAttribute)
        {
            // CPAP records yield at most a pressure and a Flex comfort level; every other position
            // in the block is stepped over.
            var prescriptionMap = new Dictionary<string, string>();

            var setting = this.GetModeSetting(OmnilabTherapyModeCodes.CPAP, modeAttribute, "CPAP");
            // The parsed pressure also becomes a Cpap settings event at offset zero. That event is
            // added without a null check, so this method needs a non-null session.
            var cpap = ParseSinglePressureValue(eventEnumerator, prescriptionMap, "CPAPPressure", setting.MinValue, setting.MaxValue, setting.Resolution, UDFParserErrorType.InvalidCPAPSetting);

            // Add these records to session summary record and settings change event
            session.AddEvent(new SettingsChangeEvent(SettingsChangeEventType.Cpap, System.TimeSpan.Zero, cpap));
            // The CPAP pressure is recorded in the summary under the EPAPSetting key.
            if (summaryBuilder != null)
            {
                summaryBuilder.RecordSetting(MMAPTypes.EPAPSetting, cpap);
            }

            // ConstantPS and FixedPS records both carry a Flex comfort level in this slot. Other
            // attributes leave it unused, and the else branch steps over it, so the TryMove(15)
            // below starts from the same position either way.
            if (modeAttribute == OmnilabModeAttributeCodes.ConstantPS || modeAttribute == OmnilabModeAttributeCodes.FixedPS)
            {
                setting = this.GetModeSetting(OmnilabTherapyModeCodes.CPAP, modeAttribute, "Flex");
                var comfortLevel = eventEnumerator.TryGetNext();
                prescriptionMap.Add("FlexComfort", comfortLevel.ToString(CultureInfo.InvariantCulture));

                if (comfortLevel > (decimal)setting.MaxValue || comfortLevel < (decimal)setting.MinValue)
                {
                    throw new UdfException("Bad Flex Comfort Rx setting", UDFParserErrorType.InvalidFlexSetting, comfortLevel);
                }

                // The session has already been used without a check above, so in practice a
                // non-zero level and a present summary builder decide whether Flex is written.
                if (comfortLevel != 0 && session != null && summaryBuilder != null)
                {
                    session.AddEvent(new SettingsChangeEvent(SettingsChangeEventType.FirstLevelFlex, System.TimeSpan.Zero, comfortLevel));
                    summaryBuilder.RecordSetting(MMAPTypes.Flex, comfortLevel);
                }
            }
            else
            {
                // Steps over the Flex slot that this attribute does not use.
                eventEnumerator.TryMove(1);
            }

            // Skip past the rest of the basic settings to the 16th byte.
            eventEnumerator.TryMove(15);

            return prescriptionMap;
        }

        /// <summary>
        /// Parses BiLevel mode settings from the UDF Device Setting Records
        /// </summary>
        /// <param name="eventEnumerator">An enumerator containing the settings being parsed</param>
        /// <param name="therapyMode">The therapy mode to be parsed</param>
        /// <param name="modeAttribute">The mode attribute for the record being parsed</param>
        /// <param name="session">The session the parsed settings will be recorded within</param>
        /// <param name="summaryBuilder">The summary builder that collects data for the session summary file</param>
        /// <returns>A string indexed dictionary of settings information</returns>
        private Dictionary<string, string> ParseBiLevelModeSettings(DataEnumerator eventEnumerator, OmnilabTherapyModeCodes therapyMode, OmnilabModeAttributeCodes modeAttribute, TherapySession session, VentFamilyOmnilabSummaryBuilder summaryBuilder)
        {
            // VariablePS records carry IPAP Min, IPAP Max, a target tidal volume and an AVAPS
            // rate, while other attributes carry one fixed IPAP. The therapyMode argument selects
            // the limits table and decides whether breath rate and inspiration time are read.
            var prescriptionMap = new Dictionary<string, string>();
            
            // EPAP Mandatory for all modes
            var setting = this.GetModeSetting(therapyMode, modeAttribute, "EPAP");
            // Limits come from the table for the passed therapy mode and attribute, so one method
            // serves several bilevel modes. As in the CPAP parser, the Epap event after this call
            // is added without a null check, so session must not be null.
            var epap = ParseSinglePressureValue(eventEnumerator, prescriptionMap, "EPAPPressure", setting.MinValue, setting.MaxValue, setting.Resolution, UDFParserErrorType.InvalidMaxPressureSetting);

            // Add EPAP records to session summary and setting changed event
            session.AddEvent(new SettingsChangeEvent(SettingsChangeEventType.Epap, System.TimeSpan.Zero, epap));
            if (summaryBuilder != null)
            {
                summaryBuilder.RecordSetting(MMAPTypes.EPAPSettingBL, epap);
            }

            // VariablePS records hold a minimum IPAP here instead of a fixed IPAP. The minimum
            // goes only to the summary, with no settings change event.
            if (modeAttribute == OmnilabModeAttributeCodes.VariablePS)
            {
                setting = this.GetModeSetting(therapyMode, modeAttribute, "IPAP Min");
                var minIpap = ParseSinglePressureValue(eventEnumerator, prescriptionMap, "IPAPMinPressure", setting.MinValue, setting.MaxValue, setting.Resolution, UDFParserErrorType.InvalidMaxPressureSetting);

                // Add the setting records to the session summary
                if (summaryBuilder != null)
                {
                    summaryBuilder.RecordSetting(MMAPTypes.IPAPMin, minIpap);
                }
            }
            else
            {
                setting = this.GetModeSetting(therapyMode, modeAttribute, "IPAP");
                // A fixed IPAP becomes an Ipap event at offset zero and is also recorded in the
                // summary.
                var ipap = ParseSinglePressureValue(eventEnumerator, prescriptionMap, "IPAPPressure", setting.MinValue, setting.MaxValue, setting.Resolution, UDFParserErrorType.InvalidMaxPressureSetting);

                // Add these settings to the session summary file
                session.AddEvent(new SettingsChangeEvent(SettingsChangeEventType.Ipap, System.TimeSpan.Zero, ipap));
                
                if (summaryBuilder != null)
                {
                    summaryBuilder.RecordSetting(MMAPTypes.IPAPSettingBL, ipap);
                }
            }

            // The slot after the IPAP field holds IPAP Max for VariablePS records; other
            // attributes step over it by two positions.
            if (modeAttribute == OmnilabModeAttributeCodes.VariablePS)
            {
                setting = this.GetModeSetting(therapyMode, modeAttribute, "IPAP Max");
                var maxIpap = ParseSinglePressureValue(eventEnumerator, prescriptionMap, "IPAPMaxPressure", setting.MinValue, setting.MaxValue, setting.Resolution, UDFParserErrorType.InvalidMaxPressureSetting);

                // Add the setting records to the session summary
                if (summaryBuilder != null)
                {
                    summaryBuilder.RecordSetting(MMAPTypes.IPAPMax, maxIpap);
                }
            }
            else
            {
                eventEnumerator.TryMove(2);
            }

            // Any attribute other than FixedPS carries a rise time. FixedPS is accepted only in
            // SIMVBL mode, where the same block holds a Flex level, and FixedPS in any other mode
            // throws. Each accepted branch makes one read and skips three positions, so the block
            // is four positions long either way.
            if (modeAttribute != OmnilabModeAttributeCodes.FixedPS)
            {
                setting = this.GetModeSetting(therapyMode, modeAttribute, "Rise Time");
                var riseTime = eventEnumerator.TryGetNext();
                prescriptionMap.Add("RiseTime", riseTime.ToString(CultureInfo.InvariantCulture));

                if (riseTime < setting.MinValue || riseTime > setting.MaxValue)
                {
                    throw new UdfException("Bad Rise Time Rx setting", UDFParserErrorType.InvalidRiseTimeSetting, riseTime);
                }

                // Steps over the three positions after the rise time to reach the end of the
                // block.
                eventEnumerator.TryMove(3);
            }
            else if (therapyMode == OmnilabTherapyModeCodes.SIMVBL)
            {
                setting = this.GetModeSetting(therapyMode, modeAttribute, "Flex");
                // The Flex level sits at the third position of the block, with one more position
                // skipped after it.
                eventEnumerator.TryMove(2);
                var comfortLevel = eventEnumerator.TryGetNext();
                prescriptionMap.Add("FlexComfort", comfortLevel.ToString(CultureInfo.InvariantCulture));

                if (comfortLevel > (decimal)setting.MaxValue || comfortLevel < (decimal)setting.MinValue)
                {
                    throw new UdfException("Bad Flex Comfort Rx setting", UDFParserErrorType.InvalidFlexSetting, comfortLevel);
                }

                // A zero comfort level, or a missing session or summary builder, writes nothing
                // beyond the map entry.
                if (comfortLevel != 0 && session != null && summaryBuilder != null)
                {
                    session.AddEvent(new SettingsChangeEvent(SettingsChangeEventType.FirstLevelFlex, System.TimeSpan.Zero, comfortLevel));
                    summaryBuilder.RecordSetting(MMAPTypes.Flex, comfortLevel);
                }

                eventEnumerator.TryMove(1);
            }
            else
            {
                // Reached only for FixedPS in a mode other than SIMVBL, and the exception carries
                // the attribute value.
                throw new UdfException("Bad Mode Attribute Rx value", UDFParserErrorType.InvalidModeAttribute, modeAttribute);
            }

            // Only VariablePS records carry a target tidal volume; the others step over its two
            // positions.
            if (modeAttribute == OmnilabModeAttributeCodes.VariablePS)
            {
                setting = this.GetModeSetting(therapyMode, modeAttribute, "Tidal Volume");
                eventEnumerator.TryMoveNext();
                // The enumerator is stepped once, and then the byte manipulator builds the tidal
                // volume from two positions. The value is compared with no scaling.
                var ventTidalVolume = this.byteManipulator.TryTwoByte(eventEnumerator);

                prescriptionMap.Add("TargetTidalVolume", ventTidalVolume.ToString(CultureInfo.InvariantCulture));
                // Besides being in range, the value must be a whole multiple of the table
                // resolution. For example, with a resolution of 10, 500 passes and 505 throws.
                if (ventTidalVolume < setting.MinValue || ventTidalVolume > setting.MaxValue || ventTidalVolume % setting.Resolution != 0)
                {
                    throw new UdfException("Bad Target Tidal Volume Rx setting", UDFParserErrorType.InvalidVentTidalVolumeSetting, ventTidalVolume);
                }

                if (summaryBuilder != null)
                {
                    summaryBuilder.RecordSetting(MMAPTypes.TargetTidalVolumeSetting, ventTidalVolume);
                }
            }
            else
            {
                eventEnumerator.TryMove(2);
            }

            // SIMVBL records carry no breath rate or inspiration time here. Their two positions
            // are skipped, so neither key appears in the map.
            if (therapyMode == OmnilabTherapyModeCodes.SIMVBL)
            {
                eventEnumerator.TryMove(2);
            }
            else
            {
                setting = this.GetModeSetting(therapyMode, modeAttribute, "Breath Rate");
                var breathRate = eventEnumerator.TryGetNext();
                // Only 0 gets a word (OFF) here; there is no AUTO code. A value of 0 must lie
                // inside the table range, or it throws like any other value.
                prescriptionMap.Add("BreathRate", breathRate == 0 ? "OFF" : breathRate.ToString(CultureInfo.InvariantCulture));

                if (breathRate > setting.MaxValue || breathRate < setting.MinValue)
                {
                    throw new UdfException("Invalid Breath Rate Rx setting", UDFParserErrorType.InvalidBreathRateSetting, breathRate);
                }

                if (summaryBuilder != null)
                {
                    summaryBuilder.RecordSetting(MMAPTypes.BreathRateSetting, breathRate);
                }

                // Inspratory Time
                setting = this.GetModeSetting(therapyMode, modeAttribute, "Inspiration Time");
                var time = eventEnumerator.TryGetNext();

                // Inspiratory Time is in 100s of ms, need to convert to seconds
                var inspirationTime = (float)System.Math.Round(time * 0.1f, 1);
                prescriptionMap.Add("InspiratoryTime", inspirationTime.ToString(CultureInfo.InvariantCulture));

                // The float is cast to decimal for the comparison. Here the inspiration time is
                // checked and recorded whatever the breath rate, even when the rate is OFF; for
                // example, raw 15 gives 1.5 seconds.
                if ((decimal)inspirationTime < setting.MinValue || (decimal)inspirationTime > setting.MaxValue)
                {
                    throw new UdfException("Invalid Inspiratory Time Rx setting", UDFParserErrorType.InspirationTimeOutOfRange, inspirationTime);
                }

                if (summaryBuilder != null)
                {
                    summaryBuilder.RecordSetting(MMAPTypes.InspiratoryTimeSetting, inspirationTime);
                }
            }

            // The AVAPS rate field is used only by VariablePS records.
            if (modeAttribute == OmnilabModeAttributeCodes.VariablePS)
            {
                // AVAPS Rate
                setting = this.GetModeSetting(therapyMode, modeAttribute, "AVAPS Rate");
                eventEnumerator.TryMoveNext();

                // Raw value
                var rawRate = this.byteManipulator.TryTwoByte(eventEnumerator);
                // The two-position raw value is multiplied by AVAPS_RATE_SCALE and rounded to one
                // decimal before it is stored and checked.
                var targetRate = (float)System.Math.Round(rawRate * AVAPS_RATE_SCALE, 1);

                prescriptionMap.Add("AVAPSrate", targetRate.ToString(CultureInfo.InvariantCulture));
                if ((decimal)targetRate < setting.MinValue || (decimal)targetRate > setting.MaxValue)
                {
                    throw new UdfException("Invalid AVAPS Rate Rx setting", UDFParserErrorType.InvalidAvapsRateSetting, targetRate);
                }

                // Unlike the other summary records in this method, the AVAPS rate also needs a
                // session, even though no session event is added.
                if (session != null && summaryBuilder != null)
                {
                    summaryBuilder.RecordSetting(MMAPTypes.AvapsRateSetting, targetRate);
                }
            }
            else
            {
                // Steps over the AVAPS rate slot for attributes that do not use it.
                eventEnumerator.TryMove(2);
            }

            // Two trailing positions are stepped over for every mode and attribute, which ends the
            // block.
            eventEnumerator.TryMove(2);
            return prescriptionMap;
        }
        
        /// <summary>
        /// Parses settings on an AVAPS-AE Therapy session and adds events to the therapy session and to the session summary
        /// </summary>
        /// <param name="eventEnumerator">An enumerator containing the device settings data</param>
        /// <param name="session">The therapy session to add events to</param>
        /// <param name="summaryBuilder">The summary builder to record data to the session summary file</param>
        /// <returns>The settings parsed from the therapy device for actions other than adding events to the session</returns>
        private Dictionary<string, string> ParseAvapsAeModeSettings(DataEnumerator eventEnumerator, TherapySession session, VentFamilyOmnilabSummaryBuilder summaryBuilder)
        {
            // This parser takes no mode attribute: every limit comes from the AVAPSAutost table
            // under the Fixed attribute, so the record's own attribute plays no part in the
            // checks.
            var prescriptionMap = new Dictionary<string, string>();
            // The first position of the block is stepped over before PS Max is read.
            eventEnumerator.TryMoveNext();
            var setting = this.GetModeSetting(OmnilabTherapyModeCodes.AVAPSAutost, OmnilabModeAttributeCodes.Fixed, "PS Max");
            // Pressure support comes first in this record, in the order PS Max, PS Min, EPAP Max,
            // rise time and EPAP Min, and these calls must keep that order.
            var psMax = ParseSinglePressureValue(eventEnumerator, prescriptionMap, "PSMax", setting.MinValue, setting.MaxValue, setting.Resolution, UDFParserErrorType.InvalidMaxPressureSetting);

            // Add all Statistics Records
            if (summaryBuilder != null)
            {
                summaryBuilder.RecordSetting(MMAPTypes.PSMax, psMax);
            }

            setting = this.GetModeSetting(OmnilabTherapyModeCodes.AVAPSAutost, OmnilabModeAttributeCodes.Fixed, "PS Min");
            var psMin = ParseSinglePressureValue(eventEnumerator, prescriptionMap, "PSMin", setting.MinValue, setting.MaxValue, setting.Resolution, UDFParserErrorType.InvalidMaxPressureSetting);

            // Add all Statistics Records
            if (summaryBuilder != null)
            {
                summaryBuilder.RecordSetting(MMAPTypes.PSMin, psMin);
            }

            setting = this.GetModeSetting(OmnilabTherapyModeCodes.AVAPSAutost, OmnilabModeAttributeCodes.Fixed, "EPAP Max");
            var epapMax = ParseSinglePressureValue(eventEnumerator, prescriptionMap, "EPAPMax", setting.MinValue, setting.MaxValue, setting.Resolution, UDFParserErrorType.InvalidMaxPressureSetting);

            // Add all Statistics Records
            if (summaryBuilder != null)
            {
                summaryBuilder.RecordSetting(MMAPTypes.EPAPMax, epapMax);
            }

            // The rise time sits between EPAP Max and EPAP Min and is followed by one skipped
            // position.
            setting = this.GetModeSetting(OmnilabTherapyModeCodes.AVAPSAutost, OmnilabModeAttributeCodes.Fixed, "Rise Time");
            var riseTime = eventEnumerator.TryGetNext();
            prescriptionMap.Add("RiseTime", riseTime.ToString(CultureInfo.InvariantCulture));

            if (riseTime < setting.MinValue || riseTime > setting.MaxValue)
            {
                throw new UdfException("Bad Rise Time Rx setting", UDFParserErrorType.InvalidRiseTimeSetting, riseTime);
            }

            eventEnumerator.TryMove(1);

            setting = this.GetModeSetting(OmnilabTherapyModeCodes.AVAPSAutost, OmnilabModeAttributeCodes.Fixed, "EPAP Min");
            var epapMin = ParseSinglePressureValue(eventEnumerator, prescriptionMap, "EPAPMin", setting.MinValue, setting.MaxValue, setting.Resolution, UDFParserErrorType.InvalidMaxPressureSetting);

            // Add all Statistics Records
            if (summaryBuilder != null)
            {
                summaryBuilder.RecordSetting(MMAPTypes.EPAPMin, epapMin);
            }

            setting = this.GetModeSetting(OmnilabTherapyModeCodes.AVAPSAutost, OmnilabModeAttributeCodes.Fixed, "Tidal Volume");
            eventEnumerator.TryMoveNext();
            // The tidal volume is built from two positions, as in the bilevel parser, and must
            // pass both the range check and the resolution-multiple check.
            var ventTidalVolume = this.byteManipulator.TryTwoByte(eventEnumerator);

            prescriptionMap.Add("TargetTidalVolume", ventTidalVolume.ToString(CultureInfo.InvariantCulture));
            if (ventTidalVolume < setting.MinValue || ventTidalVolume > setting.MaxValue || ventTidalVolume % setting.Resolution != 0)
            {
                throw new UdfException("Bad Target Tidal Volume Rx setting", UDFParserErrorType.InvalidVentTidalVolumeSetting, ventTidalVolume);
            }

            if (summaryBuilder != null)
            {
                summaryBuilder.RecordSetting(MMAPTypes.TargetTidalVolumeSetting, ventTidalVolume);
            }

            var breathRate = eventEnumerator.TryGetNext();
            // AUTO is marked by AUTO_BREATH_RATE here instead of the literal 1 used by the AutoSV
            // parser, and 0 still means OFF.
            prescriptionMap.Add("BreathRate", breathRate == AUTO_BREATH_RATE ? "AUTO" : breathRate == 0 ? "OFF" : breathRate.ToString(CultureInfo.InvariantCulture));

            setting = this.GetModeSetting(OmnilabTherapyModeCodes.AVAPSAutost, OmnilabModeAttributeCodes.Fixed, "Breath Rate");
            // Outside the table range, only the OFF and AUTO codes pass; any other out-of-range
            // value throws.
            if (breathRate > setting.MaxValue || breathRate < setting.MinValue)
            {
                if (breathRate != AUTO_BREATH_RATE && breathRate != 0)
                {
                    throw new UdfException("Invalid Breath Rate Rx setting", UDFParserErrorType.InvalidBreathRateSetting, breathRate);
                }
            }

            if (summaryBuilder != null)
            {
                summaryBuilder.RecordSetting(MMAPTypes.BreathRateSetting, breathRate);
            }

            // Inspratory Time
            var time = eventEnumerator.TryGetNext();

            // The inspiration time position was consumed above in every case. It is converted,
            // checked and stored only when the breath rate is numeric; for example, raw 15 gives
            // 1.5 seconds.
            if (breathRate != 0 && breathRate != AUTO_BREATH_RATE)
            {
                // Inspiratory Time is in 100s of ms, need to convert to seconds
                var inspirationTime = (float)System.Math.Round(time * 0.1f, 1);
                prescriptionMap.Add("InspiratoryTime", inspirationTime.ToString(CultureInfo.InvariantCulture));

                setting = this.GetModeSetting(OmnilabTherapyModeCodes.AVAPSAutost, OmnilabModeAttributeCodes.Fixed, "Inspiration Time");
                if (inspirationTime < (float)setting.MinValue || inspirationTime > (float)setting.MaxValue)
                {
                    throw new UdfException("Invalid Inspiratory Time Rx setting", UDFParserErrorType.InspirationTimeOutOfRange, inspirationTime);
                }

                if (summaryBuilder != null)
                {
                    summaryBuilder.RecordSetting(MMAPTypes.InspiratoryTimeSetting, inspirationTime);
                }
            }

            // AVAPS Rate
            setting = this.GetModeSetting(OmnilabTherapyModeCodes.AVAPSAutost, OmnilabModeAttributeCodes.Fixed, "AVAPS Rate");
            eventEnumerator.TryMoveNext();
            var rawRate = this.byteManipulator.TryTwoByte(eventEnumerator);
            // The rate is scaled and rounded to one decimal, as in the bilevel parser.
            var targetRate = (float)System.Math.Round(rawRate * AVAPS_RATE_SCALE, 1);
            prescriptionMap.Add("AVAPSrate", targetRate.ToString(CultureInfo.InvariantCulture));

            if ((decimal)targetRate < setting.MinValue || (decimal)targetRate > setting.MaxValue)
            {
                throw new UdfException("Invalid AVAPS Rate Rx setting", UDFParserErrorType.InvalidAvapsRateSetting, targetRate);
            }

            // Both a session and a summary builder are needed here, though only the summary
            // receives the rate.
            if (session != null && summaryBuilder != null)
            {
                summaryBuilder.RecordSetting(MMAPTypes.AvapsRateSetting, targetRate);
            }

            setting = this.GetModeSetting(OmnilabTherapyModeCodes.AVAPSAutost, OmnilabModeAttributeCodes.Fixed, "Max Pressure");
            // Max Pressure is the last field, read after the AVAPS rate. Unlike the other parsers,
            // no trailing positions are skipped after it.
            var maxPressure = ParseSinglePressureValue(eventEnumerator, prescriptionMap, "MaximumPressure", setting.MinValue, setting.MaxValue, setting.Resolution, UDFParserErrorType.InvalidMaxPressureSetting);

            // Add all Statistics Records
            if (summaryBuilder != null)
            {
                summaryBuilder.RecordSetting(MMAPTypes.MaximumPressureSetting, maxPressure);
            }

            return prescriptionMap;
        }
    }
}
