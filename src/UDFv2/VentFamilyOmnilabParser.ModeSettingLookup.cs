/*
 * Finds an Omnilab mode setting for VentFamilyOmnilabParser by matching a therapy mode, an
 * attribute code and a setting name against the _modeSettings collection.
 */
using System;
using System.Linq;
using CalveLin.TherapyDataContainers;
using CalveLin.TherapyDataContainers.DataParsing.Common;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyDataContainers.PTD.Statistics;
using CalveLin.TherapyParsing.BitArgumentParser;
using CalveLin.TherapyParsing.PerformanceCheck;
using Encore.Utilities;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv2
{
    public partial class VentFamilyOmnilabParser
    {
        /// <summary>Provides the scaling factor for pressure readings from the Omnilab families.</summary>
        private static readonly decimal PRESSURE_SCALE = 0.01M; // 0.01 cmH2O.

        /// <summary>
        /// Returns the first entry that matches all three keys, or the type's default when none
        /// does. Names are compared with string equality, so the match is case-sensitive.
        /// </summary>
        private OmniLabModeSetting GetModeSetting(OmnilabTherapyModeCodes mode, OmnilabModeAttributeCodes attribute, String setting)
        {
            return _modeSettings.FirstOrDefault<OmniLabModeSetting>
                (s => s.Mode == mode && s.Attribute == attribute && s.SettingName == setting);
        }
    }
}
