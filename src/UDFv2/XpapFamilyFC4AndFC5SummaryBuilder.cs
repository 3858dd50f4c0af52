/*
 * Builds a therapy-session summary step by step, then finishes it in one pass. Callers open and
 * close connect intervals to total the connected time. They also feed per-interval pressure and
 * leak values weighted by each interval's length, add to event counters and event times, offer
 * candidate minimum and maximum values, and open and close humidification periods. Event times and
 * candidate values go straight into the summary, while counters and weighted sums stay in fields.
 * CompleteSummary then turns the fields into per-hour indexes, time-weighted averages, percentages
 * of connected time and humidification totals, so it must run after all intervals have been fed.
 */
using System;
using CalveLin.TherapyDataContainers;
using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyDataContainers.PTD.Statistics;
using CalveLin.TherapyDataContainers.PTD.Statistics.SessionSummary;
using CalveLin.TherapyDataContainers.DataParsing.Common;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv2
{
    public class XpapFamilyFC4AndFC5SummaryBuilder
    {
        /// <summary>
        /// Receives every statistic and is the object CompleteSummary returns, so repeated
        /// completions hand back this same instance.
        /// </summary>
        private Q60AndTorchAutoSeriesSummary summary;
        private TherapySession session;

        /// <summary>
        /// Start of the open connect interval; only meaningful while currentlyTrackingConnect is
        /// true.
        /// </summary>
        private TimeSpan currentConnectStart;
        /// <summary>
        /// Sum of closed connect intervals only; an interval still open when CompleteSummary runs
        /// adds nothing. This is the denominator for every index and weighted average.
        /// </summary>
        private TimeSpan totalConnectDuration;
        private bool currentlyTrackingConnect;

        /// <summary>
        /// Method and start point of the humidification period now open; HumidificationPeriodEnds
        /// attributes the elapsed time to this method.
        /// </summary>
        private HumidificationMethod currentHumidificationMethod = HumidificationMethod.UNKNOWN;
        private TimeSpan startOfCurrentHumidification = TimeSpan.Zero;
        /// <summary>
        /// The value -1 means no setting has been seen yet, so the first period can never mark a
        /// setting as varying.
        /// </summary>
        private int currentHeatedTubeSetting = -1;
        private int currentHumidityLevelSetting = -1;
        private int currentHumidifierSetting = -1;

        /// <summary>
        /// Each accumulator holds a sum of value times seconds; dividing by total connected seconds
        /// gives a time-weighted mean. For example, 10 for 3600 s plus 12 for 1800 s gives 57600 /
        /// 5400, about 10.67.
        /// </summary>
        private float ninetyPctPressureAccumulator;
        private float averagePressureAccumulator;
        private float ninetyPctEPAPPressureAccumulator;
        private float ninetyPctIPAPPressureAccumulator;
        private float ninetyPctLeakTotalAccumulator;
        private float averageLeakAccumulator;

        /// <summary>
        /// Raw event counts; they become per-hour indexes only in CompleteSummary, never while
        /// events arrive.
        /// </summary>
        private uint obstructedAirwayApneaCounter;
        private uint clearAirwayApneaCounter;
        private uint severeSnoreCounter;
        private uint hypopneaCounter;
        private uint apneaCounter;
        private uint reraCounter;
        private uint flowLimitationCounter;

        /// <summary>
        /// These flags only ever go from false to true; once a setting change is seen it stays
        /// flagged.
        /// </summary>
        private bool heatedTubeSettingVaries;
        private bool humidityLevelSettingVaries;
        private bool humidifierSettingVaries;

        /// <summary>
        /// Setting times seconds, summed over humidification periods and later divided by the
        /// matching method's total time.
        /// </summary>
        private float runningTotalHeatedTubeSetting;
        private float runningTotalHumidityLevelSetting;
        private float runningTotalHumidifierSetting;

        /// <summary>
        /// Total time per humidification method, added to in HumidificationPeriodEnds.
        /// </summary>
        private TimeSpan classicHumidificationTotalDuration = TimeSpan.Zero;
        private TimeSpan systemOneHumidificationTotalDuration = TimeSpan.Zero;
        private TimeSpan heatedTubeHumidificationTotalDuration = TimeSpan.Zero;
        private TimeSpan passoverHumidificationTotalDuration = TimeSpan.Zero;
        private TimeSpan disconnectedHumidificationTotalDuration = TimeSpan.Zero;
        private TimeSpan errorHumidificationTotalDuration = TimeSpan.Zero;

        /// <summary>
        /// Takes the therapy mode from the session and seeds all six humidification totals at zero,
        /// so they exist even if no period ever ends; CompleteSummary overwrites them with the real
        /// totals.
        /// </summary>
        public XpapFamilyFC4AndFC5SummaryBuilder(TherapySession session)
        {
            TherapyModes tMode = session.TherapyMode;

            this.session = session;
            if (this.summary == null)
            {
                this.summary = new Q60AndTorchAutoSeriesSummary(tMode);
            }
            else
            {
                this.summary.TherapyMode = tMode;
            }

            SetStatistic(TimeAtTypes.HUMIDIFICATION_CLASSIC_TOTAL_TIME, TimeSpan.Zero);
            SetStatistic(TimeAtTypes.HUMIDIFICATION_SYSTEM_ONE_TOTAL_TIME, TimeSpan.Zero);
            SetStatistic(TimeAtTypes.HUMIDIFICATION_HEATED_TUBE_TOTAL_TIME, TimeSpan.Zero);
            SetStatistic(TimeAtTypes.HUMIDIFICATION_PASSOVER_TOTAL_TIME, TimeSpan.Zero);
            SetStatistic(TimeAtTypes.HUMIDIFICATION_DISCONNECTED_TOTAL_TIME, TimeSpan.Zero);
            SetStatistic(TimeAtTypes.HUMIDIFICATION_ERROR_TOTAL_TIME, TimeSpan.Zero);
        }

        /// <summary>
        /// Changes the mode on the summary; CompleteSummary reads it to choose between
        /// single-pressure and EPAP/IPAP averages.
        /// </summary>
        public void SetMode(TherapyModes mode)
        {
            if (this.summary == null)
            {
                this.summary = new Q60AndTorchAutoSeriesSummary(mode);
            }
            else
            {
                this.summary.TherapyMode = mode;
            }
        }

        /// <summary>
        /// These overloads forward directly to the summary, so values set here take effect at once
        /// and may be overwritten later by CompleteSummary.
        /// </summary>
        public void SetStatistic(CounterTypes setting, uint value)
        {
            this.summary.SetStatistic(setting, value);
        }

        public void SetStatistic(MMAPTypes setting, float value)
        {
            this.summary.SetStatistic(setting, value);
        }

        public void SetStatistic(TimeAtTypes setting, TimeSpan value)
        {
            this.summary.SetStatistic(setting, value);
        }

        public CounterStatistic FindStatistic(CounterTypes setting)
        {
            return this.summary.FindStatistic(setting);
        }

        public MinMaxAvgPctStatistic FindStatistic(MMAPTypes setting)
        {
            return this.summary.FindStatistic(setting);
        }

        public TimeAtStatistic FindStatistic(TimeAtTypes setting)
        {
            return this.summary.FindStatistic(setting);
        }

        /// <summary>
        /// A start while an interval is already open keeps the earlier start time, so repeated
        /// starts do not shorten the interval.
        /// </summary>
        public void SetConnectStart(TimeSpan relativeTime)
        {
            if (!this.currentlyTrackingConnect)
            {
                this.currentConnectStart = relativeTime;
            }

            this.currentlyTrackingConnect = true;
        }

        /// <summary>
        /// Closes the open interval and returns its length, or zero when none was open. For
        /// example, a start at 00:10:00 and an end at 00:40:00 returns 30 minutes and adds them to
        /// the total.
        /// </summary>
        public TimeSpan SetConnectEnd(TimeSpan currentConnectEnd)
        {
            TimeSpan currentConnectDuration = TimeSpan.Zero;
            if (this.currentlyTrackingConnect)
            {
                currentConnectDuration = currentConnectEnd - this.currentConnectStart;
                this.totalConnectDuration += currentConnectDuration;
                this.currentConnectStart = TimeSpan.Zero;
            }
            this.currentlyTrackingConnect = false;

            return currentConnectDuration;
        }

        /// <summary>
        /// Turns the accumulated fields into summary statistics. It requires the session's
        /// device-specific data to be of the expected type and throws UdfException otherwise. fcv
        /// equal to 4 together with isSuperComplianceCapable enables the widest set of statistics.
        /// </summary>
        public Q60AndTorchAutoSeriesSummary CompleteSummary(byte fcv, bool isSuperComplianceCapable)
        {
            Q60SeriesTorchAutoAndEncoreConnectTherapyData q60Data = this.session.DeviceSpecificTherapySessionData as Q60SeriesTorchAutoAndEncoreConnectTherapyData;
            if (q60Data == null)
            {
                throw new UdfException("Unexpected null value of QSeriesTherapySession", UDFParserErrorType.INVALID_PARSER_OPERATION);
            }

            // Gives the same total in three units: hours for event indexes, minutes for breathing
            // percentages and seconds for weighted averages.
            float totalConnectHours = (float)this.totalConnectDuration.TotalHours;
            float totalConnectMinutes = (float)this.totalConnectDuration.TotalMinutes;
            float totalConnectSeconds = (float)this.totalConnectDuration.TotalSeconds;

            // Adds apnea and hypopnea indexes when fcv 4 comes with the capability flag, or when
            // the device data reports AHI logging.
            if (((fcv == 4) && isSuperComplianceCapable) || q60Data.AHILoggingSupported)
            {
                // Limited-functionality devices get only the general apnea index, while others get
                // the obstructed-airway index.
                if (q60Data.HasLimitedFunctionality)
                {
                    this.summary.SetStatistic(MMAPTypes.APNEA_INDEX, ComputeIndex(totalConnectHours, this.apneaCounter));
                }
                else
                {
                    // Stores a zero obstructed-apnea time when no event time was ever added, so
                    // the statistic is present next to its index.
                    TimeSpan? duration = this.summary.GetStatistic(TimeAtTypes.OBSTRUCTED_AIRWAY_APNEA);
                    if (duration == null)
                    {
                        this.SetStatistic(TimeAtTypes.OBSTRUCTED_AIRWAY_APNEA, TimeSpan.Zero);
                    }
                    this.summary.SetStatistic(MMAPTypes.OBSTRUCTED_AIRWAY_APNEA_INDEX, ComputeIndex(totalConnectHours, this.obstructedAirwayApneaCounter));
                }
                this.summary.SetStatistic(MMAPTypes.HYPOPNEA_INDEX, ComputeIndex(totalConnectHours, this.hypopneaCounter));
            }

            // Clear-airway, severe-snore, RERA and flow-limitation indexes are produced only for
            // fcv 4 with the capability flag.
            if ((fcv == 4) && isSuperComplianceCapable)
            {
                TimeSpan? duration = this.summary.GetStatistic(TimeAtTypes.CLEAR_AIRWAY_APNEA);
                if (duration == null)
                {
                    this.SetStatistic(TimeAtTypes.CLEAR_AIRWAY_APNEA, TimeSpan.Zero);
                }
                this.summary.SetStatistic(MMAPTypes.CLEAR_AIRWAY_APNEA_INDEX, ComputeIndex(totalConnectHours, this.clearAirwayApneaCounter));
                this.summary.SetStatistic(MMAPTypes.SEVERE_SNORE_INDEX, ComputeIndex(totalConnectHours, this.severeSnoreCounter));
                this.summary.SetStatistic(MMAPTypes.RERA_INDEX, ComputeIndex(totalConnectHours, this.reraCounter));
                this.summary.SetStatistic(MMAPTypes.FLOW_LIMITATION_INDEX, ComputeIndex(totalConnectHours, this.flowLimitationCounter));
            }

            // The mode chooses single pressure or EPAP/IPAP averages; other modes get neither.
            // Zero connected seconds yields 0 rather than a float division by zero.
            if (TherapyModeUtilities.IsAutoCPAPMode(summary.TherapyMode) ||
                TherapyModeUtilities.IsAutoTrialMode(summary.TherapyMode, session.TherapyModeVariant) ||
                session.TherapyMode == TherapyModes.A_CHOICE_STANDARD)
            {
                this.summary.SetStatistic(MMAPTypes.PRESSURE_PERCENTILE, totalConnectSeconds == 0 ? 0.0f : this.ninetyPctPressureAccumulator / totalConnectSeconds);
                this.summary.SetStatistic(MMAPTypes.PRESSURE, totalConnectSeconds == 0 ? 0.0f : this.averagePressureAccumulator / totalConnectSeconds);
            }
            else if (TherapyModeUtilities.IsAutoBiPAPMode(summary.TherapyMode))
            {
                this.summary.SetStatistic(MMAPTypes.EPAP_PRESSURE_PERCENTILE, totalConnectSeconds == 0 ? 0.0f : this.ninetyPctEPAPPressureAccumulator / totalConnectSeconds);
                this.summary.SetStatistic(MMAPTypes.IPAP_PRESSURE_PERCENTILE, totalConnectSeconds == 0 ? 0.0f : this.ninetyPctIPAPPressureAccumulator / totalConnectSeconds);
            }

            // Leak averages follow the same gate pattern, using the device's leak-logging flag
            // instead of its AHI-logging flag.
            if (((fcv == 4) && isSuperComplianceCapable) || q60Data.LeakLoggingSupported)
            {
                TimeSpan? duration = this.summary.GetStatistic(TimeAtTypes.LARGE_LEAK);
                if (duration == null)
                {
                    this.SetStatistic(TimeAtTypes.LARGE_LEAK, TimeSpan.Zero);
                }
                this.summary.SetStatistic(MMAPTypes.LEAK_PERCENTILE, totalConnectSeconds == 0 ? 0.0f : this.ninetyPctLeakTotalAccumulator / totalConnectSeconds);
                this.summary.SetStatistic(MMAPTypes.LEAK, totalConnectSeconds == 0 ? 0.0f : this.averageLeakAccumulator / totalConnectSeconds);
            }

            if ((fcv == 4) && isSuperComplianceCapable)
            {
                // A missing periodic-breathing time is stored as zero so the percentage below can
                // still be computed.
                TimeSpan? periodicBreathingDuration = this.summary.GetStatistic(TimeAtTypes.PERIODIC_BREATHING);
                if (periodicBreathingDuration == null)
                {
                    periodicBreathingDuration = TimeSpan.Zero;
                    this.summary.SetStatistic(TimeAtTypes.PERIODIC_BREATHING, periodicBreathingDuration.Value);
                }
                float periodicBreathingDurationMinutes = (float)periodicBreathingDuration.Value.TotalMinutes;
                // This is the share of connected time as a percentage: 45 minutes of periodic
                // breathing in 450 connected minutes gives 10.
                this.summary.SetStatistic(MMAPTypes.PERIODIC_BREATHING_INDEX, totalConnectMinutes == 0 ? 0.0f : (periodicBreathingDurationMinutes / totalConnectMinutes) * 100);

                TimeSpan? variableBreathingDuration = this.summary.GetStatistic(TimeAtTypes.VARIABLE_BREATHING);
                if (variableBreathingDuration == null)
                {
                    variableBreathingDuration = TimeSpan.Zero;
                    this.summary.SetStatistic(TimeAtTypes.VARIABLE_BREATHING, variableBreathingDuration.Value);
                }
                float variableBreathingDurationMinutes = (float)variableBreathingDuration.Value.TotalMinutes;
                this.summary.SetStatistic(MMAPTypes.VARIABLE_BREATHING_INDEX, totalConnectMinutes == 0 ? 0.0f : (variableBreathingDurationMinutes / totalConnectMinutes) * 100);
            }
            
            // Replaces the zero seeds written by the constructor with the real per-method totals.
            this.summary.SetStatistic(TimeAtTypes.HUMIDIFICATION_CLASSIC_TOTAL_TIME, this.classicHumidificationTotalDuration);
            this.summary.SetStatistic(TimeAtTypes.HUMIDIFICATION_SYSTEM_ONE_TOTAL_TIME, this.systemOneHumidificationTotalDuration);
            this.summary.SetStatistic(TimeAtTypes.HUMIDIFICATION_HEATED_TUBE_TOTAL_TIME, this.heatedTubeHumidificationTotalDuration);
            this.summary.SetStatistic(TimeAtTypes.HUMIDIFICATION_PASSOVER_TOTAL_TIME, this.passoverHumidificationTotalDuration);
            this.summary.SetStatistic(TimeAtTypes.HUMIDIFICATION_DISCONNECTED_TOTAL_TIME, this.disconnectedHumidificationTotalDuration);
            this.summary.SetStatistic(TimeAtTypes.HUMIDIFICATION_ERROR_TOTAL_TIME, this.errorHumidificationTotalDuration);

            // Heated-tube averages are divided by heated-tube time only and are skipped when it is
            // zero, so these statistics stay unset. For example, setting 3 for one hour and 5 for
            // one hour gives (10800 + 18000) / 7200 = 4.
            if (this.heatedTubeHumidificationTotalDuration != TimeSpan.Zero)
            {
                this.summary.SetStatistic(MMAPTypes.AVERAGE_HEATED_TUBE_TEMPERATURE, this.runningTotalHeatedTubeSetting / (float)this.heatedTubeHumidificationTotalDuration.TotalSeconds);
                this.summary.SetStatistic(MMAPTypes.AVERAGE_SYSTEM_ONE_LEVEL, this.runningTotalHumidityLevelSetting / (float)this.heatedTubeHumidificationTotalDuration.TotalSeconds);
            }

            // Classic and system-one periods share one running total, so their average is taken
            // over their combined time.
            if ((this.classicHumidificationTotalDuration + this.systemOneHumidificationTotalDuration) != TimeSpan.Zero)
            {
                this.summary.SetStatistic(MMAPTypes.AVERAGE_HUMIDIFIER_TEMPERATURE, this.runningTotalHumidifierSetting / (float)(this.classicHumidificationTotalDuration + this.systemOneHumidificationTotalDuration).TotalSeconds);
            }

            // Stores the longest-used method as its numeric enum value.
            this.summary.SetStatistic(CounterTypes.HUMIDIFICATION_METHOD, (UInt32)this.FindDominantHumidificationMethod());

            // Each flag is stored as 1 or 0 in a counter statistic.
            this.summary.SetStatistic(CounterTypes.HUMIDIFICATION_CLASSIC_TEMP_SETTING_VARIES, (uint)(this.heatedTubeSettingVaries ? 1 : 0));
            this.summary.SetStatistic(CounterTypes.HUMIDIFICATION_SYSTEM_ONE_SETTING_VARIES, (uint)(this.humidityLevelSettingVaries ? 1 : 0));
            this.summary.SetStatistic(CounterTypes.HUMIDIFICATION_SYSTEM_ONE_TEMP_SETTING_VARIES, (uint)(this.humidifierSettingVaries ? 1 : 0));

            return this.summary;
        }

        /// <summary>
        /// Events per connected hour; 14 events over 7 hours gives 2. Zero hours returns 0 instead
        /// of dividing.
        /// </summary>
        private static float ComputeIndex(float totalHours, uint counter)
        {
            if (totalHours == 0.0f)
            {
                return 0.0f;
            }

            return (float)counter / totalHours;
        }

        /// <summary>
        /// Picks the method with the longest total. Comparisons are strict, so a tie keeps the
        /// earlier method in the order classic, system one, heated tube, passover, disconnected,
        /// error. When every total is zero the result is UNKNOWN.
        /// </summary>
        private HumidificationMethod FindDominantHumidificationMethod()
        {
            HumidificationMethod dominantMethod = HumidificationMethod.UNKNOWN;
            TimeSpan maxDuration = TimeSpan.Zero;

            if (this.classicHumidificationTotalDuration > maxDuration)
            {
                dominantMethod = HumidificationMethod.CLASSIC;
                maxDuration = this.classicHumidificationTotalDuration;
            }

            if (this.systemOneHumidificationTotalDuration > maxDuration)
            {
                dominantMethod = HumidificationMethod.SYSTEM_ONE;
                maxDuration = this.systemOneHumidificationTotalDuration;
            }

            if (this.heatedTubeHumidificationTotalDuration > maxDuration)
            {
                dominantMethod = HumidificationMethod.HEATED_TUBE;
                maxDuration = this.heatedTubeHumidificationTotalDuration;
            }

            if (this.passoverHumidificationTotalDuration > maxDuration)
            {
                dominantMethod = HumidificationMethod.PASSOVER;
                maxDuration = this.passoverHumidificationTotalDuration;
            }

            if (this.disconnectedHumidificationTotalDuration > maxDuration)
            {
                dominantMethod = HumidificationMethod.DISCONNECTED;
                maxDuration = this.disconnectedHumidificationTotalDuration;
            }

            if (this.errorHumidificationTotalDuration > maxDuration)
            {
                dominantMethod = HumidificationMethod.ERROR;
            }

            return dominantMethod;
        }

        /// <summary>
        /// Overwrites without comparing, so the last value offered is the one kept.
        /// </summary>
        public void CandidateForLastCpap(float value)
        {
            this.summary.SetStatistic(MMAPTypes.LAST_PRESSURE_VALUE, value);
        }

        /// <summary>
        /// Keeps the smallest value offered; when no minimum is stored yet, the first value is
        /// accepted.
        /// </summary>
        public void CandidateForMinTitratedCpap(float value)
        {
            MinMaxAvgPctStatistic statistic = this.summary.FindStatistic(MMAPTypes.MIN_PRESSURE);

            if (statistic == null || (value < statistic.StatValue))
            {
                this.summary.SetStatistic(MMAPTypes.MIN_PRESSURE, value);
            }
        }

        /// <summary>
        /// Keeps the largest value offered; when no maximum is stored yet, the first value is
        /// accepted.
        /// </summary>
        public void CandidateForMaxTitratedCpap(float value)
        {
            MinMaxAvgPctStatistic statistic = this.summary.FindStatistic(MMAPTypes.MAX_PRESSURE);

            if (statistic == null || (value > statistic.StatValue))
            {
                this.summary.SetStatistic(MMAPTypes.MAX_PRESSURE, value);
            }
        }

        /// <summary>
        /// Adds pressure times interval seconds; CompleteSummary divides the sum by total connected
        /// seconds.
        /// </summary>
        public void AccumulateNinetyPctCPAPPressure(float newNinetyPctPressure, TimeSpan connectionDuration)
        {
            this.ninetyPctPressureAccumulator += newNinetyPctPressure * (float)connectionDuration.TotalSeconds;
        }

        /// <summary>
        /// Only adds to the weighted sum; the average itself is produced in CompleteSummary.
        /// </summary>
        public void ComputeAveragePressure(float newAveragePressure, TimeSpan connectionDuration)
        {
            this.averagePressureAccumulator += newAveragePressure * (float)connectionDuration.TotalSeconds;
        }

        /// <summary>
        /// Records the method and start point, and checks the new settings against the previous
        /// ones to update the varies flags. It does not close an earlier period, so
        /// HumidificationPeriodEnds must be called before the next start or the earlier time is
        /// never counted.
        /// </summary>
        public void HumidificationPeriodStarts(TimeSpan currentHumidificationStartPoint, HumidificationMethod humidificationMethod, int heatedTubeSetting, int humidityLevelSetting, int humidifierSetting)
        {
            this.currentHumidificationMethod = humidificationMethod;
            this.startOfCurrentHumidification = currentHumidificationStartPoint;

            switch (humidificationMethod)
            {
                case HumidificationMethod.HEATED_TUBE:
                    // For example, a previous value of 3 and a new value of 4 sets the flag, while
                    // a previous value of -1 leaves it unchanged.
                    this.heatedTubeSettingVaries = this.heatedTubeSettingVaries
                        || (this.currentHeatedTubeSetting != -1 && this.currentHeatedTubeSetting != heatedTubeSetting);
                    this.humidityLevelSettingVaries = this.humidityLevelSettingVaries
                        || (this.currentHumidityLevelSetting != -1 && this.currentHumidityLevelSetting != humidityLevelSetting);

                    this.currentHeatedTubeSetting = heatedTubeSetting;
                    this.currentHumidityLevelSetting = humidityLevelSetting;
                    break;

                // Classic and system-one share one stored setting, so a switch between them with
                // different values also counts as a change.
                case HumidificationMethod.CLASSIC:
                case HumidificationMethod.SYSTEM_ONE:
                    this.humidifierSettingVaries = this.humidifierSettingVaries
                        || (this.currentHumidifierSetting != -1 && this.currentHumidifierSetting != humidifierSetting);

                    this.currentHumidifierSetting = humidifierSetting;
                    break;
            }
        }

        /// <summary>
        /// Adds the time since the last start to the current method's total. Methods with no case
        /// here, such as UNKNOWN, add no time anywhere.
        /// </summary>
        public void HumidificationPeriodEnds(TimeSpan currentHumidificationEndPoint)
        {
            TimeSpan currentHumidificationDuration = currentHumidificationEndPoint - this.startOfCurrentHumidification;

            switch (this.currentHumidificationMethod)
            {
                case HumidificationMethod.CLASSIC:
                    this.classicHumidificationTotalDuration += currentHumidificationDuration;
                    // Weights by the setting stored when the period started, not by any value
                    // current at the end.
                    this.runningTotalHumidifierSetting += this.currentHumidifierSetting * (float)currentHumidificationDuration.TotalSeconds;
                    break;

                case HumidificationMethod.SYSTEM_ONE:
                    this.systemOneHumidificationTotalDuration += currentHumidificationDuration;
                    this.runningTotalHumidifierSetting += this.currentHumidifierSetting * (float)currentHumidificationDuration.TotalSeconds;
                    break;

                case HumidificationMethod.HEATED_TUBE:
                    this.heatedTubeHumidificationTotalDuration += currentHumidificationDuration;
                    this.runningTotalHeatedTubeSetting += this.currentHeatedTubeSetting * (float)currentHumidificationDuration.TotalSeconds;
                    this.runningTotalHumidityLevelSetting += this.currentHumidityLevelSetting * (float)currentHumidificationDuration.TotalSeconds;
                    break;

                case HumidificationMethod.PASSOVER:
                    this.passoverHumidificationTotalDuration += currentHumidificationDuration;
                    break;

                case HumidificationMethod.DISCONNECTED:
                    this.disconnectedHumidificationTotalDuration += currentHumidificationDuration;
                    break;

                case HumidificationMethod.ERROR:
                    this.errorHumidificationTotalDuration += currentHumidificationDuration;
                    break;
            }
        }

        /// <summary>
        /// Keeps the largest EPAP value offered; the first value is accepted when none is stored.
        /// </summary>
        public void CandidateForMaxTitratedEpap(float value)
        {
            MinMaxAvgPctStatistic statistic = this.summary.FindStatistic(MMAPTypes.MAX_EPAP_PRESSURE);

            if (statistic == null || (value > statistic.StatValue))
            {
                this.summary.SetStatistic(MMAPTypes.MAX_EPAP_PRESSURE, value);
            }
        }

        /// <summary>
        /// Keeps the largest IPAP value offered; the first value is accepted when none is stored.
        /// </summary>
        public void CandidateForMaxTitratedIpap(float value)
        {
            MinMaxAvgPctStatistic statistic = this.summary.FindStatistic(MMAPTypes.MAX_IPAP_PRESSURE);

            if (statistic == null || (value > statistic.StatValue))
            {
                this.summary.SetStatistic(MMAPTypes.MAX_IPAP_PRESSURE, value);
            }
        }

        /// <summary>
        /// Time-weighted sum for the EPAP average used in auto BiPAP modes.
        /// </summary>
        public void AccumulateNinetyPctEPAPPressure(float newNinetyPctEPAPPressure, TimeSpan connectionDuration)
        {
            this.ninetyPctEPAPPressureAccumulator += newNinetyPctEPAPPressure * (float)connectionDuration.TotalSeconds;
        }

        public void AccumulateNinetyPctIPAPPressure(float newNinetyPctIPAPPressure, TimeSpan connectionDuration)
        {
            this.ninetyPctIPAPPressureAccumulator += newNinetyPctIPAPPressure * (float)connectionDuration.TotalSeconds;
        }

        /// <summary>
        /// Adds to the time already in the summary, or starts from the given value when the
        /// statistic does not exist yet.
        /// </summary>
        public void IncrementTimeInObstructedAirwayApnea(TimeSpan value)
        {
            TimeAtStatistic statistic = this.summary.FindStatistic(TimeAtTypes.OBSTRUCTED_AIRWAY_APNEA);
            this.summary.SetStatistic(TimeAtTypes.OBSTRUCTED_AIRWAY_APNEA, (statistic == null) ? value : (statistic.StatValue + value));
        }

        /// <summary>
        /// Only counts here; the per-hour index is computed in CompleteSummary.
        /// </summary>
        public void IncrementObstructedAirwayApneaCounter(UInt32 increment)
        {
            this.obstructedAirwayApneaCounter += increment;
        }

        public void IncrementTimeInClearAirwayApnea(TimeSpan value)
        {
            TimeAtStatistic statistic = this.summary.FindStatistic(TimeAtTypes.CLEAR_AIRWAY_APNEA);
            this.summary.SetStatistic(TimeAtTypes.CLEAR_AIRWAY_APNEA, (statistic == null) ? value : (statistic.StatValue + value));
        }

        public void IncrementClearAirwayApneaCounter(UInt32 increment)
        {
            this.clearAirwayApneaCounter += increment;
        }

        /// <summary>
        /// Summed time that CompleteSummary turns into a percentage of connected minutes.
        /// </summary>
        public void IncrementTimeOfVariableBreathing(TimeSpan value)
        {
            TimeAtStatistic statistic = this.summary.FindStatistic(TimeAtTypes.VARIABLE_BREATHING);
            this.summary.SetStatistic(TimeAtTypes.VARIABLE_BREATHING, (statistic == null) ? value : (statistic.StatValue + value));
        }

        /// <summary>
        /// Summed large-leak time; CompleteSummary stores zero instead when nothing was added and
        /// leak statistics apply.
        /// </summary>
        public void IncrementTimeOfLargeLeak(TimeSpan value)
        {
            TimeAtStatistic statistic = this.summary.FindStatistic(TimeAtTypes.LARGE_LEAK);
            this.summary.SetStatistic(TimeAtTypes.LARGE_LEAK, (statistic == null) ? value : (statistic.StatValue + value));
        }

        public void IncrementTimeOfPeriodicBreathing(TimeSpan value)
        {
            TimeAtStatistic statistic = this.summary.FindStatistic(TimeAtTypes.PERIODIC_BREATHING);
            this.summary.SetStatistic(TimeAtTypes.PERIODIC_BREATHING, (statistic == null) ? value : (statistic.StatValue + value));
        }

        public void IncrementSevereSnoreCounter(UInt32 increment)
        {
            this.severeSnoreCounter += increment;
        }

        public void IncrementApneaCounter(UInt32 increment)
        {
            this.apneaCounter += increment;
        }

        public void IncrementHypopneaCounter(UInt32 increment)
        {
            this.hypopneaCounter += increment;
        }

        public void IncrementReraCounter(UInt32 increment)
        {
            this.reraCounter += increment;
        }

        public void IncrementFlowLimitationCounter(UInt32 increment)
        {
            this.flowLimitationCounter += increment;
        }

        /// <summary>
        /// Leak times interval seconds, later divided by total connected seconds.
        /// </summary>
        public void AccumulateNinetyPctTotalLeak(float newNinetyPctLeak, TimeSpan connectionDuration)
        {
            this.ninetyPctLeakTotalAccumulator += newNinetyPctLeak * (float)connectionDuration.TotalSeconds;
        }

        public void AccumulateAverageTotalLeak(float newAverageTotalLeak, TimeSpan connectionDuration)
        {
            this.averageLeakAccumulator += newAverageTotalLeak * (float)connectionDuration.TotalSeconds;
        }

        /// <summary>
        /// Keeps the largest leak value offered; the first value is accepted when none is stored.
        /// </summary>
        public void CandidateForMaxLeak(float value)
        {
            MinMaxAvgPctStatistic statistic = this.summary.FindStatistic(MMAPTypes.MAX_LEAK);

            if (statistic == null || (value > statistic.StatValue))
            {
                this.summary.SetStatistic(MMAPTypes.MAX_LEAK, value);
            }
        }
    } //end class XpapFamilyFC4AndFC5SummaryBuilder
}//end namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv2
