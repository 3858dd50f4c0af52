/*
 * Builds one therapy session's statistics summary as a decoder reports events, then finishes it in
 * one final pass. Callers push event counters, time-weighted values (each value multiplied by the
 * seconds in lastConnectionDuration), candidate minimum and maximum pressures and leaks,
 * humidification start and end points, and connect start and end times. Some values go straight
 * into the wrapped summary; others wait in private fields until CompleteSummary.
 * SetLastConnectionDuration must come before the Accumulate methods and
 * IncrementSimpleComplianceTotalDuration, because they all weight by that value. CompleteSummary
 * turns the sums into per-hour indices, time-weighted averages and percentages, then adds the
 * humidification averages and the dominant humidification method.
 */
using System;
using NX = CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyDataContainers;
using CalveLin.TherapyDataContainers.DataParsing.Common;
using CalveLin.TherapyDataContainers.Exception;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv3
{
    /// <summary>
    /// Holds the summary plus running totals that persist across calls, so each instance gathers
    /// data for one summary and its fields are never reset.
    /// </summary>
    public class XpapFamilyFC6SummaryBuilder
    {
        /// <summary>
        /// The constructor always assigns this, so every method except SetVariant uses it without a
        /// null check.
        /// </summary>
        private NX.Statistics.SessionSummary.NirvanaSeriesSummary summary = null;
        /// <summary>
        /// Read only in CompleteSummary, for its device-specific therapy data.
        /// </summary>
        NX.TherapySession session;

        /// <summary>
        /// Reads session.TherapyMode first, so a null session fails here. The six humidification
        /// durations are seeded with zero so they exist even when no humidification event arrives.
        /// </summary>
        public XpapFamilyFC6SummaryBuilder(NX.TherapySession session)
        {
            TherapyModes mode = session.TherapyMode;

            this.session = session;

            #region Intialize the summary object:
            // The field initializer leaves summary null at this point, so a new summary is created
            // with the session's mode.
            if (summary == null)
                summary = new NX.Statistics.SessionSummary.NirvanaSeriesSummary(mode);
            else
                summary.TherapyMode = mode;
            #endregion

            #region initialize humidification durations
            SetStatistic(NX.TimeAtTypes.ClassicHumidificationTotalDuration, TimeSpan.Zero);
            SetStatistic(NX.TimeAtTypes.SystemOneHumidificationTotalDuration, TimeSpan.Zero);
            SetStatistic(NX.TimeAtTypes.HeatedTubeHumidificationTotalDuration, TimeSpan.Zero);
            SetStatistic(NX.TimeAtTypes.PassoverHumidificationTotalDuration, TimeSpan.Zero);
            SetStatistic(NX.TimeAtTypes.DisconnectedHumidificationTotalDuration, TimeSpan.Zero);
            SetStatistic(NX.TimeAtTypes.ErrorHumidificationTotalDuration, TimeSpan.Zero);
            #endregion
        }

        /// <summary>
        /// CompleteSummary reads the mode stored here to choose between the CPAP and BiPAP pressure
        /// statistics, so the last mode set before completion decides the branch.
        /// </summary>
        public void SetMode(TherapyModes mode)
        {
            if (summary == null)
                summary = new NX.Statistics.SessionSummary.NirvanaSeriesSummary(mode);
            else
                summary.TherapyMode = mode;
        }

        /// <summary>
        /// Ignored while no summary exists. The variant is consulted by IsAutoTrialMode in
        /// CompleteSummary.
        /// </summary>
        public void SetVariant(TherapyModeVariantFlags modeVariant)
        {
            if (summary != null)
                summary.ModeVariant = modeVariant;
        }

        /// <summary>
        /// The three SetStatistic overloads pass the value straight to the summary, and the typed
        /// key selects the overload.
        /// </summary>
        public void SetStatistic(NX.CounterTypes setting, uint value)
        {
            summary.SetStatistic(setting, value);
        }

        public void SetStatistic(NX.MMAPTypes setting, float value)
        {
            summary.SetStatistic(setting, value);
        }
        
        public void SetStatistic(NX.TimeAtTypes setting, TimeSpan value)
        {
            summary.SetStatistic(setting, value);
        }

        /// <summary>
        /// The Candidate methods in this class treat a null result from these lookups as no stored
        /// value.
        /// </summary>
        public NX.Statistics.CounterStatistic FindStatistic(NX.CounterTypes setting)
        {
            return summary.FindStatistic(setting);
        }

        public NX.Statistics.MinMaxAvgPctStatistic FindStatistic(NX.MMAPTypes setting)
        {
            return summary.FindStatistic(setting);
        }

        public NX.Statistics.TimeAtStatistic FindStatistic(NX.TimeAtTypes setting)
        {
            return summary.FindStatistic(setting);
        }


        /// <summary>
        /// Start of the open connect interval. It is meaningful only while currentlyTrackingConnect
        /// is true.
        /// </summary>
        TimeSpan currentConnectStart;
        /// <summary>
        /// Sum of every closed connect interval. CompleteSummary uses it as the hours, minutes and
        /// seconds denominator in the supercompliance branch.
        /// </summary>
        TimeSpan totalConnectDuration;

        bool currentlyTrackingConnect;

        /// <summary>
        /// Chooses the simple-compliance branch of CompleteSummary when the device is not
        /// supercompliance capable.
        /// </summary>
        bool hasSimpleComplianceStats = false;

        /// <summary>
        /// A start while an interval is already open keeps the earlier start. Example: starts at 10
        /// s and 20 s, then an end at 50 s, give a 40 s interval.
        /// </summary>
        public void SetConnectStart(TimeSpan relativeTime)
        {
            if (!currentlyTrackingConnect)
                currentConnectStart = relativeTime;

            currentlyTrackingConnect = true;
        }

        /// <summary>
        /// Closes the open interval, adds its length to the total and returns that length. With no
        /// open interval it adds nothing and returns zero. Example: start 00:01:00 and end 00:05:30
        /// return 4 min 30 s.
        /// </summary>
        public TimeSpan SetConnectEnd(TimeSpan currentConnectEnd)
        {
            TimeSpan duration = TimeSpan.Zero;

            if (currentlyTrackingConnect)
            {
                duration = currentConnectEnd - currentConnectStart;

                totalConnectDuration = totalConnectDuration + duration;

                currentConnectStart = TimeSpan.Zero;
            }

            currentlyTrackingConnect = false;

            return duration;
        }

        /// <summary>
        /// The 'as' cast yields null both when the session's device-specific data is missing and
        /// when it is some other type, and either case throws before any statistic is written. The
        /// returned object is the builder's own summary instance.
        /// </summary>
        public NX.Statistics.SessionSummary.NirvanaSeriesSummary CompleteSummary(bool isSuperComplianceCapable)
        {
            NX.NirvanaTherapyData therapyData = session.DeviceSpecificTherapySessionData as NX.NirvanaTherapyData;

            if (therapyData == null)
                throw new UdfException("Unexpected null value of therapy session", CalveLin.TherapyDataContainers.Exception.UDFParserErrorType.UnexpectedValueOfNull);

            // Example: a 7.5 h connect total gives hours 7.5, minutes 450 and seconds 27000.
            float hours = (float)totalConnectDuration.TotalHours;
            float minutes = (float)totalConnectDuration.TotalMinutes;
            float seconds = (float)totalConnectDuration.TotalSeconds;

            if (isSuperComplianceCapable)
            {
                
                #region for supercompliance devices only:
                // Ensures these three time statistics exist, as zero, even when no matching event
                // was seen.
                if (summary.GetStatistic(NX.TimeAtTypes.TimeInLargeLeak) == null)
                    SetStatistic(NX.TimeAtTypes.TimeInLargeLeak, TimeSpan.Zero);

                if (summary.GetStatistic(NX.TimeAtTypes.TimeInClearAirwayApnea) == null)
                    SetStatistic(NX.TimeAtTypes.TimeInClearAirwayApnea, TimeSpan.Zero);

                if (summary.GetStatistic(NX.TimeAtTypes.TimeInObstructiveApnea) == null)
                    SetStatistic(NX.TimeAtTypes.TimeInObstructiveApnea, TimeSpan.Zero);

                // Each index is the event count divided by connected hours. Example: 15 hypopneas
                // over 7.5 h give 2.0.
                summary.SetStatistic(NX.MMAPTypes.AHIObstructedAirwayApnea, ComputeIndex(hours, obstructedAirwayApneaCounter));
                summary.SetStatistic(NX.MMAPTypes.AHIObstructedAirwayHypopnea, ComputeIndex(hours, obstructedAirwayHypopneaCounter));
                summary.SetStatistic(NX.MMAPTypes.AHIHypopnea, ComputeIndex(hours, hypopneaCounter));
                summary.SetStatistic(NX.MMAPTypes.AHIClearAirwayApnea, ComputeIndex(hours, clearAirwayApneaCounter));
                summary.SetStatistic(NX.MMAPTypes.AHIClearAirwayHypopnea, ComputeIndex(hours, clearAirwayHypopneaCounter));
                summary.SetStatistic(NX.MMAPTypes.SevereSnoringPerHour, ComputeIndex(hours, severeSnoreCounter));
                summary.SetStatistic(NX.MMAPTypes.LargeLeakAHPerHour, ComputeIndex(hours, largeLeakAHCounter));
                summary.SetStatistic(NX.MMAPTypes.RespiratoryEffortRelatedArousalsPerHour, ComputeIndex(hours, reraCounter));
                summary.SetStatistic(NX.MMAPTypes.FlowLimitationsPerHour, ComputeIndex(hours, flowLimitationCounter));

                //Pressure doesn't show up for timed c-flex / bi-flex devices, so don't compute anything:
                if (TherapyModeUtilities.IsAutoCPAPMode(summary.TherapyMode) || TherapyModeUtilities.IsAutoTrialMode(summary.TherapyMode, summary.ModeVariant))
                {
                    // The accumulator holds the sum of value × seconds, so dividing by connected
                    // seconds gives a time-weighted mean. Example: 10 for 3600 s plus 12 for 1800
                    // s gives 57600 / 5400 ≈ 10.67. This equals a true weighted mean only when the
                    // weights add up to totalConnectDuration.
                    summary.SetStatistic(NX.MMAPTypes.Ninetieth, (seconds == 0) ? 0 : ninetyPctPressureAccumulator / seconds);
                    summary.SetStatistic(NX.MMAPTypes.Average, (seconds == 0) ? 0 : averagePressureAccumulator / seconds);
                }
                //Pressure doesn't show up for timed c-flex / bi-flex devices, so don't compute anything:
                else if (TherapyModeUtilities.IsAutoBiPAPMode(summary.TherapyMode))
                {
                    // Only auto BiPAP modes store the EPAP and IPAP 90th percentiles. Modes that
                    // are neither auto CPAP, auto trial nor auto BiPAP store no pressure averages
                    // at all.
                    summary.SetStatistic(NX.MMAPTypes.NinetiethPercentEPAP, (seconds == 0) ? 0 : ninetyPctEPAPPressureAccumulator / seconds);
                    summary.SetStatistic(NX.MMAPTypes.NinetiethPercentIPAP, (seconds == 0) ? 0 : ninetyPctIPAPPressureAccumulator / seconds);
                }

                // Leak statistics are written in every supercompliance mode, with the same
                // connected-seconds denominator.
                summary.SetStatistic(NX.MMAPTypes.Ninetieth3, (seconds == 0) ? 0 : ninetyPctLeakTotalAccumulator / seconds);
                summary.SetStatistic(NX.MMAPTypes.Average2, (seconds == 0) ? 0 : averageLeakAccumulator / seconds);


                //If this session contains any breathrate/tidalvolume/etc. data, update the stats:
                if (averageBreathRateAccumulator >= 0)
                    summary.SetStatistic(NX.MMAPTypes.AverageSpontaneousRespiratoryRate, (seconds == 0) ? 0 : averageBreathRateAccumulator / seconds);

                // The accumulators start at -1, so a negative value means no data ever came in and
                // the statistic is left unset rather than written as zero.
                if (averageExhaledTidalVolumeAccumulator >= 0)
                    summary.SetStatistic(NX.MMAPTypes.AverageExhaledTidalVolume, (seconds == 0) ? 0 : averageExhaledTidalVolumeAccumulator / seconds);

                // If no periodic breathing time was recorded, zero is stored so the statistic
                // exists. The percentage is then its share of connected minutes. Example: 45 of
                // 450 minutes gives 10.
                TimeSpan? periodicBreathingTime = summary.GetStatistic(NX.TimeAtTypes.TimeInPeriodicBreathing);
                if (periodicBreathingTime == null)
                {
                    periodicBreathingTime = TimeSpan.Zero;
                    summary.SetStatistic(NX.TimeAtTypes.TimeInPeriodicBreathing, periodicBreathingTime.Value);
                }

                float periodicBreathingMinutes = (float)(periodicBreathingTime.Value).TotalMinutes;

                //GitLab 781 - dividted by 0 exception.
                summary.SetStatistic(NX.MMAPTypes.PeriodicBreathingPercentTime, (minutes == 0) ? 0 : (periodicBreathingMinutes / minutes) * 100);


                // Same pattern as periodic breathing. Example: 90 minutes of variable breathing
                // over 450 connected minutes gives 20 percent.
                TimeSpan? respRateVariabilityTimeStat = summary.GetStatistic(NX.TimeAtTypes.RespiratoryRateVariabiltyTime);
                if (respRateVariabilityTimeStat == null)
                {
                    respRateVariabilityTimeStat = TimeSpan.Zero;
                    summary.SetStatistic(NX.TimeAtTypes.RespiratoryRateVariabiltyTime, respRateVariabilityTimeStat.Value);
                }

                float respRateVariabilityTimeInMinutes = (float)(respRateVariabilityTimeStat.Value).TotalMinutes;

                //GitLab 781 - Divide by 0 exception
                summary.SetStatistic(NX.MMAPTypes.RespiratoryRateVariabilityPercentTime, (minutes == 0) ? 0 : (respRateVariabilityTimeInMinutes / minutes) * 100.0f);

                #endregion
            }//End  if (isSuperComplianceCapable)
            else if (hasSimpleComplianceStats)
            {
                #region Update simple compliance values:

                // This branch uses the simple-compliance total, not the connect total, as its
                // denominator and replaces hours. It also counts apneaCounter rather than the
                // obstructed or clear airway counters.
                float currentSeconds = (float)simpleComplianceStatsTotalDuration.TotalSeconds;
                hours = (float)simpleComplianceStatsTotalDuration.TotalHours;

                summary.SetStatistic(NX.MMAPTypes.AHIObstructiveApnea, ComputeIndex(hours, apneaCounter));
                summary.SetStatistic(NX.MMAPTypes.AHIHypopnea, ComputeIndex(hours, hypopneaCounter));
                summary.SetStatistic(NX.MMAPTypes.LargeLeakAHPerHour, ComputeIndex(hours, largeLeakAHCounter));
                summary.SetStatistic(NX.MMAPTypes.Ninetieth3, (currentSeconds == 0) ? 0 : ninetyPctLeakTotalAccumulator / currentSeconds);
                summary.SetStatistic(NX.MMAPTypes.Average2, (currentSeconds == 0) ? 0 : averageLeakAccumulator / currentSeconds);
                #endregion
            }

            #region Humidification statistics

            // These overwrite the zeros seeded by the constructor with the totals built up by
            // HumidificationPeriodEnds.
            summary.SetStatistic(NX.TimeAtTypes.ClassicHumidificationTotalDuration, classicHumidificationTotalDuration);
            summary.SetStatistic(NX.TimeAtTypes.SystemOneHumidificationTotalDuration, systemOneHumidificationTotalDuration);
            summary.SetStatistic(NX.TimeAtTypes.HeatedTubeHumidificationTotalDuration, heatedTubeHumidificationTotalDuration);
            summary.SetStatistic(NX.TimeAtTypes.PassoverHumidificationTotalDuration, passoverHumidificationTotalDuration);
            summary.SetStatistic(NX.TimeAtTypes.DisconnectedHumidificationTotalDuration, disconnectedHumidificationTotalDuration);
            summary.SetStatistic(NX.TimeAtTypes.ErrorHumidificationTotalDuration, errorHumidificationTotalDuration);

            // Average setting = Σ(setting × seconds) / heated-tube seconds. Example: setting 3 for
            // 7200 s and 5 for 3600 s gives 39600 / 10800 ≈ 3.67. The zero check prevents dividing
            // by zero.
            if (heatedTubeHumidificationTotalDuration != TimeSpan.Zero)
            {
                summary.SetStatistic(NX.MMAPTypes.AverageHumidificationHeatedTubeSetting,
                                     runningTotalHeatedTubeSetting / (float)heatedTubeHumidificationTotalDuration.TotalSeconds);
                summary.SetStatistic(NX.MMAPTypes.AverageHumidificationHumidityLevelSetting,
                                     runningTotalHumidityLevelSetting / (float)heatedTubeHumidificationTotalDuration.TotalSeconds);
            }
            // Classic and SystemOne periods share one running total, so this average spans both
            // methods together.
            if (classicHumidificationTotalDuration + systemOneHumidificationTotalDuration != TimeSpan.Zero)
            {
                summary.SetStatistic(NX.MMAPTypes.AverageHumidifierSetting,
                                     runningTotalHumidifierSetting /
                                     (float)(classicHumidificationTotalDuration + systemOneHumidificationTotalDuration).TotalSeconds);
            }
            // The enum is stored as its underlying number in a counter statistic.
            summary.SetStatistic(NX.CounterTypes.PrimaryHumidificationMethod, (uint)FindDominantHumidificationMethod());
            // Each varies flag is written as 1 or 0.
            summary.SetStatistic(NX.CounterTypes.SettingVariesHeatedTube, (uint)(heatedTubeSettingVaries ? 1 : 0));
            summary.SetStatistic(NX.CounterTypes.SettingVariesHumidityLevel, (uint)(humidityLevelSettingVaries ? 1 : 0));
            summary.SetStatistic(NX.CounterTypes.SettingVariesHumidifier, (uint)(humidifierSettingVaries ? 1 : 0));

            #endregion

            return summary;
        }

        #region Methods related to divide-by-zero safety:
        /// <summary>
        /// This method is used for dividing a counter value by a total number of hours or minutes.
        /// Zero counters are ignored.  Zero-denomoninators are ignored.
        /// </summary>
        /// <param name="totalHours"></param>
        /// <param name="counter"></param>
        /// <returns> counter/totalHours, OR 0 if totalHours == 0.</returns>
        static private float ComputeIndex(float totalHours, uint counter)
        {
            if (totalHours == 0)
                return 0f;  //Don't divide by zero!  Assume N/A for missing values...

            // Example: 3 events over 0.5 h give 6.
            return ((float)counter) / totalHours;  //the xpapfamily summary value...
        }
        #endregion

        #region Methods relate to humidification data collection

        /// <summary>
        /// Method of the most recently started period. HumidificationPeriodEnds files its duration
        /// under this method. It stays Unknown until a period starts, so an earlier end adds no
        /// time.
        /// </summary>
        private HumidificationMethod currentHumidificationMethod = HumidificationMethod.Unknown;

        /// <summary>
        /// Start time of the current humidification period.
        /// </summary>
        private TimeSpan startOfCurrentHumidification = TimeSpan.Zero;

        /// <summary>
        /// -1 means no setting seen yet, so the first period started never marks a setting as
        /// varying.
        /// </summary>
        private int currentHeatedTubeSetting = -1;
        private int currentHumidityLevelSetting = -1;
        private int currentHumidifierSetting = -1;
        /// <summary>
        /// Once set, these flags stay true for the rest of the session.
        /// </summary>
        private bool heatedTubeSettingVaries = false;
        private bool humidityLevelSettingVaries = false;
        private bool humidifierSettingVaries = false;

        private TimeSpan classicHumidificationTotalDuration = TimeSpan.Zero;
        private TimeSpan systemOneHumidificationTotalDuration = TimeSpan.Zero;
        private TimeSpan heatedTubeHumidificationTotalDuration = TimeSpan.Zero;
        private TimeSpan passoverHumidificationTotalDuration = TimeSpan.Zero;
        private TimeSpan disconnectedHumidificationTotalDuration = TimeSpan.Zero;
        private TimeSpan errorHumidificationTotalDuration = TimeSpan.Zero;
        /// <summary>
        /// Grows by lastConnectionDuration on each IncrementSimpleComplianceTotalDuration call.
        /// </summary>
        private TimeSpan simpleComplianceStatsTotalDuration = TimeSpan.Zero;

        /// <summary>
        /// Each running total holds setting × seconds, and CompleteSummary divides it by the
        /// matching duration.
        /// </summary>
        private float runningTotalHeatedTubeSetting = 0;
        private float runningTotalHumidityLevelSetting = 0;
        private float runningTotalHumidifierSetting = 0;

        /// <summary>
        /// Method to identify the dominant humidification method for this session.  The dominant humidification 
        /// method is the one that was involved in this session for the longest duration.
        /// </summary>
        /// <returns> The dominant humidification method, or HumidificationMethod.Unknown if there were no
        ///           events indicating any humidification methods used in this session.</returns>
        private HumidificationMethod FindDominantHumidificationMethod()
        {
            // Only a strictly longer duration replaces the current pick, so ties go to the method
            // checked first, in the order Classic, SystemOne, HeatedTube, Passover, Disconnected,
            // Error. All zero durations give Unknown.
            HumidificationMethod retVal = HumidificationMethod.Unknown;

            TimeSpan maxHumidificationDuration = TimeSpan.Zero;

            if (classicHumidificationTotalDuration > maxHumidificationDuration)
            {
                retVal = HumidificationMethod.Classic;
                maxHumidificationDuration = classicHumidificationTotalDuration;
            }
            if (systemOneHumidificationTotalDuration > maxHumidificationDuration)
            {
                retVal = HumidificationMethod.SystemOne;
                maxHumidificationDuration = systemOneHumidificationTotalDuration;
            }
            if (heatedTubeHumidificationTotalDuration > maxHumidificationDuration)
            {
                retVal = HumidificationMethod.HeatedTube;
                maxHumidificationDuration = heatedTubeHumidificationTotalDuration;
            }
            if (passoverHumidificationTotalDuration > maxHumidificationDuration)
            {
                retVal = HumidificationMethod.Passover;
                maxHumidificationDuration = passoverHumidificationTotalDuration;
            }
            if (disconnectedHumidificationTotalDuration > maxHumidificationDuration)
            {
                retVal = HumidificationMethod.Disconnected;
                maxHumidificationDuration = disconnectedHumidificationTotalDuration;
            }
            if (errorHumidificationTotalDuration > maxHumidificationDuration)
            {
                retVal = HumidificationMethod.Error;
                maxHumidificationDuration = errorHumidificationTotalDuration;
            }
            return retVal;
        }

        
        /// <summary>
        /// Overwrites the stored value without comparing, so the last call wins.
        /// </summary>
        public void CandidateForLastCpap(float value)
        {
            summary.SetStatistic(NX.MMAPTypes.LastCPAP,
                        value);
        }
        /// <summary>
        /// This method stores a candidate value for the lowest titrated CPAP.  If this new value
        /// is lower than the current stored value, the current stored value is updated.  Otherwise
        /// this value has no effect on the summary built so far.
        /// </summary>
        /// <param name="value">The newly received pressure value.</param>
        public void CandidateForMinTitratedCpap(float value)
        {
            NX.Statistics.MinMaxAvgPctStatistic currentMin = summary.FindStatistic(NX.MMAPTypes.Minimum);

            // With no minimum stored yet, the first value is always kept.
            if (currentMin == null || value < currentMin.StatValue)
                summary.SetStatistic(NX.MMAPTypes.Minimum, value);
        }
        /// <summary>
        /// This method stores a candidate value for the highest titrated CPAP.  If this new value
        /// is higher than the current stored value, the current stored value is updated.  Otherwise
        /// this value has no effect on the summary built so far.
        /// </summary>
        /// <param name="value">The newly received pressure value.</param>
        public void CandidateForMaxTitratedCpap(float value)
        {
            NX.Statistics.MinMaxAvgPctStatistic currentMax = summary.FindStatistic(NX.MMAPTypes.Max);

            if (currentMax == null || value > currentMax.StatValue)
                summary.SetStatistic(NX.MMAPTypes.Max, value);
        }
        /// <summary>
        /// Keeps the largest value passed across all calls; a smaller later value does not replace
        /// it.
        /// </summary>
        public void CandidateForLastEZStartMaxPressure(float value)
        {
            NX.Statistics.MinMaxAvgPctStatistic currentMax = summary.FindStatistic(NX.MMAPTypes.MaxPressureOfLastEZStartRamp);

            if (currentMax == null || value > currentMax.StatValue)
                summary.SetStatistic(NX.MMAPTypes.MaxPressureOfLastEZStartRamp, value);
        }

        /// <summary>
        /// Add the command specific pressure * time of command to get the new total.
        /// The newNinetyPctPressure would be the 90% Pressure for this command, lastConnectionDuration
        /// lets us know the time in seconds the pressure was active.
        /// </summary>
        /// <param name="newNinetyPctPressure">The value of a command's ninety percent pressure</param>
        public void AccumulateNinetyPctCPAPPressure(float newNinetyPctPressure)
        {
            // Weighted by lastConnectionDuration, so SetLastConnectionDuration must come first for
            // each interval. If it was never set, the weight is zero and nothing is added.
            ninetyPctPressureAccumulator += (newNinetyPctPressure * (float)this.lastConnectionDuration.TotalSeconds);
        }

        /// <summary>
        /// Only accumulates value × seconds here; CompleteSummary divides the sum to get the
        /// average.
        /// </summary>
        public void ComputeAveragePressure(float newAveragePressure)
        {
            averagePressureAccumulator += newAveragePressure * (float)this.lastConnectionDuration.TotalSeconds;
        }
        /// <summary>
        /// This method should be called each time an event occurs indicating that humidification was
        /// used in this session.
        /// </summary>
        /// <param name="currentHumidificationStartPoint"> When in the session did this humidification
        ///                                                setting begin?</param>
        /// <param name="humidifierSetting"> The humidifier control setting.</param>
        public void HumidificationPeriodStarts(TimeSpan currentHumidificationStartPoint, HumidificationMethod humidificationMethod,
            int heatedTubeSetting, int humidityLevelSetting, int humidifierSetting)
        {
            // Starting a period overwrites the method and start time, so a period still open at
            // this call never has its time added.
            currentHumidificationMethod = humidificationMethod;
            startOfCurrentHumidification = currentHumidificationStartPoint;
            switch (humidificationMethod)
            {
                case HumidificationMethod.HeatedTube:
                    // Example: a heated tube setting of 3 followed by a period at 4 sets
                    // heatedTubeSettingVaries.
                    if ((currentHeatedTubeSetting != -1) && (currentHeatedTubeSetting != heatedTubeSetting))
                        heatedTubeSettingVaries = true;
                    if ((currentHumidityLevelSetting != -1) && (currentHumidityLevelSetting != humidityLevelSetting))
                        humidityLevelSettingVaries = true;
                    currentHeatedTubeSetting = heatedTubeSetting;
                    currentHumidityLevelSetting = humidityLevelSetting;
                    break;

                // Classic and SystemOne share one humidifier setting, so switching between them
                // with different settings also counts as variation.
                case HumidificationMethod.Classic:
                case HumidificationMethod.SystemOne:
                    if ((currentHumidifierSetting != -1) && (currentHumidifierSetting != humidifierSetting))
                        humidifierSettingVaries = true;
                    currentHumidifierSetting = humidifierSetting;
                    break;

                // Other methods only record the method and start time, with no setting tracking.
                default:
                    break;
            }
        }

        /// <summary>
        /// This method should be called each time an event occurs indicating that humidification was
        /// terminated.
        /// </summary>
        /// <param name="currentHumidificationEndPoint"> When in the session did this humidification
        ///                                              setting end?</param>
        public void HumidificationPeriodEnds(TimeSpan currentHumidificationEndPoint)
        {
            // Measured from the most recent start, and filed under the method recorded at that
            // start.
            TimeSpan duration = currentHumidificationEndPoint - startOfCurrentHumidification;

            switch (currentHumidificationMethod)
            {
                case HumidificationMethod.Classic:
                    classicHumidificationTotalDuration += duration;
                    // Uses the setting recorded when the period started.
                    this.runningTotalHumidifierSetting += currentHumidifierSetting * (float)duration.TotalSeconds;
                    break;

                case HumidificationMethod.SystemOne:
                    systemOneHumidificationTotalDuration += duration;
                    this.runningTotalHumidifierSetting += currentHumidifierSetting * (float)duration.TotalSeconds;
                    break;

                case HumidificationMethod.HeatedTube:
                    heatedTubeHumidificationTotalDuration += duration;
                    this.runningTotalHeatedTubeSetting += currentHeatedTubeSetting * (float)duration.TotalSeconds;
                    this.runningTotalHumidityLevelSetting += currentHumidityLevelSetting * (float)duration.TotalSeconds;
                    break;

                // Passover, Disconnected and Error add time only, with no setting totals.
                case HumidificationMethod.Passover:
                    passoverHumidificationTotalDuration += duration;
                    break;

                case HumidificationMethod.Disconnected:
                    disconnectedHumidificationTotalDuration += duration;
                    break;

                case HumidificationMethod.Error:
                    errorHumidificationTotalDuration += duration;
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Adds the current weight, so SetLastConnectionDuration must be called first. Repeated
        /// calls with no new duration add the same value again.
        /// </summary>
        public void IncrementSimpleComplianceTotalDuration()
        {
            this.simpleComplianceStatsTotalDuration = this.simpleComplianceStatsTotalDuration + lastConnectionDuration;
        }


        #endregion

        /// <summary>
        /// With no MaxEPAP stored, the first value always sets it; afterwards only larger values
        /// replace it.
        /// </summary>
        public void CandidateForMaxTitratedEpap(float value)
        {
            NX.Statistics.MinMaxAvgPctStatistic currentMax = summary.FindStatistic(NX.MMAPTypes.MaxEPAP);

            if (currentMax == null || value > currentMax.StatValue)
                summary.SetStatistic(NX.MMAPTypes.MaxEPAP, value);
        }

        public void CandidateForMaxTitratedIpap(float value)
        {
            NX.Statistics.MinMaxAvgPctStatistic currentMax = summary.FindStatistic(NX.MMAPTypes.MaxIPAP);

            if (currentMax == null || value > currentMax.StatValue)
                summary.SetStatistic(NX.MMAPTypes.MaxIPAP, value);
        }

        /// <summary>
        /// The EPAP and IPAP sums are divided only in the auto BiPAP branch of CompleteSummary.
        /// </summary>
        public void AccumulateNinetyPctEPAPPressure(float newNinetyPctEPAPPressure)
        {
            ninetyPctEPAPPressureAccumulator += (newNinetyPctEPAPPressure * (float)this.lastConnectionDuration.TotalSeconds);
        }

        public void AccumulateNinetyPctIPAPPressure(float newNinetyPctIPAPPressure)
        {
            ninetyPctIPAPPressureAccumulator += (newNinetyPctIPAPPressure * (float)this.lastConnectionDuration.TotalSeconds);
        }


        /// <summary>
        /// This method is used to update the TimeInObstructedApneaApnea statistic by adding a secondary statistic's value
        /// to the statistic already recorded.  If the 'incoming' stat is the first one received, the stat's value
        /// is updated to the incoming's value.
        /// </summary>
        /// <param name="value">The TimeAtStatistic to fold into the total value.</param>
        public void IncrementTimeInObstructedAirwayApnea(TimeSpan value)
        {
            // The first call stores the value as it is, and later calls add to it. Example: 30 s
            // then 45 s gives 75 s.
            NX.Statistics.TimeAtStatistic _timeObstucted = summary.FindStatistic(NX.TimeAtTypes.TimeInObstructiveApnea);
            summary.SetStatistic(NX.TimeAtTypes.TimeInObstructiveApnea, _timeObstucted == null ? value : _timeObstucted.StatValue + value);
        }
        
        /// <summary>
        /// The counters stay in fields until CompleteSummary turns them into per-hour indices.
        /// </summary>
        public void IncrementObstructedAirwayApneaCounter(uint increment) { obstructedAirwayApneaCounter += increment; }
        public void IncrementApneaCounter(uint increment) { apneaCounter += increment; }
        
        public void IncrementTimeInClearAirwayApnea(TimeSpan value)
        {
            NX.Statistics.TimeAtStatistic currentTotal = summary.FindStatistic(NX.TimeAtTypes.TimeInClearAirwayApnea);

            summary.SetStatistic(NX.TimeAtTypes.TimeInClearAirwayApnea, (currentTotal == null) ? value : currentTotal.StatValue + value);
        }
        public void IncrementClearAirwayApneaCounter(uint increment) { clearAirwayApneaCounter += increment; }

        /// <summary>
        /// This total becomes RespiratoryRateVariabilityPercentTime in CompleteSummary.
        /// </summary>
        public void IncrementTimeOfVariableBreathing(TimeSpan value)
        {
            NX.Statistics.TimeAtStatistic currentTotal = summary.FindStatistic(NX.TimeAtTypes.RespiratoryRateVariabiltyTime);

            summary.SetStatistic(NX.TimeAtTypes.RespiratoryRateVariabiltyTime, (currentTotal == null) ? value : currentTotal.StatValue + value);
        }

        /// <summary>
        /// Adds to TimeInLargeLeak, which CompleteSummary seeds with zero only when it is absent.
        /// </summary>
        public void IncrementTimeOfLargeLeak(TimeSpan value)
        {
            NX.Statistics.TimeAtStatistic currentTotal = summary.FindStatistic(NX.TimeAtTypes.TimeInLargeLeak);

            summary.SetStatistic(NX.TimeAtTypes.TimeInLargeLeak, (currentTotal == null) ? value : currentTotal.StatValue + value);
        }
        /// <summary>
        /// This total becomes PeriodicBreathingPercentTime in CompleteSummary.
        /// </summary>
        public void IncrementTimeOfPeriodicBreathing(TimeSpan value)
        {
            NX.Statistics.TimeAtStatistic currentTotal = summary.FindStatistic(NX.TimeAtTypes.TimeInPeriodicBreathing);

            summary.SetStatistic(NX.TimeAtTypes.TimeInPeriodicBreathing, (currentTotal == null) ? value : currentTotal.StatValue + value);
        }

        /// <summary>
        /// Each counter is read only by CompleteSummary, and only in the branch that uses it.
        /// </summary>
        public void IncrementSevereSnoreCounter(uint increment) { severeSnoreCounter += increment; }
        public void IncrementHypopneaCounter(uint increment) { hypopneaCounter += increment; }
        public void IncrementObstructedAirwayHypopneaCounter(uint increment) { obstructedAirwayHypopneaCounter += increment; }
        public void IncrementClearAirwayHypopneaCounter(uint increment) { clearAirwayHypopneaCounter += increment; }
        public void IncrementLargeLeakAHCounter(uint increment) { largeLeakAHCounter += increment; }
        public void IncrementReraCounter(uint increment) { reraCounter += increment; }
        public void IncrementFlowLimitationCounter(uint increment) { flowLimitationCounter += increment; }
        
        /// <summary>
        /// Add the command specific total leak * time of command to get the new total.
        /// The newNinetyPctLeak would be the 90% Leak for this command, lastConnectionDuration
        /// lets us know the time in seconds the pressure was active.
        /// </summary>
        /// <param name="newNinetyPctLeak">The value of a command's ninety percent leak</param>
        public void AccumulateNinetyPctTotalLeak(float newNinetyPctLeak)
        {
            // Both compliance branches use the leak sums, but each branch divides them by a
            // different duration total.
            ninetyPctLeakTotalAccumulator += (newNinetyPctLeak * (float)this.lastConnectionDuration.TotalSeconds);
        }
        public void AccumulateAverageTotalLeak(float newAverageTotalLeak)
        {
            averageLeakAccumulator += (newAverageTotalLeak * (float)this.lastConnectionDuration.TotalSeconds);
        }
        /// <summary>
        /// The first call lifts the -1 start value to 0, which lets CompleteSummary tell "never
        /// called" apart from a real zero. Example: a first call with 14 over 600 s gives 8400.
        /// </summary>
        public void AccumulateAverageBreathRate(float newAverageBreathRate)
        {
            //Initialize a value of '0' if no counter exists:
            if(averageBreathRateAccumulator <= -1)
                averageBreathRateAccumulator = 0;

            averageBreathRateAccumulator += (newAverageBreathRate * (float)this.lastConnectionDuration.TotalSeconds);
        }
        /// <summary>
        /// Same sentinel handling as the breath rate accumulator.
        /// </summary>
        public void AccumulateAverageExhaledTidalVolume(float newAverageExhaledTidalVolume)
        {
            //Initialize a value of '0' if no counter exists:
            if(averageExhaledTidalVolumeAccumulator <= -1)
                averageExhaledTidalVolumeAccumulator = 0;

            averageExhaledTidalVolumeAccumulator += (newAverageExhaledTidalVolume * (float)this.lastConnectionDuration.TotalSeconds);
        }
        /// <summary>
        /// This method sets a candidate value for the all-time largest value of total leak.
        /// </summary>
        /// <param name="value">the new raw value.</param>
        public void CandidateForMaxLeak(float value)
        {
            NX.Statistics.MinMaxAvgPctStatistic currentMax = summary.FindStatistic(NX.MMAPTypes.MaxLeak);

            // With no MaxLeak stored, the first value always sets it.
            if (currentMax == null || value > currentMax.StatValue)
                summary.SetStatistic(NX.MMAPTypes.MaxLeak, value);
        }

        /// <summary>
        /// Each accumulator holds Σ(value × seconds) across calls, starting at zero.
        /// </summary>
        private float ninetyPctPressureAccumulator = 0;
        private float averagePressureAccumulator = 0;
        private float ninetyPctEPAPPressureAccumulator = 0;
        private float ninetyPctIPAPPressureAccumulator = 0;

        private float ninetyPctLeakTotalAccumulator = 0;
        private float averageLeakAccumulator = 0;
        /// <summary>
        /// -1 marks an accumulator that was never fed. Only the two Accumulate methods replace it.
        /// </summary>
        private float averageBreathRateAccumulator = -1.0f;
        private float averageExhaledTidalVolumeAccumulator = -1.0f;

        /// <summary>
        /// Event counts, read only in CompleteSummary.
        /// </summary>
        private uint obstructedAirwayApneaCounter = 0;
        private uint clearAirwayApneaCounter = 0;
        private uint apneaCounter = 0;
        private uint severeSnoreCounter = 0;
        private uint hypopneaCounter = 0;
        private uint obstructedAirwayHypopneaCounter = 0;
        private uint clearAirwayHypopneaCounter = 0;
        private uint largeLeakAHCounter = 0;
        private uint reraCounter = 0;
        private uint flowLimitationCounter = 0;


        /// <summary>
        /// Matters only when CompleteSummary is called with isSuperComplianceCapable false. There
        /// is no way to clear it.
        /// </summary>
        public void SetHasSimpleComplianceStatistics()
        {
            hasSimpleComplianceStats = true;
        }

        /// <summary>
        /// Weight in seconds for every Accumulate call. It stays in force until replaced, so
        /// several calls in a row reuse the same duration.
        /// </summary>
        private TimeSpan lastConnectionDuration = new TimeSpan(0);

        /// <summary>
        /// Should be called before the Accumulate and IncrementSimpleComplianceTotalDuration calls
        /// that belong to the same interval.
        /// </summary>
        public void SetLastConnectionDuration(TimeSpan connectionDuration)
        {
            lastConnectionDuration = connectionDuration;
        }
    }
}
