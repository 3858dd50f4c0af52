/*
 * Collects per-session values for a DreamStation ASV therapy session and turns them into a
 * DreamstationAutoSVSeriesSummary. Callers feed it through several kinds of calls: connect
 * start/end pairs, humidification period start/end pairs, event counters, time-at increments, max
 * candidates and duration-weighted accumulators. SetStatistic passes ready values straight to the
 * summary. Most accumulators weight their input by lastConnectionDuration, so
 * SetLastConnectionDuration must come before those calls for each connection. CompleteSummary is
 * the final step. It divides the weighted sums by total connected seconds, turns event counts into
 * per-hour indexes, and writes humidification totals, averages, change flags and the dominant
 * method onto the same summary object, which it returns.
 */
using System;
using CalveLin.TherapyDataContainers;
using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyDataContainers.PTD.Statistics;
using CalveLin.TherapyDataContainers.PTD.Statistics.SessionSummary;
using CalveLin.TherapyDataContainers.Utilities;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv3
{
    // ReSharper disable once ClassWithVirtualMembersNeverInherited.Global
    public class DreamStationAutoSVSummaryBuilder : BaseUDFV3SummaryBuilder
    {
        /// <summary>
        /// Every SetStatistic, FindStatistic, Candidate and Increment call reads or writes this
        /// object, and CompleteSummary returns this same reference after filling in the derived
        /// statistics.
        /// </summary>
        private DreamstationAutoSVSeriesSummary summary;

        private TherapySession session;
        /// <summary>
        /// Start of the connection span being timed; it only has meaning while
        /// currentlyTrackingConnect is true and is reset to zero when the span closes.
        /// </summary>
        private TimeSpan currentConnectStart;
        /// <summary>
        /// Sum of every closed connection span; its seconds, minutes and hours are the denominators
        /// for the averages, indexes and percentages in CompleteSummary.
        /// </summary>
        private TimeSpan totalConnectDuration;
        private bool currentlyTrackingConnect;
        /// <summary>
        /// These accumulators hold sums of value × seconds, so dividing by total connected seconds
        /// gives a time-weighted average rather than a plain mean of the readings.
        /// </summary>
        private float ninetyPctPressureAccumulator;
        private float averagePressureAccumulator;

        // ASV
        private float ninetyPctEPAPAccumulator;

        private float averageEPAPAccumulator;
        private float ninetyPctIPAPAccumulator;
        private float ninetyPctLeakTotalAccumulator;
        private float averageLeakAccumulator;
        private float averageBreathRateAccumulator;
        private float averageTidalVolumeAccumulator;
        private float averageUnintendedLeakAccumulator;
        private float averagePctPatientTriggeredBreathsAccumulator;
        private float averageMinuteVentilationAccumulator;
        private float ninetyPctPSAccumulator;
        private float averagePSAccumulator;
        /// <summary>
        /// Raw event counts gathered across the session; CompleteSummary passes each one with the
        /// total connected hours to ComputeIndex.
        /// </summary>
        private uint obstructedAirwayApneaCounter;
        private uint clearAirwayApneaCounter;
        private uint apneaCounter;
        private uint severeSnoreCounter;
        private uint obstructedAirwayHypopneaCounter;
        private uint clearAirwayHypopneaCounter;
        private uint largeLeakAHCounter;
        private uint flowLimitationCounter;
        /// <summary>
        /// Weight for every accumulator call that takes no duration argument; it keeps its last
        /// value until SetLastConnectionDuration replaces it, so each reading is weighted by
        /// whatever duration was set most recently.
        /// </summary>
        private TimeSpan lastConnectionDuration = TimeSpan.Zero;

        // Humidification settings
        private HumidificationMethod currentHumidificationMethod = HumidificationMethod.Nothing;
        private TimeSpan startOfCurrentHumidification = TimeSpan.Zero;
        /// <summary>
        /// -1 means no setting has been seen yet, which keeps the first humidification period from
        /// being counted as a change of setting.
        /// </summary>
        private int currentHeatedTubeSetting = -1;
        private int currentHumidityLevelSetting = -1;
        private int currentHumidifierSetting = -1;

        // Counters time period for each humidification method type
        private TimeSpan classicHumidificationTotalDuration = TimeSpan.Zero;
        private TimeSpan systemOneHumidificationTotalDuration = TimeSpan.Zero;
        private TimeSpan heatedTubeHumidificationTotalDuration = TimeSpan.Zero;
        private TimeSpan passoverHumidificationTotalDuration = TimeSpan.Zero;
        private TimeSpan disconnectedHumidificationTotalDuration = TimeSpan.Zero;
        private TimeSpan errorHumidificationTotalDuration = TimeSpan.Zero;

        // Humidification settings varying
        private bool heatedTubeSettingVaries;
        private bool humidityLevelSettingVaries;
        private bool humidifierSettingVaries;
        /// <summary>
        /// Sums of setting × seconds for the matching humidification methods, later divided by
        /// those methods' total seconds to give a time-weighted average setting.
        /// </summary>
        private float runningTotalHeatedTubeSetting;
        private float runningTotalHumidityLevelSetting;
        private float runningTotalHumidifierSetting;

        // Simple Compliance stats
        private TimeSpan simpleComplianceStatsTotalDuration = TimeSpan.Zero;

        /// <summary>
        /// Creates the summary for the session's therapy mode and seeds the six humidifier time-at
        /// statistics with zero, so they are present on the summary before any humidification
        /// period has closed.
        /// </summary>
        public DreamStationAutoSVSummaryBuilder(TherapySession session)
        {
            TherapyModes mode = session.TherapyMode;
            this.session = session;

            if (summary == null)
            {
                summary = new DreamstationAutoSVSeriesSummary(mode);
            }
            else
            {
                summary.TherapyMode = mode;
            }

            SetStatistic(TimeAtTypes.Usage_HumidifierAutoTotalTime, TimeSpan.Zero);
            SetStatistic(TimeAtTypes.Usage_HumidifierSystemOneTotalTime, TimeSpan.Zero);
            SetStatistic(TimeAtTypes.Usage_HumidifierHeatedTubeTotalTime, TimeSpan.Zero);
            SetStatistic(TimeAtTypes.Usage_HumidifierPassoverTotalTime, TimeSpan.Zero);
            SetStatistic(TimeAtTypes.Usage_HumidifierDisconnectedTotalTime, TimeSpan.Zero);
            SetStatistic(TimeAtTypes.Usage_HumidifierErrorTotalTime, TimeSpan.Zero);
        }

        /// <summary>
        /// Creates the summary if none exists; otherwise only updates its TherapyMode and keeps the
        /// same summary object along with whatever was already set on it.
        /// </summary>
        public override void SetMode(TherapyModes mode)
        {
            if (summary == null)
            {
                summary = new DreamstationAutoSVSeriesSummary(mode);
            }
            else
            {
                summary.TherapyMode = mode;
            }
        }

        /// <summary>
        /// Has no effect when no summary exists; since the constructor always creates one, calls
        /// made after construction do set the variant.
        /// </summary>
        public override void SetVariant(TherapyModeVariantFlags modeVariant)
        {
            if (summary != null)
            {
                summary.ModeVariant = modeVariant;
            }
        }

        /** START PARSER HELPERS */

        #region Extension point for reading device specific blocks.

        public override void SetStatistic(CounterTypes setting, uint value)
        {
            // Pass-throughs for values that need no accumulation here; they write directly onto
            // the summary.
            summary.SetStatistic(setting, value);
        }

        public override void SetStatistic(MMAPTypes setting, float value)
        {
            summary.SetStatistic(setting, value);
        }

        public override void SetStatistic(TimeAtTypes setting, TimeSpan value)
        {
            summary.SetStatistic(setting, value);
        }

        /// <summary>
        /// Lookups on the summary; the Candidate and IncrementTime methods below treat a null
        /// result as "not yet set".
        /// </summary>
        public CounterStatistic FindStatistic(CounterTypes setting)
        {
            return summary.FindStatistic(setting);
        }

        public MinMaxAvgPctStatistic FindStatistic(MMAPTypes setting)
        {
            return summary.FindStatistic(setting);
        }

        public TimeAtStatistic FindStatistic(TimeAtTypes setting)
        {
            return summary.FindStatistic(setting);
        }

        /// <summary>
        /// Opens a connection span. A second start while a span is already open is ignored, so the
        /// earliest start is kept: starts at 10 min and 12 min followed by an end at 70 min yield
        /// 60 min.
        /// </summary>
        public void SetConnectStart(TimeSpan relativeTime)
        {
            if (!currentlyTrackingConnect)
            {
                currentConnectStart = relativeTime;
            }

            currentlyTrackingConnect = true;
        }

        /// <summary>
        /// Closes the open span, adds it to totalConnectDuration and returns its length. With no
        /// open span it returns zero and adds nothing, so duplicate end calls cannot double-count.
        /// </summary>
        public TimeSpan SetConnectEnd(TimeSpan currentConnectEnd)
        {
            TimeSpan currentConnectDuration = TimeSpan.Zero;

            if (currentlyTrackingConnect)
            {
                currentConnectDuration = (currentConnectEnd - currentConnectStart);
                totalConnectDuration += currentConnectDuration;
                currentConnectStart = TimeSpan.Zero;
            }

            currentlyTrackingConnect = false;
            return currentConnectDuration;
        }

        /** END PARSER HELPERS */

        #endregion Extension point for reading device specific blocks.

        #region Required methods for summary completion.

        /// <summary>
        /// Completes average statistics, index statistics and humidification statistics.
        /// </summary>
        /// <param name="isSuperComplianceCapable"></param>
        /// <returns></returns>
        public DreamstationAutoSVSeriesSummary CompleteSummary(bool isSuperComplianceCapable)
        {
            // The as-cast gives null both when the session data is missing and when it is of
            // another type, and both cases end in the UdfException below.
            DreamstationAutoSVTherapyData therapyData = session.DeviceSpecificTherapySessionData as
                DreamstationAutoSVTherapyData;

            if (therapyData == null)
            {
                throw new UdfException("Unexpected null value of therapy session", UDFParserErrorType.NullParserError);
            }

            // All three units come from one total, so the divisions below agree with each other;
            // for example, 2 h 30 min gives 2.5 hours, 150 minutes and 9000 seconds.
            float totalConnectedHours = (float)totalConnectDuration.TotalHours;
            float totalConnectedMinutes = (float)totalConnectDuration.TotalMinutes;
            float totalConnectedSeconds = (float)totalConnectDuration.TotalSeconds;

            // With no connected time, every average, index and the periodic breathing percentage
            // is skipped, and the time-at zero-fill inside this block doesn't happen either; the
            // guard also keeps every division by totalConnectedSeconds from dividing by zero.
            if (totalConnectedSeconds > 0)
            {
                // Example: EPAP 10 over 3600 s and 12 over 1800 s accumulate 36000 + 21600 =
                // 57600, and 57600 / 5400 s ≈ 10.67.
                summary.SetStatistic(MMAPTypes.Therapy_Pressure_90Pct_AvEPAPP, ninetyPctEPAPAccumulator / totalConnectedSeconds);
                summary.SetStatistic(MMAPTypes.Therapy_Pressure_Avg_AvEPAPP, averageEPAPAccumulator / totalConnectedSeconds);
                summary.SetStatistic(MMAPTypes.Therapy_PressureSupport_90Pct_Ps, ninetyPctPSAccumulator / totalConnectedSeconds);
                summary.SetStatistic(MMAPTypes.Therapy_PressureSupport_Avg_Ps, averagePSAccumulator / totalConnectedSeconds);

                // if we don't have these values, they should be populated with 0s
                TimeSpan? lLValue = summary.GetStatistic(TimeAtTypes.TH_LargeLeak);
                if (!lLValue.HasValue)
                {
                    SetStatistic(TimeAtTypes.TH_LargeLeak, TimeSpan.Zero);
                }

                TimeSpan? caValue = summary.GetStatistic(TimeAtTypes.TH_ClearAirwayApnea);
                if (!caValue.HasValue)
                {
                    SetStatistic(TimeAtTypes.TH_ClearAirwayApnea, TimeSpan.Zero);
                }

                TimeSpan? ohaValue = summary.GetStatistic(TimeAtTypes.TH_ObstructedAirwayApnea);
                if (!ohaValue.HasValue)
                {
                    SetStatistic(TimeAtTypes.TH_ObstructedAirwayApnea, TimeSpan.Zero);
                }

                // Each index gets the raw count and the connected hours, so a session that only
                // produced counters through the Increment methods still gets every index set here.
                summary.SetStatistic(MMAPTypes.Therapy_Index_OA, ComputeIndex(totalConnectedHours, obstructedAirwayApneaCounter));
                summary.SetStatistic(MMAPTypes.Therapy_Index_H, ComputeIndex(totalConnectedHours, obstructedAirwayHypopneaCounter));
                summary.SetStatistic(MMAPTypes.Therapy_Index_CA, ComputeIndex(totalConnectedHours, clearAirwayApneaCounter));
                summary.SetStatistic(MMAPTypes.Therapy_Index_CH, ComputeIndex(totalConnectedHours, clearAirwayHypopneaCounter));
                summary.SetStatistic(MMAPTypes.Therapy_Index_VS2, ComputeIndex(totalConnectedHours, severeSnoreCounter));
                summary.SetStatistic(MMAPTypes.Therapy_Index_LL, ComputeIndex(totalConnectedHours, largeLeakAHCounter));
                summary.SetStatistic(MMAPTypes.Therapy_Index_FL, ComputeIndex(totalConnectedHours, flowLimitationCounter));

                summary.SetStatistic(MMAPTypes.Therapy_Leak_90Pct_EPAPLeak, totalConnectedSeconds == 0 ? 0 : ninetyPctLeakTotalAccumulator / totalConnectedSeconds);
                summary.SetStatistic(MMAPTypes.Therapy_Leak_Avg_EPAPLeak, totalConnectedSeconds == 0 ? 0 : averageLeakAccumulator / totalConnectedSeconds);
                summary.SetStatistic(MMAPTypes.Therapy_Ventilation_Avg_BR, totalConnectedSeconds == 0 ? 0 : averageBreathRateAccumulator / totalConnectedSeconds);
                // Tidal volume, minute ventilation, patient-triggered percentage and unintended
                // leak come from sums weighted by lastConnectionDuration, like the leak and breath
                // rate values above.
                summary.SetStatistic(MMAPTypes.Therapy_Ventilation_Avg_TV, averageTidalVolumeAccumulator / totalConnectedSeconds);
                summary.SetStatistic(MMAPTypes.Therapy_VentilationAdvanced_Avg_MV, averageMinuteVentilationAccumulator / totalConnectedSeconds);
                summary.SetStatistic(MMAPTypes.Therapy_VentilationAdvanced_Avg_Pct_Pt, averagePctPatientTriggeredBreathsAccumulator / totalConnectedSeconds);
                summary.SetStatistic(MMAPTypes.Therapy_Leak_Avg_Unintentional, averageUnintendedLeakAccumulator / totalConnectedSeconds);

                // Periodic breathing time is stored as zero when no increments arrived, so both
                // the time-at value and the percentage below are always defined once there is
                // connected time.
                var periodicBreathingStat = summary.GetStatistic(TimeAtTypes.TH_PeriodicBreathing);
                if (!periodicBreathingStat.HasValue)
                {
                    periodicBreathingStat = new TimeSpan(0);
                    summary.SetStatistic(TimeAtTypes.TH_PeriodicBreathing, periodicBreathingStat.Value);
                }

                float periodicBreathingInMinutes = (float)periodicBreathingStat.Value.TotalMinutes;
                // Example: 30 minutes of periodic breathing in 240 connected minutes gives 30 /
                // 240 × 100 = 12.5.
                float periodicBreathingPercentage = totalConnectedMinutes == 0 ? 0 : (periodicBreathingInMinutes / totalConnectedMinutes) * 100;
                summary.SetStatistic(MMAPTypes.Therapy_VentilationAdvanced_Avg_PeriodicBreathingPct, periodicBreathingPercentage);
            }

            // set time at humidification setting statistics
            summary.SetStatistic(TimeAtTypes.Usage_HumidifierAutoTotalTime, classicHumidificationTotalDuration);
            summary.SetStatistic(TimeAtTypes.Usage_HumidifierSystemOneTotalTime, systemOneHumidificationTotalDuration);
            summary.SetStatistic(TimeAtTypes.Usage_HumidifierHeatedTubeTotalTime, heatedTubeHumidificationTotalDuration);
            summary.SetStatistic(TimeAtTypes.Usage_HumidifierPassoverTotalTime, passoverHumidificationTotalDuration);
            summary.SetStatistic(TimeAtTypes.Usage_HumidifierDisconnectedTotalTime, disconnectedHumidificationTotalDuration);
            summary.SetStatistic(TimeAtTypes.Usage_HumidifierErrorTotalTime, errorHumidificationTotalDuration);

            // set average humidification setting statistics
            if (heatedTubeHumidificationTotalDuration != TimeSpan.Zero)
            {
                // Heated tube and humidity level averages divide by heated-tube time only, because
                // only DynamicHumidifier periods add to those running totals. For example, setting
                // 2 for 3600 s and then 4 for 1800 s gives 14400 / 5400 ≈ 2.67.
                summary.SetStatistic(MMAPTypes.Settings_Humidifier_HeatedTubeSetting_Avg,
                    (runningTotalHeatedTubeSetting / (float)heatedTubeHumidificationTotalDuration.TotalSeconds));
                summary.SetStatistic(MMAPTypes.Settings_Humidifier_HumiditySetting_Avg,
                    (runningTotalHumidityLevelSetting / (float)heatedTubeHumidificationTotalDuration.TotalSeconds));
            }

            // Classic and System One periods share one humidifier-setting running total, so the
            // average divides by their combined time. When both are zero the statistic is not set
            // at all.
            if ((classicHumidificationTotalDuration + systemOneHumidificationTotalDuration) != TimeSpan.Zero)
            {
                summary.SetStatistic(MMAPTypes.Settings_Humidifier_Setting_Avg,
                    (runningTotalHumidifierSetting / (float)(classicHumidificationTotalDuration + systemOneHumidificationTotalDuration).TotalSeconds));
            }

            // The enum value is stored as a counter; it is Nothing when every method total is
            // zero.
            summary.SetStatistic(CounterTypes.DominantHumidificationMethod, (uint)FindDominantHumidificationMethod());
            // Change flags are stored as counters, 1 when the setting changed at least once and 0
            // otherwise.
            summary.SetStatistic(CounterTypes.HeatedTubeTemperatureSettingChanged, heatedTubeSettingVaries ? (uint)1 : 0);
            summary.SetStatistic(CounterTypes.HumidityLevelSettingChanged, humidityLevelSettingVaries ? (uint)1 : 0);
            summary.SetStatistic(CounterTypes.HumidifierSettingChanged, humidifierSettingVaries ? (uint)1 : 0);

            return summary;
        }

        #endregion Required methods for summary completion.

        #region Humidification methods

        /// <summary>
        /// Picks the method with the largest total using a strict greater-than. A tie keeps the
        /// method checked earlier, in the order classic, System One, heated tube, passover,
        /// disconnected, error. If every total is zero the result is Nothing.
        /// </summary>
        private HumidificationMethod FindDominantHumidificationMethod()
        {
            HumidificationMethod dominantHumidifierSetting = HumidificationMethod.Nothing;
            TimeSpan dominantDuration = TimeSpan.Zero;

            if (classicHumidificationTotalDuration > dominantDuration)
            {
                dominantHumidifierSetting = HumidificationMethod.ClassicHumidifier;
                dominantDuration = classicHumidificationTotalDuration;
            }

            if (systemOneHumidificationTotalDuration > dominantDuration)
            {
                dominantHumidifierSetting = HumidificationMethod.SystemOneHumidifier;
                dominantDuration = systemOneHumidificationTotalDuration;
            }

            if (heatedTubeHumidificationTotalDuration > dominantDuration)
            {
                // Heated-tube time is reported as DynamicHumidifier, the same method
                // HumidificationPeriodEnds credits to heatedTubeHumidificationTotalDuration.
                dominantHumidifierSetting = HumidificationMethod.DynamicHumidifier;
                dominantDuration = heatedTubeHumidificationTotalDuration;
            }

            if (passoverHumidificationTotalDuration > dominantDuration)
            {
                dominantHumidifierSetting = HumidificationMethod.PassoverHumidifier;
                dominantDuration = passoverHumidificationTotalDuration;
            }

            if (disconnectedHumidificationTotalDuration > dominantDuration)
            {
                dominantHumidifierSetting = HumidificationMethod.DisconnectedHumidifier;
                dominantDuration = disconnectedHumidificationTotalDuration;
            }

            if (errorHumidificationTotalDuration > dominantDuration)
            {
                dominantHumidifierSetting = HumidificationMethod.ErrorHumidifier;
            }

            return dominantHumidifierSetting;
        }

        #endregion Humidification methods

        #region Average pressure methods

        /// <summary>
        /// Weights the reading by the duration passed in rather than by lastConnectionDuration.
        /// </summary>
        public void AccumulateNinetyPctCPAPPressure(float newNinetyPctPressure, TimeSpan connectionDuration)
        {
            ninetyPctPressureAccumulator += newNinetyPctPressure * (float)connectionDuration.TotalSeconds;
        }

        /// <summary>
        /// Like the method above, it adds a value × seconds product to an accumulator rather than
        /// computing an average itself.
        /// </summary>
        public void ComputeAveragePressure(float newAveragePressure, TimeSpan connectionDuration)
        {
            averagePressureAccumulator += newAveragePressure * (float)connectionDuration.TotalSeconds;
        }

        #endregion Average pressure methods

        #region Humidification settings methods

        /// <summary>
        /// Begins a humidification period. The method and start point are held until
        /// HumidificationPeriodEnds measures from them, and the settings are remembered so a change
        /// can be detected on the next start.
        /// </summary>
        public void HumidificationPeriodStarts(TimeSpan currentHumidificationStartPoint,
            HumidificationMethod humidificationMethod, int heatedTubeSetting, int humidityLevelSetting, int humidifierSetting)
        {
            // initialize the new humidification state
            currentHumidificationMethod = humidificationMethod;
            startOfCurrentHumidification = currentHumidificationStartPoint;

            // keep track of whether settings have changed throughout a session
            switch (humidificationMethod)
            {
                case HumidificationMethod.ClassicHumidifier:
                case HumidificationMethod.SystemOneHumidifier:

                    // The flag latches: once true it stays true. It turns on only when an earlier
                    // setting exists and differs. For example, settings 3, 3, 4 across Classic or
                    // System One starts set it on the third start.
                    humidifierSettingVaries = humidifierSettingVaries
                        || (currentHumidifierSetting != -1
                        && (currentHumidifierSetting != humidifierSetting));
                    currentHumidifierSetting = humidifierSetting;
                    break;

                case HumidificationMethod.DynamicHumidifier:

                    // Heated tube and humidity level are compared independently, so a change in
                    // one does not flag the other.
                    heatedTubeSettingVaries = heatedTubeSettingVaries
                             || (currentHeatedTubeSetting != -1
                             && (currentHeatedTubeSetting != heatedTubeSetting));
                    humidityLevelSettingVaries = humidityLevelSettingVaries
                        || (currentHumidityLevelSetting != -1
                        && (currentHumidityLevelSetting != humidityLevelSetting));

                    currentHeatedTubeSetting = heatedTubeSetting;
                    currentHumidityLevelSetting = humidityLevelSetting;
                    break;

                // Passover, disconnected, error and any other method leave the remembered settings
                // untouched, so a later period compares against the last classic or dynamic
                // setting.
                default:
                    break;
            }
        }

        public void HumidificationPeriodEnds(TimeSpan currentHumidificationEndPoint)
        {
            // Measures from the most recent start and credits the span to the method recorded
            // then. The method and start are not cleared, so each end should pair with its own
            // start.
            TimeSpan humidificationDuration = currentHumidificationEndPoint - startOfCurrentHumidification;

            switch (currentHumidificationMethod)
            {
                case HumidificationMethod.ClassicHumidifier:

                    classicHumidificationTotalDuration += humidificationDuration;
                    // The setting is weighted by seconds; for example, setting 3 held for 7200 s
                    // adds 21600 to the running total.
                    runningTotalHumidifierSetting += (currentHumidifierSetting * (float)humidificationDuration.TotalSeconds);
                    break;

                case HumidificationMethod.SystemOneHumidifier:

                    systemOneHumidificationTotalDuration += humidificationDuration;
                    runningTotalHumidifierSetting += (currentHumidifierSetting * (float)humidificationDuration.TotalSeconds);
                    break;

                case HumidificationMethod.DynamicHumidifier:

                    heatedTubeHumidificationTotalDuration += humidificationDuration;
                    // Both heated-tube settings are weighted by the same span, matching the shared
                    // heated-tube duration used as their divisor in CompleteSummary.
                    runningTotalHeatedTubeSetting += (currentHeatedTubeSetting * (float)humidificationDuration.TotalSeconds);
                    runningTotalHumidityLevelSetting += (currentHumidityLevelSetting * (float)humidificationDuration.TotalSeconds);
                    break;

                // Passover, disconnected and error periods add time only, with no setting weight,
                // so they affect the dominant method but none of the average settings.
                case HumidificationMethod.PassoverHumidifier:

                    passoverHumidificationTotalDuration += humidificationDuration;
                    break;

                case HumidificationMethod.DisconnectedHumidifier:

                    disconnectedHumidificationTotalDuration += humidificationDuration;
                    break;

                case HumidificationMethod.ErrorHumidifier:

                    errorHumidificationTotalDuration += humidificationDuration;
                    break;

                default:
                    break;
            }
        }

        #endregion Humidification settings methods

        #region Counter methods

        public void IncrementSimpleComplianceTotalDuration(TimeSpan currentSimplianceComplianceStatDuration)
        {
            simpleComplianceStatsTotalDuration += currentSimplianceComplianceStatDuration;
        }

        #endregion Counter methods

        #region Day statistics calculations methods

        /// <summary>
        /// Keeps the largest value seen. The first call always stores, because no statistic exists
        /// yet: values 8, 10, 9 leave 10.
        /// </summary>
        public void CandidateForMaxTitratedEpap(float value)
        {
            MinMaxAvgPctStatistic stat = summary.FindStatistic(MMAPTypes.Therapy_Pressure_Max_TitratedEpap);
            if (stat == null || value > stat.StatValue)
            {
                summary.SetStatistic(MMAPTypes.Therapy_Pressure_Max_TitratedEpap, value);
            }
        }

        /// <summary>
        /// Same largest-value rule as the EPAP version, applied to titrated IPAP.
        /// </summary>
        public void CandidateForMaxTitratedIpap(float value)
        {
            MinMaxAvgPctStatistic stat = summary.FindStatistic(MMAPTypes.Therapy_Pressure_Max_TitratedIpap);
            if (stat == null || value > stat.StatValue)
            {
                summary.SetStatistic(MMAPTypes.Therapy_Pressure_Max_TitratedIpap, value);
            }
        }

        #region ASV Day statistics

        /// <summary>
        /// Weights by lastConnectionDuration, unlike the IPAP version below, which takes its
        /// duration as an argument.
        /// </summary>
        public void AccumulateNinetyPctEPAPPressure(float newNinetyPctEPAPPressure)
        {
            ninetyPctEPAPAccumulator += newNinetyPctEPAPPressure * (float)lastConnectionDuration.TotalSeconds;
        }

        public void AccumulateNinetyPctIPAPPressure(float newNinetyPctIPAPPressure, TimeSpan connectionDuration)
        {
            ninetyPctIPAPAccumulator += newNinetyPctIPAPPressure * (float)connectionDuration.TotalSeconds;
        }

        /// <summary>
        /// Adds to the stored time-at value, or stores the value itself when none exists, so
        /// repeated calls sum: 20 s then 15 s give 35 s.
        /// </summary>
        public void IncrementTimeInObstructedAirwayApnea(TimeSpan value)
        {
            var uiStat = summary.FindStatistic(TimeAtTypes.TH_ObstructedAirwayApnea);
            summary.SetStatistic(TimeAtTypes.TH_ObstructedAirwayApnea,
                uiStat == null ? value : uiStat.StatValue + value);
        }

        /// <summary>
        /// The plain uint counters below only add, and are read once when CompleteSummary computes
        /// the indexes.
        /// </summary>
        public void IncrementObstructedAirwayApneaCounter(uint increment)
        {
            obstructedAirwayApneaCounter += increment;
        }

        /// <summary>
        /// This apnea counter is not tracked on a daily level and so it is not aggregated
        /// but it is tracked on the device for therapy sesssions so it needs to be parsed.
        /// </summary>
        /// <param name="increment"></param>
        public void IncrementApneaCounter(uint increment)
        {
            apneaCounter += increment;
        }

        public void IncrementTimeInClearAirwayApnea(TimeSpan value)
        {
            var uiStat = summary.FindStatistic(TimeAtTypes.TH_ClearAirwayApnea);
            summary.SetStatistic(TimeAtTypes.TH_ClearAirwayApnea,
                uiStat == null ? value : uiStat.StatValue + value);
        }

        public void IncrementClearAirwayApneaCounter(uint increment)
        {
            clearAirwayApneaCounter += increment;
        }

        /// <summary>
        /// Summed the same way as the apnea times; CompleteSummary zero-fills this statistic if it
        /// was never incremented and there was connected time.
        /// </summary>
        public void IncrementTimeOfLargeLeak(TimeSpan value)
        {
            var uiStat = summary.FindStatistic(TimeAtTypes.TH_LargeLeak);
            summary.SetStatistic(TimeAtTypes.TH_LargeLeak,
                uiStat == null ? value : uiStat.StatValue + value);
        }

        public void IncrementTimeOfPeriodicBreathing(TimeSpan value)
        {
            var uiStat = summary.FindStatistic(TimeAtTypes.TH_PeriodicBreathing);
            summary.SetStatistic(TimeAtTypes.TH_PeriodicBreathing,
                uiStat == null ? value : uiStat.StatValue + value);
        }

        public void IncrementSevereSnoreCounter(uint increment)
        {
            severeSnoreCounter += increment;
        }

        public void IncrementObstructedAirwayHypopneaCounter(uint increment)
        {
            obstructedAirwayHypopneaCounter += increment;
        }

        public void IncrementClearAirwayHypopneaCounter(uint increment)
        {
            clearAirwayHypopneaCounter += increment;
        }

        public void IncrementLargeLeakAHCounter(uint increment)
        {
            largeLeakAHCounter += increment;
        }

        public void IncrementFlowLimitationCounter(uint increment)
        {
            flowLimitationCounter += increment;
        }

        /// <summary>
        /// Every Accumulate method in this group without a duration argument multiplies by
        /// lastConnectionDuration. A reading given before SetLastConnectionDuration for its
        /// connection is weighted by the previous duration, or by zero at the start.
        /// </summary>
        public void AccumulateNinetyPctTotalLeak(float newNinetyPctLeak)
        {
            ninetyPctLeakTotalAccumulator += newNinetyPctLeak * (float)lastConnectionDuration.TotalSeconds;
        }

        public void AccumulateAverageTotalLeak(float newAverageTotalLeak)
        {
            averageLeakAccumulator += newAverageTotalLeak * (float)lastConnectionDuration.TotalSeconds;
        }

        public void AccumulateAverageBreathRate(float newAverageBreathRate)
        {
            averageBreathRateAccumulator += newAverageBreathRate * (float)lastConnectionDuration.TotalSeconds;
        }

        public void AccumulateAverageTidalVolume(float newAverageTidalVolume)
        {
            averageTidalVolumeAccumulator += newAverageTidalVolume * (float)lastConnectionDuration.TotalSeconds;
        }

        /// <summary>
        /// Same largest-value rule as the titrated maxima, applied to leak.
        /// </summary>
        public void CandidateForMaxLeak(float value)
        {
            MinMaxAvgPctStatistic stat = summary.FindStatistic(MMAPTypes.Therapy_Leak_Max_EPAPLeak);
            if (stat == null || value > stat.StatValue)
            {
                summary.SetStatistic(MMAPTypes.Therapy_Leak_Max_EPAPLeak, value);
            }
        }

        /// <summary>
        /// The uint inputs in this and the next two methods are cast to float and then weighted
        /// like the float readings.
        /// </summary>
        public void AccumulatePctPatientTriggeredBreaths(uint newPctPatientTriggeredBreaths)
        {
            averagePctPatientTriggeredBreathsAccumulator += ((float)newPctPatientTriggeredBreaths) * (float)lastConnectionDuration.TotalSeconds;
        }

        public void AccumulateAverageMinuteVentilation(uint newMinuteVentilation)
        {
            averageMinuteVentilationAccumulator += ((float)newMinuteVentilation) * (float)lastConnectionDuration.TotalSeconds;
        }

        public void AccumulateAverageUnintendedLeak(uint newUnintendedAverageLeak)
        {
            averageUnintendedLeakAccumulator += ((float)newUnintendedAverageLeak) * (float)lastConnectionDuration.TotalSeconds;
        }

        public void AccumulateNinetyPctPS(float newNinetyPctPS)
        {
            ninetyPctPSAccumulator += newNinetyPctPS * (float)lastConnectionDuration.TotalSeconds;
        }

        public void AccumulateAveragePS(float newAveragePS)
        {
            averagePSAccumulator += newAveragePS * (float)lastConnectionDuration.TotalSeconds;
        }

        public void AccumulateAverageEPAP(float newAverageEPAP)
        {
            averageEPAPAccumulator += newAverageEPAP * (float)lastConnectionDuration.TotalSeconds;
        }

        /// <summary>
        /// Call this before each connection's accumulator calls that take no duration; the value
        /// stays until the next call replaces it.
        /// </summary>
        public void SetLastConnectionDuration(TimeSpan duration)
        {
            lastConnectionDuration = duration;
        }

        #endregion ASV Day statistics

        #endregion Day statistics calculations methods
    }
}
