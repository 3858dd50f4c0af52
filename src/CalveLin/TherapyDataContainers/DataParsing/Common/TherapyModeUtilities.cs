/*
 * Classifies therapy modes into kinds of therapy by membership in fixed static HashSets, and each
 * public predicate tests one set or a union of several. The TherapyModeVariantFlags argument
 * matters only for auto trial: a variant carrying AutoTrial makes IsAutoTrialMode true, which
 * removes a mode from IsCPAPMode and IsCPAPCheckMode and adds it to IsAutoMode. The sets overlap,
 * so the predicates are not mutually exclusive: Bilevel is both a sleep and a ventilator bi-level
 * mode, and SpontBiLevel, CPSAutoBL, AutoSpont and AutoTimed are both auto bi-level and ventilator
 * bi-level. A mode in no set, other than ASV and EzAutoCpapTrial, is false for every predicate
 * unless its variant carries AutoTrial.
 */
using System.Collections.Generic;

namespace CalveLin.TherapyDataContainers.DataParsing.Common
{
    /// <summary>
    /// Groups therapy modes by the kind of therapy they deliver.
    /// </summary>
    /// <remarks>
    /// Each family names its modes differently; the sets below hold every name a family parser
    /// gives to a mode of that kind, including a base mode's comfort (flex, ramp) variants.
    /// </remarks>
    public static class TherapyModeUtilities
    {
        /// <summary>
        /// Fixed single-pressure CPAP.
        /// </summary>
        private static readonly HashSet<TherapyModes> CpapModes = new HashSet<TherapyModes>
        {
            TherapyModes.CPAP,
            TherapyModes.CpapLeakComp,
            TherapyModes.CpapWithFlex,
            TherapyModes.CpapLeakcompWithFlex,
            TherapyModes.SinglePressureContinuousPositiveAirwayPressure,
            TherapyModes.ConstantPositiveAirwayPressure,
            TherapyModes.CpapPlusFlex,
            TherapyModes.CpapPlusAflex,
            TherapyModes.CpapEzStart,
            TherapyModes.SoftPAP,
            TherapyModes.SoftTrac,
            TherapyModes.P_TRx,
            TherapyModes.CPAP_FlexPlusNaps,
            TherapyModes.CPAP_FlexPlus,
            TherapyModes.CPAPChecked,
            TherapyModes.SoftCPAP,
            TherapyModes.CPSChecked,
            TherapyModes.CPSVariableCPAP
        };

        /// <summary>
        /// Single pressure that the device titrates itself.
        /// </summary>
        private static readonly HashSet<TherapyModes> AutoCpapModes = new HashSet<TherapyModes>
        {
            TherapyModes.CPAP_AUTO,
            TherapyModes.CPAP_AUTO_FOR_HER,
            TherapyModes.CPAP_AUTO_NON_USER,
            TherapyModes.AutoAdjustCPAPWithFlex,
            TherapyModes.AutoAdjustCppapWithCmode,
            TherapyModes.AdaptPAP,
            TherapyModes.AdaptPAPWithFlex,
            TherapyModes.APAPCPAP,
            TherapyModes.CPSSmartCPAP,
            TherapyModes.Auto,
            TherapyModes.AutoCpapPlusFlex,
            TherapyModes.AutoCpapPlusAflex,
            TherapyModes.AutoCpap,
            TherapyModes.AutoPAP,
            TherapyModes.AutoSoftTrac,
            TherapyModes.SmartStopAuto,
            TherapyModes.AutoP_TRx,
            TherapyModes.AutoCPAPCheckInterleaf,
            TherapyModes.AutoPAPInterleaf,
            TherapyModes.AutoSoftStopInterleaf,
            TherapyModes.EzAutoStart,
            TherapyModes.EzAutoCpap,
            TherapyModes.AutoCPAP_FlexPlusNaps,
            TherapyModes.AutoCPAP_RampPlus,
            TherapyModes.A_CHOICE_STANDARD
        };

        /// <summary>
        /// CPAP that checks, between fixed-pressure nights, the pressure an auto mode would give.
        /// </summary>
        private static readonly HashSet<TherapyModes> CpapCheckModes = new HashSet<TherapyModes>
        {
            TherapyModes.CPAPCheck,
            TherapyModes.CpapCheck,
            TherapyModes.SoftPAPInterleaf,
            TherapyModes.SoftStopInterleaf,
            TherapyModes.EzAutoCpapCheck
        };

        /// <summary>
        /// Separate inspiratory and expiratory pressures set by the prescription, sleep devices.
        /// </summary>
        private static readonly HashSet<TherapyModes> BiLevelModes = new HashSet<TherapyModes>
        {
            TherapyModes.Bilevel,
            TherapyModes.BiLevelPlusFlex,
            TherapyModes.BiLevelPlusCflex,
            TherapyModes.BilevelWspo2,
            TherapyModes.BilevelSoftStop,
            TherapyModes.BiLevel_FlexPlusNaps,
            TherapyModes.BiLevel_FlexPlus,
            TherapyModes.BiLevel_MyAir
        };

        /// <summary>
        /// Bi-level pressures that the device titrates itself.
        /// </summary>
        private static readonly HashSet<TherapyModes> AutoBiPapModes = new HashSet<TherapyModes>
        {
            TherapyModes.BILEVEL_AUTO,
            TherapyModes.BILEVEL_AUTO_NON_USER,
            TherapyModes.Seamless,
            TherapyModes.AutoBiLevelPlusFlex,
            TherapyModes.AutoBiLevelPlusCflex,
            TherapyModes.AutoBilevel,
            TherapyModes.AutoBilevelWspo2,
            TherapyModes.AutoBilevelSoftStop,
            TherapyModes.AutoBiLevel_FlexPlusNaps,
            TherapyModes.AutoBiLevel_RampPlus,
            TherapyModes.AdvancedBilevel,
            TherapyModes.SpontBiLevel,
            TherapyModes.CPSAutoBL,
            TherapyModes.AutoSpont,
            TherapyModes.AutoTimed
        };

        /// <summary>
        /// Volume-assured pressure support.
        /// </summary>
        private static readonly HashSet<TherapyModes> AvapsModes = new HashSet<TherapyModes>
        {
            TherapyModes.AVAPS,
            TherapyModes.AVAPS_AE,
            TherapyModes.AVAPS_FlexPlusNaps,
            TherapyModes.AVAPS_FlexPlus,
            TherapyModes.Ventilator_AVAPSAE,
            TherapyModes.VENT_AVAPS_S,
            TherapyModes.BiLevelAVAPSAS,
            TherapyModes.BiLevelAVAPSASF,
            TherapyModes.BilevelAutoAvAps,
            TherapyModes.BiLevelPositiveAirwayPressureAutoPatientCircuit,
            TherapyModes.BiLevelAutoVariablePositiveAirwayPressure,
            TherapyModes.BiLevelHeightMode,
            TherapyModes.BiLevelSpontaneousAutoVariablePositiveAirwayPressure,
            TherapyModes.BiLevelTargetMode
        };

        /// <summary>
        /// Bi-level modes of the ventilators (spontaneous, timed, pressure and volume control).
        /// </summary>
        private static readonly HashSet<TherapyModes> VentBiLevelModes = new HashSet<TherapyModes>
        {
            TherapyModes.Bilevel,
            TherapyModes.IntelligentVolAssured,
            TherapyModes.BiLevelOptionsObsolete,
            TherapyModes.BiLevelTimedObsolete,
            TherapyModes.BiLevelSpontaneousMode,
            TherapyModes.BiLevelSpontaneousTimedMode,
            TherapyModes.BiLevelSpontaneousObsolete,
            TherapyModes.BiLevelSpontaneousTimedObsolete,
            TherapyModes.BiLevelVariablePressureSupportVariableTiMode,
            TherapyModes.BiLevelVariablePressureSupportFixedTiMode,
            TherapyModes.SpontBiLevel,
            TherapyModes.SpontTimedBiLevel,
            TherapyModes.ProportionalSupport,
            TherapyModes.PSV,
            TherapyModes.Passive,
            TherapyModes.CPSBiLevel,
            TherapyModes.CPSSpontBL,
            TherapyModes.CPSSpontTiBL,
            TherapyModes.CPSSmartBL,
            TherapyModes.CPSAutoBL,
            TherapyModes.Spont,
            TherapyModes.AutoSpont,
            TherapyModes.SpontVariable,
            TherapyModes.SpontVSmart,
            TherapyModes.Timed,
            TherapyModes.AutoTimed,
            TherapyModes.S,
            TherapyModes.ST,
            TherapyModes.VCV,
            TherapyModes.S_b,
            TherapyModes.ST_b,
            TherapyModes.VAPS,
            TherapyModes.SComfort,
            TherapyModes.SC_b,
            TherapyModes.SC_FB,
            TherapyModes.SComfortPlus,
            TherapyModes.SC_ST_b,
            TherapyModes.SC_ST_FB,
            TherapyModes.BiLevelST,
            TherapyModes.BiLevelTimed,
            TherapyModes.PressureControl,
            TherapyModes.BiLevelSTF,
            TherapyModes.BiLevelTimedF,
            TherapyModes.BiLevelATF,
            TherapyModes.FlexAutoRemFit
        };

        /// <summary>
        /// Servo-ventilation whose EPAP the device sets itself.
        /// </summary>
        private static readonly HashSet<TherapyModes> AutoSvModes = new HashSet<TherapyModes>
        {
            TherapyModes.ASVAutomatic,
            TherapyModes.AutoSVAFLC,
            TherapyModes.AutoSVSoftPhase,
            TherapyModes.AsvAutoEzResp
        };

        /// <summary>
        /// Flex comfort modes.
        /// </summary>
        private static readonly HashSet<TherapyModes> FlexModes = new HashSet<TherapyModes>
        {
            TherapyModes.CpapWithFlex,
            TherapyModes.CpapLeakcompWithFlex,
            TherapyModes.AutoAdjustCPAPWithFlex,
            TherapyModes.AdaptPAPWithFlex,
            TherapyModes.CpapPlusFlex,
            TherapyModes.CpapPlusAflex,
            TherapyModes.BiLevelPlusFlex,
            TherapyModes.BiLevelPlusCflex,
            TherapyModes.AutoCpapPlusFlex,
            TherapyModes.AutoCpapPlusAflex,
            TherapyModes.AutoBiLevelPlusFlex,
            TherapyModes.AutoBiLevelPlusCflex,
            TherapyModes.CPAP_FlexPlusNaps,
            TherapyModes.CPAP_FlexPlus,
            TherapyModes.BiLevel_FlexPlusNaps,
            TherapyModes.BiLevel_FlexPlus,
            TherapyModes.AVAPS_FlexPlusNaps,
            TherapyModes.AVAPS_FlexPlus,
            TherapyModes.AutoCPAP_FlexPlusNaps,
            TherapyModes.AutoBiLevel_FlexPlusNaps,
            TherapyModes.BiLevelSTF,
            TherapyModes.BiLevelTimedF,
            TherapyModes.BiLevelATF,
            TherapyModes.BiLevelAVAPSASF,
            TherapyModes.FlexAutoRemFit
        };

        /// <summary>
        /// This is true only for a member of the fixed-CPAP set that is not an auto trial. CPAP
        /// with no variant flags gives true, and CPAP with the AutoTrial flag gives false.
        /// EzAutoCpapTrial gives false because it is in none of the sets.
        /// </summary>
        public static bool IsCPAPMode(TherapyModes mode, TherapyModeVariantFlags variant)
        {
            return CpapModes.Contains(mode) && !IsAutoTrialMode(mode, variant);
        }

        /// <summary>
        /// This looks at the mode alone, so CPAP run with the AutoTrial variant is not auto CPAP
        /// here, even though IsAutoMode reports it as auto.
        /// </summary>
        public static bool IsAutoCPAPMode(TherapyModes mode)
        {
            return AutoCpapModes.Contains(mode);
        }

        /// <summary>
        /// The rule of IsCPAPMode applies to the check set, so a check mode run with the AutoTrial
        /// variant returns false.
        /// </summary>
        public static bool IsCPAPCheckMode(TherapyModes mode, TherapyModeVariantFlags variant)
        {
            return CpapCheckModes.Contains(mode) && !IsAutoTrialMode(mode, variant);
        }

        /// <summary>
        /// A CPAP device titrating itself for a trial period: the trial mode, or any mode run
        /// with the auto-trial variant.
        /// </summary>
        public static bool IsAutoTrialMode(TherapyModes mode, TherapyModeVariantFlags variant)
        {
            // Either test is enough: EzAutoCpapTrial is a trial whatever its variant, and any
            // mode, bi-level ones included, counts as a trial once variant.Has reports AutoTrial.
            return mode == TherapyModes.EzAutoCpapTrial || variant.Has(TherapyModeVariantFlags.AutoTrial);
        }

        /// <summary>
        /// Any one-pressure therapy: CPAP, auto CPAP, CPAP check or auto trial.
        /// </summary>
        public static bool IsSinglePressureMode(this TherapyModes mode)
        {
            // The variant is not consulted here, so a CPAP or check mode run with the AutoTrial
            // variant still counts, although IsCPAPMode and IsCPAPCheckMode reject it.
            // EzAutoCpapTrial is tested by name because it is in none of the three sets.
            return CpapModes.Contains(mode) || AutoCpapModes.Contains(mode) || CpapCheckModes.Contains(mode) ||
                mode == TherapyModes.EzAutoCpapTrial;
        }

        /// <summary>
        /// Any therapy with separate inspiratory and expiratory pressures.
        /// </summary>
        public static bool IsBiLevelMode(TherapyModes mode)
        {
            // The four bi-level sets are joined with ASV, so plain ASV and every automatic servo
            // mode count as bi-level. A mode found in several of these sets, such as Bilevel,
            // still gives a single true.
            return BiLevelModes.Contains(mode) || AutoBiPapModes.Contains(mode) || AvapsModes.Contains(mode) ||
                VentBiLevelModes.Contains(mode) || IsASVMode(mode);
        }

        /// <summary>
        /// The set also holds some ventilator modes: SpontBiLevel, CPSAutoBL, AutoSpont and
        /// AutoTimed are in the ventilator set too, so they satisfy both this and
        /// IsVentBiLevelMode.
        /// </summary>
        public static bool IsAutoBiPAPMode(TherapyModes mode)
        {
            return AutoBiPapModes.Contains(mode);
        }

        public static bool IsVentBiLevelMode(TherapyModes mode)
        {
            // The AVAPS set is added to the ventilator bi-level set, but ASV modes are not
            // included. Bilevel is included, since it sits in the ventilator set as well as the
            // sleep bi-level set.
            return VentBiLevelModes.Contains(mode) || AvapsModes.Contains(mode);
        }

        /// <summary>
        /// Adaptive servo-ventilation, with a fixed or an automatic EPAP.
        /// </summary>
        public static bool IsASVMode(TherapyModes mode)
        {
            // ASV is tested by name because it is not in AutoSvModes, so IsAutoSVMode is false for
            // ASV while this is true.
            return mode == TherapyModes.ASV || AutoSvModes.Contains(mode);
        }

        /// <summary>
        /// This is a strict subset of IsASVMode: true for the four automatic-EPAP servo modes and
        /// false for plain ASV.
        /// </summary>
        public static bool IsAutoSVMode(TherapyModes mode)
        {
            return AutoSvModes.Contains(mode);
        }

        /// <summary>
        /// These modes count as bi-level under IsBiLevelMode and as ventilator bi-level under
        /// IsVentBiLevelMode, but as neither sleep modes nor auto modes.
        /// </summary>
        public static bool IsAVAPSMode(TherapyModes mode)
        {
            return AvapsModes.Contains(mode);
        }

        /// <summary>
        /// Any mode in which the device titrates pressure itself.
        /// </summary>
        public static bool IsAutoMode(TherapyModes mode, TherapyModeVariantFlags variant)
        {
            // Only auto CPAP, auto bi-level and auto trial are covered here. Modes found only in
            // the AVAPS or AutoSv sets, such as BilevelAutoAvAps or ASVAutomatic, return false
            // unless the variant carries AutoTrial.
            return IsAutoCPAPMode(mode) || IsAutoBiPAPMode(mode) || IsAutoTrialMode(mode, variant);
        }

        /// <summary>
        /// This depends on the mode alone: a base mode such as CPAP is never a flex mode here, and
        /// only named flex modes like CpapWithFlex are.
        /// </summary>
        public static bool IsFlexMode(TherapyModes mode)
        {
            return FlexModes.Contains(mode);
        }

        /// <summary>
        /// Sleep therapy as opposed to ventilation: the CPAP kinds and the sleep bi-level kinds.
        /// </summary>
        public static bool IsSleepMode(TherapyModes mode)
        {
            // The AVAPS, ASV and ventilator-only sets are left out, but a mode shared with a sleep
            // set still counts, so Bilevel and SpontBiLevel are true here and also true for
            // IsVentBiLevelMode. EzAutoCpapTrial counts as sleep therapy through
            // IsSinglePressureMode.
            return IsSinglePressureMode(mode) || BiLevelModes.Contains(mode) || AutoBiPapModes.Contains(mode);
        }
    }
}
