/*
 * Builds a fixed table of limits for therapy settings. Each record names a therapy mode code, a
 * mode attribute code and a setting name, and gives that setting a decimal minimum, maximum and
 * resolution. One private static method appends the records in a fixed order, grouped by mode and
 * then by attribute within each mode, and returns the list it just built. Nothing is cached or
 * shared between calls. A setting name such as Ramp Time recurs under many mode and attribute
 * pairs, and each attribute group adds or drops a few names. A lookup must therefore match mode
 * and attribute as well as name to get the right row.
 */
using System;
using System.Collections.Generic;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv2
{
    public partial class VentFamilyOmnilabParser
    {
        /// <summary>
        /// Creates the whole table on every call and keeps no copy, so two calls give two separate
        /// lists with equal content. Records are added in source order, 157 in total: 11 for CPAP,
        /// 24 for BPAP, 21 for ST, 19 for PC, 17 for T, 13 for PAV_PLUS, 18 for ASV, 14 for ST_PLUS
        /// and 20 for AUTO_SV. Within any one Mode and Attribute pair no SettingName appears twice.
        /// A search on all three keys therefore finds at most one row, whatever order it scans in.
        /// </summary>
        private static IList<OmniLabModeSetting> PopulateModeSettings()
        {
            // The list is typed as IList but built as a List, so a caller that receives it can
            // add, remove or edit rows without touching later calls. Each call starts again from
            // this empty list.
            IList<OmniLabModeSetting> settingList = new List<OmniLabModeSetting>();
            // The first CPAP group, under the NoneMode_None attribute, has three settings and no
            // Flex row. Flex appears only in the two CPAP groups that follow. The CPAP range 4 to
            // 20 at a resolution of 0.5 spans 16, which is 32 resolution steps. Whole-number
            // literals such as 4 and 20 convert to decimal without a suffix.
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_CPAP, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "CPAP", MinValue = 4, MaxValue = 20, Resolution = 0.5m });
            // Ramp Time uses the same 0 to 45 range with resolution 5 in every group where it
            // appears, across all nine mode codes. That span is 9 steps of 5, with 0 and 45 both
            // lying on a step. To change this limit, edit every Ramp Time row, because each copy
            // is independent.
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_CPAP, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "Ramp Time", MinValue = 0, MaxValue = 45, Resolution = 5 });
            // The m suffix on 19.5 is required. A bare 19.5 is a double, and C# has no implicit
            // conversion from double to decimal. For CPAP, Ramp Start Pressure tops out at 19.5,
            // exactly one 0.5 step below the CPAP maximum of 20. The bilevel modes later allow up
            // to 25.
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_CPAP, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "Ramp Start Pressure", MinValue = 4, MaxValue = 19.5m, Resolution = 0.5m });
            // The WatchAdhereMode_None group repeats the three NoneMode_None rows with identical
            // limits and adds Flex. A lookup keyed on this attribute finds a complete CPAP set
            // without falling back to the NoneMode rows.
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_CPAP, Attribute = OmnilabModeAttributeCodes.WatchAdhereMode_None, SettingName = "CPAP", MinValue = 4, MaxValue = 20, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_CPAP, Attribute = OmnilabModeAttributeCodes.WatchAdhereMode_None, SettingName = "Ramp Time", MinValue = 0, MaxValue = 45, Resolution = 5 });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_CPAP, Attribute = OmnilabModeAttributeCodes.WatchAdhereMode_None, SettingName = "Ramp Start Pressure", MinValue = 4, MaxValue = 19.5m, Resolution = 0.5m });
            // In both CPAP groups that carry Flex, its range is 1 to 3. The Flex rows for BPAP,
            // ASV, ST_PLUS and AUTO_SV start at 0 instead. A shared Flex range across modes would
            // not reproduce this table.
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_CPAP, Attribute = OmnilabModeAttributeCodes.WatchAdhereMode_None, SettingName = "Flex", MinValue = 1, MaxValue = 3, Resolution = 1 });
            // The SmartStartSettings_None group for CPAP has the same four names and limits as the
            // WatchAdhereMode_None group just above. It differs only in its Attribute key.
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_CPAP, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_None, SettingName = "CPAP", MinValue = 4, MaxValue = 20, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_CPAP, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_None, SettingName = "Ramp Time", MinValue = 0, MaxValue = 45, Resolution = 5 });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_CPAP, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_None, SettingName = "Ramp Start Pressure", MinValue = 4, MaxValue = 19.5m, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_CPAP, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_None, SettingName = "Flex", MinValue = 1, MaxValue = 3, Resolution = 1 });
            // The BPAP NoneMode_None group holds seven rows. IPAP and EPAP both span 4 to 30,
            // which is 52 steps of 0.5. Rise Time runs 1 to 6 in whole steps, and the same range
            // recurs wherever Rise Time appears in this table.
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_BPAP, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "IPAP", MinValue = 4, MaxValue = 30, Resolution = 0.5m });
            // EPAP has exactly the same bounds as IPAP. No row relates one setting to another, so
            // nothing in this table requires EPAP to stay at or below IPAP. Each record bounds one
            // value on its own.
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_BPAP, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "EPAP", MinValue = 4, MaxValue = 30, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_BPAP, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "Rise Time", MinValue = 1, MaxValue = 6, Resolution = 1 });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_BPAP, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "Ramp Time", MinValue = 0, MaxValue = 45, Resolution = 5 });
            // In the bilevel groups Ramp Start Pressure may reach 25, below the IPAP maximum of
            // 30. CPAP stops at 19.5 and ASV at 20, so this bound depends on the mode.
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_BPAP, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "Ramp Start Pressure", MinValue = 4, MaxValue = 25, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_BPAP, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "Flow Trigger Sensitivity", MinValue = 1, MaxValue = 9, Resolution = 1 });
            // Unlike the other bounds, Flow Cycle Sensitivity takes its minimum from the class
            // constant FLOW_TRIGGER_SENSITIVITY_SCALE_RESOLUTION, wrapped in the decimal
            // constructor. The Tidal Volume rows use that same constant as their resolution.
            // Changing the constant moves the Flow Cycle minimum and the Tidal Volume step
            // together in every mode that has them. Flow Trigger Sensitivity, by contrast, uses
            // the literal range 1 to 9.
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_BPAP, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "Flow Cycle Sensitivity", MinValue = new decimal(FLOW_TRIGGER_SENSITIVITY_SCALE_RESOLUTION), MaxValue = 90, Resolution = 1 });
            // The BPAP WatchAdhereMode_None group keeps seven rows but swaps Rise Time for Flex.
            // So the NoneMode and WatchAdhere groups for BPAP are not identical, unlike the CPAP
            // pairs.
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_BPAP, Attribute = OmnilabModeAttributeCodes.WatchAdhereMode_None,  SettingName = "IPAP", MinValue = 4, MaxValue = 30, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_BPAP, Attribute = OmnilabModeAttributeCodes.WatchAdhereMode_None,  SettingName = "EPAP", MinValue = 4, MaxValue = 30, Resolution = 0.5m });
            // This Flex range starts at 0, unlike the CPAP Flex rows, which start at 1. Its
            // maximum of 3 and step of 1 are the same.
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_BPAP, Attribute = OmnilabModeAttributeCodes.WatchAdhereMode_None,  SettingName = "Flex", MinValue = 0, MaxValue = 3, Resolution = 1 });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_BPAP, Attribute = OmnilabModeAttributeCodes.WatchAdhereMode_None,  SettingName = "Ramp Time", MinValue = 0, MaxValue = 45, Resolution = 5 });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_BPAP, Attribute = OmnilabModeAttributeCodes.WatchAdhereMode_None,  SettingName = "Ramp Start Pressure", MinValue = 4, MaxValue = 25, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_BPAP, Attribute = OmnilabModeAttributeCodes.WatchAdhereMode_None,  SettingName = "Flow Trigger Sensitivity", MinValue = 1, MaxValue = 9, Resolution = 1 });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_BPAP, Attribute = OmnilabModeAttributeCodes.WatchAdhereMode_None,  SettingName = "Flow Cycle Sensitivity", MinValue = new decimal(FLOW_TRIGGER_SENSITIVITY_SCALE_RESOLUTION), MaxValue = 90, Resolution = 1 });
            // Under SmartStartSettings_WatchAdhereMode_None, BPAP replaces the single IPAP row
            // with separate IPAP Min and IPAP Max rows. Both have the same 4 to 30 range, and
            // nothing here enforces Min at or below Max. This group also adds AVAPS Rate and Tidal
            // Volume, making ten rows, and has no Flex row.
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_BPAP, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_WatchAdhereMode_None,  SettingName = "IPAP Min", MinValue = 4, MaxValue = 30, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_BPAP, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_WatchAdhereMode_None,  SettingName = "IPAP Max", MinValue = 4, MaxValue = 30, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_BPAP, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_WatchAdhereMode_None,  SettingName = "EPAP", MinValue = 4, MaxValue = 30, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_BPAP, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_WatchAdhereMode_None,  SettingName = "Rise Time", MinValue = 1, MaxValue = 6, Resolution = 1 });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_BPAP, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_WatchAdhereMode_None,  SettingName = "Ramp Time", MinValue = 0, MaxValue = 45, Resolution = 5 });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_BPAP, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_WatchAdhereMode_None,  SettingName = "Ramp Start Pressure", MinValue = 4, MaxValue = 25, Resolution = 0.5m });
            // AVAPS Rate spans 0.5 to 5 with resolution 0.5, which is 9 steps. Its lower bound is
            // one step above zero, so zero lies outside the range. The same limits recur in every
            // group that carries AVAPS Rate.
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_BPAP, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_WatchAdhereMode_None,  SettingName = "AVAPS Rate", MinValue = 0.5m, MaxValue = 5, Resolution = 0.5m });
            // Tidal Volume spans 200 to 1500, a width of 1300. Its resolution is not a literal but
            // the same class constant that sets the Flow Cycle Sensitivity minimum. The step for
            // this setting therefore changes whenever that constant does.
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_BPAP, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_WatchAdhereMode_None,  SettingName = "Tidal Volume", MinValue = 200, MaxValue = 1500, Resolution = new decimal(FLOW_TRIGGER_SENSITIVITY_SCALE_RESOLUTION) });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_BPAP, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_WatchAdhereMode_None,  SettingName = "Flow Trigger Sensitivity", MinValue = 1, MaxValue = 9, Resolution = 1 });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_BPAP, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_WatchAdhereMode_None,  SettingName = "Flow Cycle Sensitivity", MinValue = new decimal(FLOW_TRIGGER_SENSITIVITY_SCALE_RESOLUTION), MaxValue = 90, Resolution = 1 });
            // The ST NoneMode_None group has nine rows. It repeats the BPAP NoneMode rows and
            // inserts Breath Rate and Inspiration Time before the two flow sensitivity rows.
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ST, Attribute = OmnilabModeAttributeCodes.NoneMode_None,  SettingName = "IPAP", MinValue = 4, MaxValue = 30, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ST, Attribute = OmnilabModeAttributeCodes.NoneMode_None,  SettingName = "EPAP", MinValue = 4, MaxValue = 30, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ST, Attribute = OmnilabModeAttributeCodes.NoneMode_None,  SettingName = "Rise Time", MinValue = 1, MaxValue = 6, Resolution = 1 });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ST, Attribute = OmnilabModeAttributeCodes.NoneMode_None,  SettingName = "Ramp Time", MinValue = 0, MaxValue = 45, Resolution = 5 });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ST, Attribute = OmnilabModeAttributeCodes.NoneMode_None,  SettingName = "Ramp Start Pressure", MinValue = 4, MaxValue = 25, Resolution = 0.5m });
            // For ST, Breath Rate may be 0, giving 0 to 40 in whole steps. PC and PAV_PLUS use the
            // same range. T and AUTO_SV start Breath Rate at 4, and AUTO_SV also stops it at 30.
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ST, Attribute = OmnilabModeAttributeCodes.NoneMode_None,  SettingName = "Breath Rate", MinValue = 0, MaxValue = 40, Resolution = 1 });
            // Inspiration Time uses resolution 0.1 between 0.5 and 3, a span of 2.5, which is 25
            // steps. The 0.5m and 3m suffixes keep these values decimal and exact, which a binary
            // double would not guarantee for tenths. The same limits recur in every group that has
            // Inspiration Time.
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ST, Attribute = OmnilabModeAttributeCodes.NoneMode_None,  SettingName = "Inspiration Time", MinValue = 0.5m, MaxValue = 3m, Resolution = 0.1m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ST, Attribute = OmnilabModeAttributeCodes.NoneMode_None,  SettingName = "Flow Trigger Sensitivity", MinValue = 1, MaxValue = 9, Resolution = 1 });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ST, Attribute = OmnilabModeAttributeCodes.NoneMode_None,  SettingName = "Flow Cycle Sensitivity", MinValue = new decimal(FLOW_TRIGGER_SENSITIVITY_SCALE_RESOLUTION), MaxValue = 90, Resolution = 1 });
            // The ST SmartStartSettings_WatchAdhereMode_None group is the largest in the table,
            // with twelve rows. It follows the BPAP pattern of IPAP Min and IPAP Max plus AVAPS
            // Rate and Tidal Volume, and also keeps Breath Rate and Inspiration Time. ST has no
            // WatchAdhereMode_None group at all.
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ST, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_WatchAdhereMode_None,  SettingName = "IPAP Min", MinValue = 4, MaxValue = 30, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ST, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_WatchAdhereMode_None,  SettingName = "IPAP Max", MinValue = 4, MaxValue = 30, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ST, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_WatchAdhereMode_None,  SettingName = "EPAP", MinValue = 4, MaxValue = 30, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ST, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_WatchAdhereMode_None,  SettingName = "Rise Time", MinValue = 1, MaxValue = 6, Resolution = 1 });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ST, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_WatchAdhereMode_None,  SettingName = "Ramp Time", MinValue = 0, MaxValue = 45, Resolution = 5 });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ST, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_WatchAdhereMode_None,  SettingName = "Ramp Start Pressure", MinValue = 4, MaxValue = 25, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ST, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_WatchAdhereMode_None,  SettingName = "Breath Rate", MinValue = 0, MaxValue = 40, Resolution = 1 });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ST, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_WatchAdhereMode_None,  SettingName = "Inspiration Time", MinValue = 0.5m, MaxValue = 3m, Resolution = 0.1m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ST, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_WatchAdhereMode_None,  SettingName = "AVAPS Rate", MinValue = 0.5m, MaxValue = 5, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ST, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_WatchAdhereMode_None,  SettingName = "Tidal Volume", MinValue = 200, MaxValue = 1500, Resolution = new decimal(FLOW_TRIGGER_SENSITIVITY_SCALE_RESOLUTION) });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ST, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_WatchAdhereMode_None,  SettingName = "Flow Trigger Sensitivity", MinValue = 1, MaxValue = 9, Resolution = 1 });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ST, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_WatchAdhereMode_None,  SettingName = "Flow Cycle Sensitivity", MinValue = new decimal(FLOW_TRIGGER_SENSITIVITY_SCALE_RESOLUTION), MaxValue = 90, Resolution = 1 });
            // The PC NoneMode_None group has eight rows. It matches the ST NoneMode group except
            // that it ends after Flow Trigger Sensitivity, with no Flow Cycle Sensitivity row.
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_PC, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "IPAP", MinValue = 4, MaxValue = 30, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_PC, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "EPAP", MinValue = 4, MaxValue = 30, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_PC, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "Rise Time", MinValue = 1, MaxValue = 6, Resolution = 1 });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_PC, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "Ramp Time", MinValue = 0, MaxValue = 45, Resolution = 5 });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_PC, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "Ramp Start Pressure", MinValue = 4, MaxValue = 25, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_PC, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "Breath Rate", MinValue = 0, MaxValue = 40, Resolution = 1 });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_PC, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "Inspiration Time", MinValue = 0.5m, MaxValue = 3m, Resolution = 0.1m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_PC, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "Flow Trigger Sensitivity", MinValue = 1, MaxValue = 9, Resolution = 1 });
            // The PC SmartStartSettings_WatchAdhereMode_None group has eleven rows. It is the ST
            // group of the same attribute minus Flow Cycle Sensitivity, so a search for that
            // setting under PC finds nothing.
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_PC, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_WatchAdhereMode_None, SettingName = "IPAP Min", MinValue = 4, MaxValue = 30, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_PC, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_WatchAdhereMode_None, SettingName = "IPAP Max", MinValue = 4, MaxValue = 30, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_PC, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_WatchAdhereMode_None, SettingName = "EPAP", MinValue = 4, MaxValue = 30, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_PC, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_WatchAdhereMode_None, SettingName = "Rise Time", MinValue = 1, MaxValue = 6, Resolution = 1 });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_PC, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_WatchAdhereMode_None, SettingName = "Ramp Time", MinValue = 0, MaxValue = 45, Resolution = 5 });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_PC, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_WatchAdhereMode_None, SettingName = "Ramp Start Pressure", MinValue = 4, MaxValue = 25, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_PC, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_WatchAdhereMode_None, SettingName = "Breath Rate", MinValue = 0, MaxValue = 40, Resolution = 1 });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_PC, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_WatchAdhereMode_None, SettingName = "Inspiration Time", MinValue = 0.5m, MaxValue = 3m, Resolution = 0.1m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_PC, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_WatchAdhereMode_None, SettingName = "AVAPS Rate", MinValue = 0.5m, MaxValue = 5, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_PC, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_WatchAdhereMode_None, SettingName = "Tidal Volume", MinValue = 200, MaxValue = 1500, Resolution = new decimal(FLOW_TRIGGER_SENSITIVITY_SCALE_RESOLUTION) });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_PC, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_WatchAdhereMode_None, SettingName = "Flow Trigger Sensitivity", MinValue = 1, MaxValue = 9, Resolution = 1 });
            // The T NoneMode_None group has seven rows and carries neither flow sensitivity
            // setting. A lookup for Flow Trigger Sensitivity or Flow Cycle Sensitivity under T
            // finds no row in either of its groups.
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_T, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "IPAP", MinValue = 4, MaxValue = 30, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_T, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "EPAP", MinValue = 4, MaxValue = 30, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_T, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "Rise Time", MinValue = 1, MaxValue = 6, Resolution = 1 });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_T, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "Ramp Time", MinValue = 0, MaxValue = 45, Resolution = 5 });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_T, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "Ramp Start Pressure", MinValue = 4, MaxValue = 25, Resolution = 0.5m });
            // For T, Breath Rate starts at 4 rather than 0, giving 4 to 40. The same 4 to 40 range
            // is repeated in the T group below.
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_T, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "Breath Rate", MinValue = 4, MaxValue = 40, Resolution = 1 });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_T, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "Inspiration Time", MinValue = 0.5m, MaxValue = 3m, Resolution = 0.1m });
            // The T SmartStartSettings_WatchAdhereMode_None group has ten rows. It has IPAP Min
            // and IPAP Max, the timing rows, AVAPS Rate and Tidal Volume, and again no flow
            // sensitivity rows.
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_T, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_WatchAdhereMode_None, SettingName = "IPAP Min", MinValue = 4, MaxValue = 30, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_T, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_WatchAdhereMode_None, SettingName = "IPAP Max", MinValue = 4, MaxValue = 30, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_T, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_WatchAdhereMode_None, SettingName = "EPAP", MinValue = 4, MaxValue = 30, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_T, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_WatchAdhereMode_None, SettingName = "Rise Time", MinValue = 1, MaxValue = 6, Resolution = 1 });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_T, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_WatchAdhereMode_None, SettingName = "Ramp Time", MinValue = 0, MaxValue = 45, Resolution = 5 });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_T, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_WatchAdhereMode_None, SettingName = "Ramp Start Pressure", MinValue = 4, MaxValue = 25, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_T, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_WatchAdhereMode_None, SettingName = "Breath Rate", MinValue = 4, MaxValue = 40, Resolution = 1 });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_T, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_WatchAdhereMode_None, SettingName = "Inspiration Time", MinValue = 0.5m, MaxValue = 3m, Resolution = 0.1m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_T, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_WatchAdhereMode_None, SettingName = "AVAPS Rate", MinValue = 0.5m, MaxValue = 5, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_T, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_WatchAdhereMode_None, SettingName = "Tidal Volume", MinValue = 200, MaxValue = 1500, Resolution = new decimal(FLOW_TRIGGER_SENSITIVITY_SCALE_RESOLUTION) });
            // PAV_PLUS has only a NoneMode_None group, thirteen rows, so any other attribute code
            // with this mode matches nothing. It describes pressure with PS Min and PS Max, each 2
            // to 26 (48 steps of 0.5), and with EPAP Min and EPAP Max, each 4 to 25. It has Ramp
            // Time but no Ramp Start Pressure row.
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_PAV_PLUS, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "PS Min", MinValue = 2, MaxValue = 26, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_PAV_PLUS, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "PS Max", MinValue = 2, MaxValue = 26, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_PAV_PLUS, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "EPAP Min", MinValue = 4, MaxValue = 25, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_PAV_PLUS, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "EPAP Max", MinValue = 4, MaxValue = 25, Resolution = 0.5m });
            // Max Pressure here starts at 6, while the AUTO_SV rows start it at 4 and the ASV rows
            // run 4 to 20. The span 6 to 30 is 48 steps of 0.5.
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_PAV_PLUS, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "Max Pressure", MinValue = 6, MaxValue = 30, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_PAV_PLUS, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "Rise Time", MinValue = 1, MaxValue = 6, Resolution = 1 });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_PAV_PLUS, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "Ramp Time", MinValue = 0, MaxValue = 45, Resolution = 5 });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_PAV_PLUS, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "Breath Rate", MinValue = 0, MaxValue = 40, Resolution = 1 });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_PAV_PLUS, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "Inspiration Time", MinValue = 0.5m, MaxValue = 3m, Resolution = 0.1m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_PAV_PLUS, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "AVAPS Rate", MinValue = 0.5m, MaxValue = 5, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_PAV_PLUS, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "Tidal Volume", MinValue = 200, MaxValue = 1500, Resolution = new decimal(FLOW_TRIGGER_SENSITIVITY_SCALE_RESOLUTION) });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_PAV_PLUS, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "Flow Trigger Sensitivity", MinValue = 1, MaxValue = 9, Resolution = 1 });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_PAV_PLUS, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "Flow Cycle Sensitivity", MinValue = new decimal(FLOW_TRIGGER_SENSITIVITY_SCALE_RESOLUTION), MaxValue = 90, Resolution = 1 });
            // ASV is the only mode with four attribute groups: NoneMode_None,
            // WatchAdhereMode_None, SmartStartSettings_None and ASVQuickSettings_None. In all
            // four, Min Pressure, Max Pressure and Ramp Start Pressure share the range 4 to 20.
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ASV, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "Min Pressure", MinValue = 4, MaxValue = 20, Resolution = 0.5m });
            // Max Pressure has the same bounds as Min Pressure, and the table keeps no rule
            // between the two rows. A check that Min does not exceed Max would have to live
            // outside this list.
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ASV, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "Max Pressure", MinValue = 4, MaxValue = 20, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ASV, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "Ramp Time", MinValue = 0, MaxValue = 45, Resolution = 5 });
            // For ASV, Ramp Start Pressure may reach the full pressure maximum of 20. CPAP stops
            // it one 0.5 step short of its maximum.
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ASV, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "Ramp Start Pressure", MinValue = 4, MaxValue = 20, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ASV, Attribute = OmnilabModeAttributeCodes.WatchAdhereMode_None,  SettingName = "Min Pressure", MinValue = 4, MaxValue = 20, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ASV, Attribute = OmnilabModeAttributeCodes.WatchAdhereMode_None,  SettingName = "Max Pressure", MinValue = 4, MaxValue = 20, Resolution = 0.5m });
            // Flex in the ASV WatchAdhere group runs 0 to 3, like the bilevel Flex rows. The
            // SmartStartSettings_None group below repeats this group row for row.
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ASV, Attribute = OmnilabModeAttributeCodes.WatchAdhereMode_None,  SettingName = "Flex", MinValue = 0, MaxValue = 3, Resolution = 1 });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ASV, Attribute = OmnilabModeAttributeCodes.WatchAdhereMode_None,  SettingName = "Ramp Time", MinValue = 0, MaxValue = 45, Resolution = 5 });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ASV, Attribute = OmnilabModeAttributeCodes.WatchAdhereMode_None,  SettingName = "Ramp Start Pressure", MinValue = 4, MaxValue = 20, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ASV, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_None,  SettingName = "Min Pressure", MinValue = 4, MaxValue = 20, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ASV, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_None,  SettingName = "Max Pressure", MinValue = 4, MaxValue = 20, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ASV, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_None,  SettingName = "Flex", MinValue = 0, MaxValue = 3, Resolution = 1 });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ASV, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_None,  SettingName = "Ramp Time", MinValue = 0, MaxValue = 45, Resolution = 5 });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ASV, Attribute = OmnilabModeAttributeCodes.SmartStartSettings_None,  SettingName = "Ramp Start Pressure", MinValue = 4, MaxValue = 20, Resolution = 0.5m });
            // The ASVQuickSettings_None group has the same four rows as the ASV NoneMode_None
            // group and no Flex row. No other mode in this table uses the ASVQuickSettings_None
            // attribute.
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ASV, Attribute = OmnilabModeAttributeCodes.ASVQuickSettings_None, SettingName = "Min Pressure", MinValue = 4, MaxValue = 20, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ASV, Attribute = OmnilabModeAttributeCodes.ASVQuickSettings_None, SettingName = "Max Pressure", MinValue = 4, MaxValue = 20, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ASV, Attribute = OmnilabModeAttributeCodes.ASVQuickSettings_None, SettingName = "Ramp Time", MinValue = 0, MaxValue = 45, Resolution = 5 });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ASV, Attribute = OmnilabModeAttributeCodes.ASVQuickSettings_None, SettingName = "Ramp Start Pressure", MinValue = 4, MaxValue = 20, Resolution = 0.5m });
            // ST_PLUS describes pressure through IPAP Max, PS Min, PS Max and EPAP Min. It has no
            // IPAP Min, EPAP Max, Max Pressure or Breath Rate rows, so lookups for those names
            // under ST_PLUS come back empty.
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ST_PLUS, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "IPAP Max", MinValue = 4, MaxValue = 25, Resolution = 0.5m });
            // For ST_PLUS, PS Min and PS Max span 0 to 8, which is 16 steps of 0.5. This is much
            // narrower than the 26 ceiling used for PS under PAV_PLUS and AUTO_SV.
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ST_PLUS, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "PS Min", MinValue = 0, MaxValue = 8, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ST_PLUS, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "PS Max", MinValue = 0, MaxValue = 8, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ST_PLUS, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "EPAP Min", MinValue = 4, MaxValue = 25, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ST_PLUS, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "Rise Time", MinValue = 1, MaxValue = 6, Resolution = 1 });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ST_PLUS, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "Ramp Time", MinValue = 0, MaxValue = 45, Resolution = 5 });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ST_PLUS, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "Ramp Start Pressure", MinValue = 4, MaxValue = 25, Resolution = 0.5m });
            // The ST_PLUS WatchAdhereMode_None group repeats the seven NoneMode rows with the same
            // limits but swaps Rise Time for Flex. This matches how the BPAP groups differ.
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ST_PLUS, Attribute = OmnilabModeAttributeCodes.WatchAdhereMode_None,  SettingName = "IPAP Max", MinValue = 4, MaxValue = 25, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ST_PLUS, Attribute = OmnilabModeAttributeCodes.WatchAdhereMode_None,  SettingName = "PS Min", MinValue = 0, MaxValue = 8, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ST_PLUS, Attribute = OmnilabModeAttributeCodes.WatchAdhereMode_None,  SettingName = "PS Max", MinValue = 0, MaxValue = 8, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ST_PLUS, Attribute = OmnilabModeAttributeCodes.WatchAdhereMode_None,  SettingName = "EPAP Min", MinValue = 4, MaxValue = 25, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ST_PLUS, Attribute = OmnilabModeAttributeCodes.WatchAdhereMode_None,  SettingName = "Flex", MinValue = 0, MaxValue = 3, Resolution = 1 });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ST_PLUS, Attribute = OmnilabModeAttributeCodes.WatchAdhereMode_None,  SettingName = "Ramp Time", MinValue = 0, MaxValue = 45, Resolution = 5 });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_ST_PLUS, Attribute = OmnilabModeAttributeCodes.WatchAdhereMode_None,  SettingName = "Ramp Start Pressure", MinValue = 4, MaxValue = 25, Resolution = 0.5m });
            // The AUTO_SV NoneMode_None group has ten rows. PS Min and PS Max run 0 to 26, EPAP
            // Min and EPAP Max run 4 to 25, and Max Pressure runs 4 to 30. Unlike the bilevel
            // modes, AUTO_SV has no flow sensitivity rows.
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_AUTO_SV, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "PS Min", MinValue = 0, MaxValue = 26, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_AUTO_SV, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "PS Max", MinValue = 0, MaxValue = 26, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_AUTO_SV, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "EPAP Min", MinValue = 4, MaxValue = 25, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_AUTO_SV, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "EPAP Max", MinValue = 4, MaxValue = 25, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_AUTO_SV, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "Max Pressure", MinValue = 4, MaxValue = 30, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_AUTO_SV, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "Rise Time", MinValue = 1, MaxValue = 6, Resolution = 1 });
            // For AUTO_SV, Breath Rate runs 4 to 30, giving 27 whole values. This upper bound is
            // lower than the 40 used by ST, PC, T and PAV_PLUS.
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_AUTO_SV, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "Breath Rate", MinValue = 4, MaxValue = 30, Resolution = 1 });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_AUTO_SV, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "Inspiration Time", MinValue = 0.5m, MaxValue = 3m, Resolution = 0.1m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_AUTO_SV, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "Ramp Time", MinValue = 0, MaxValue = 45, Resolution = 5 });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_AUTO_SV, Attribute = OmnilabModeAttributeCodes.NoneMode_None, SettingName = "Ramp Start Pressure", MinValue = 4, MaxValue = 25, Resolution = 0.5m });
            // The AUTO_SV WatchAdhereMode_None group also has ten rows. It repeats the NoneMode
            // rows with the same limits but swaps Rise Time for Flex. The two AUTO_SV groups are
            // the last entries, so they sit at the end of the returned list.
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_AUTO_SV, Attribute = OmnilabModeAttributeCodes.WatchAdhereMode_None,  SettingName = "PS Min", MinValue = 0, MaxValue = 26, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_AUTO_SV, Attribute = OmnilabModeAttributeCodes.WatchAdhereMode_None,  SettingName = "PS Max", MinValue = 0, MaxValue = 26, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_AUTO_SV, Attribute = OmnilabModeAttributeCodes.WatchAdhereMode_None,  SettingName = "EPAP Min", MinValue = 4, MaxValue = 25, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_AUTO_SV, Attribute = OmnilabModeAttributeCodes.WatchAdhereMode_None,  SettingName = "EPAP Max", MinValue = 4, MaxValue = 25, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_AUTO_SV, Attribute = OmnilabModeAttributeCodes.WatchAdhereMode_None,  SettingName = "Max Pressure", MinValue = 4, MaxValue = 30, Resolution = 0.5m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_AUTO_SV, Attribute = OmnilabModeAttributeCodes.WatchAdhereMode_None,  SettingName = "Flex", MinValue = 0, MaxValue = 3, Resolution = 1 });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_AUTO_SV, Attribute = OmnilabModeAttributeCodes.WatchAdhereMode_None,  SettingName = "Breath Rate", MinValue = 4, MaxValue = 30, Resolution = 1 });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_AUTO_SV, Attribute = OmnilabModeAttributeCodes.WatchAdhereMode_None,  SettingName = "Inspiration Time", MinValue = 0.5m, MaxValue = 3m, Resolution = 0.1m });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_AUTO_SV, Attribute = OmnilabModeAttributeCodes.WatchAdhereMode_None,  SettingName = "Ramp Time", MinValue = 0, MaxValue = 45, Resolution = 5 });
            settingList.Add(new OmniLabModeSetting()
            { Mode = OmnilabTherapyModeCodes.MModeCode_AUTO_SV, Attribute = OmnilabModeAttributeCodes.WatchAdhereMode_None,  SettingName = "Ramp Start Pressure", MinValue = 4, MaxValue = 25, Resolution = 0.5m });
            // The list is returned with all 157 rows in insertion order. The mode-then-attribute
            // grouping stays in place for any caller that walks it in sequence. No sorting,
            // deduplication or index is built here, so any search over the result scans the rows
            // in that order.
            return settingList;
        }
    }
}
