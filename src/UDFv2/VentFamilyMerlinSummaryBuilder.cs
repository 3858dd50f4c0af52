using System;
using System.Collections.Generic;
using CalveLin.TherapyDataContainers;
using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyDataContainers.DataParsing.Common;
using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyDataContainers.PTD.Statistics.SessionSummary;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv2
{
    /// <summary>
    /// This object is only used by the Vent UDF Decoder. It is used to assist with the UDF Treatment Session parsing
    /// It assists in the collection values that are needed to but can't be reported on in the structures of the constructed
    /// UDF Treatment Session and will be summarized in the 'CompleteSummary()' method.  This is used by the UDF Decoders.
    /// In general, every block in a log should be 'covered' by one of these builder objects.  For example, if there are 
    /// two EventTimes operations within a log, there should be two builders, one for each block.  If these builders will
    /// contain summary information that will be later display and averaged in another external structure, then a MerlinSummary
    /// is produced for that external structure.  This external structure is referred to as the external parent and it is
    /// the ONE non-data-only item that the UDF hierarchy as defined in the TreatmentSession Remodel has.
    /// In the remodel, the hierarchy is flat from TherapySession to EITHER Continuous, DataOnly, or 
    /// ExternalData objects.  Due to this, there is a MerlinSummary within those external parent objects and builders
    /// contribute to certain MerlinSummaries based on their implied 'membership' within those objects.  As long 
    /// as the number of statistic average items are kept to a minimum, the SummaryController will be populated to include them.
    /// Otherwise the object will yield a nasty exception if extraneous statistics are present...
    /// </summary>
    public class VentFamilyMerlinSummaryBuilder
    {
        #region members

        /// <summary>
        /// This stays null until SetMode runs.
        /// </summary>
        private CalveLin.TherapyDataContainers.PTD.Statistics.SessionSummary.MerlinSummary summary;
        private TherapySession session;
        private TimeSpan currentConnectStart = TimeSpan.Zero;
        private TimeSpan totalConnectDuration = TimeSpan.Zero;
        private bool currentlyTrackingConnect;
        private float ninetyPctEPAPAccumulator;
        private float ninetyPctIPAPAccumulator;
        private List<uint> minExhaledTidalVolumeSamples = new List<uint>();
        private List<uint> maxExhaledTidalVolumeSamples = new List<uint>();
        private HumidificationMethod currentHumidificationMethod = HumidificationMethod.NotSupported;
        private TimeSpan startOfCurrentHumidification = TimeSpan.Zero;
        /// <summary>
        /// -1 means no setting has been seen yet. The "varies" flags only compare against real
        /// earlier values.
        /// </summary>
        private int currentHeatedTubeSetting = -1;   // those 3 default values will
        private int currentHumidityLevelSetting = -1; //  help us flagging HeatedTubeSettingVaries
        private int currentHumidifierSetting = -1;    //  (HumidityLevelSettingVaries & HumidifierSettingVaries)
        private TimeSpan classicHumidificationTotalDuration = TimeSpan.Zero;
        private TimeSpan systemOneHumidificationTotalDuration = TimeSpan.Zero;
        private TimeSpan heatedTubeHumidificationTotalDuration = TimeSpan.Zero;
        private TimeSpan passoverHumidificationTotalDuration = TimeSpan.Zero;
        private TimeSpan disconnectedHumidificationTotalDuration = TimeSpan.Zero;
        private TimeSpan errorHumidificationTotalDuration = TimeSpan.Zero;
        private bool heatedTubeSettingVaries;
        private bool humidityLevelSettingVaries;
        private bool humidifierSettingVaries;
        private float runningTotalHeatedTubeSetting;
        private float runningTotalHumidityLevelSetting;
        private float runningTotalHumidifierSetting;

        #endregion

        #region properties

        /// <summary>
        /// This is the count of the number of time-weighted events - the means are all divided by this at the 'CompleteSummary()' method.
        /// </summary>
        public uint TimeWeightedSampleCounter { get; set; }

        /// <summary>
        /// Summed hypopneas for this particular builder
        /// </summary>
        public uint HypopneaCount { get; set; }

        /// <summary>
        /// Summed Clear Airway Apneas for this particular builder
        /// </summary>
        public uint ClearAirwayApneaCount { get; set; }

        /// <summary>
        /// Summed Obstructed Airway Apneas for this particular builder
        /// </summary>
        public uint ObstructedAirwayApneaCount { get; set; }

        /// <summary>
        /// Summed Respiratory Effort Related Arousals for this particular builder
        /// </summary>
        public uint RERACount { get; set; }

        /// <summary>
        /// Summed Severe Snores for this particular builder
        /// </summary>
        public uint SevereSnoreCount { get; set; }

        /// <summary>
        /// Summed CPAP for this particular builder
        /// </summary>
        public float AvgCpapAccumulator { get; set; }

        /// <summary>
        /// Summed IPAP for this particular builder
        /// </summary>
        public float AvgIpapAccumulator { get; set; }

        /// <summary>
        /// Summed EPAP for this particular builder
        /// </summary>
        public float AvgEpapAccumulator { get; set; }

        /// <summary>
        /// Summed Pressure Support for this particular builder
        /// </summary>
        public float AvgPressureSupportAccumulator { get; set; }

        /// <summary>
        /// Summed Exhaled tidal volume for this particular builder
        /// </summary>
        public float AvgExhaledTidalVolumeAccumulator { get; set; }

        /// <summary>
        /// Summed total leak for this particular builder
        /// </summary>
        public float AvgTotalLeakAccumulator { get; set; }

        /// <summary>
        /// Summed unintended leak for this particular builder
        /// </summary>
        public float AvgUnintendedLeakAccumulator { get; set; }

        /// <summary>
        /// Summed peak inspiratory patient flow for this particular builder
        /// </summary>
        public float AvgPeakInspiratoryPatientFlowAccumulator { get; set; }

        /// <summary>
        /// Summed minute ventilation for this particular builder
        /// </summary>
        public float AvgMinuteVentilationAccumulator { get; set; }

        /// <summary>
        /// Summed breath rate for this particular builder
        /// </summary>
        public float AvgBreathRateAccumulator { get; set; }

        /// <summary>
        /// Summed percentage of patient-triggered breaths for this particular builder
        /// </summary>
        public float AvgPercentOfPatientTriggeredBreathsAccumulator { get; set; }

        /// <summary>
        /// Summed percentage of inspiratory time for this particular builder
        /// </summary>
        public float AvgPercentTiTotAccumulator { get; set; }

        #endregion

        #region constructors

        /// <summary>
        /// Default constructor, does NOT initalize the stats because the mode is unknown...
        /// </summary>
        public VentFamilyMerlinSummaryBuilder()
        {
        }

        /// <summary>
        /// This constructor takes the TherapySession because the 'SetMode()' method requires the setting
        /// of the variable 'session' prior to it being called
        /// </summary>
        /// <param name="session"></param>
        public VentFamilyMerlinSummaryBuilder(TherapySession session)
        {
            // Every other method uses summary, which this call creates. A builder made with the
            // default constructor needs SetMode before anything else, or these calls throw on
            // null.
            SetMode(session);
        }

        #endregion

        #region methods

        /// <summary>
        /// Set certain values within the MerlinSummary statistics table that are not summed
        /// </summary>
        /// <param name="setting"></param>
        /// <param name="value"></param>
        public void RecordSetting(CounterTypes setting, uint value)
        {
            summary.SetStatistic(setting, value);
        }

        /// <summary>
        /// Set certain MMAP values within the MerlinSummary statistics table that are not summed
        /// </summary>
        /// <param name="setting"></param>
        /// <param name="value"></param>
        public void RecordSetting(MMAPTypes setting, float value)
        {
            summary.SetStatistic(setting, value);
        }
        
        /// <summary>
        /// Sets the internal variable 'session' to the argument provided, declares a MerlinSummary
        /// initialized to the mode within the argument, and sets up the LargeLeak and TimeAtPeriodicBreathing
        /// collection apparati.
        /// </summary>
        /// <param name="session"></param>
        public void SetMode(TherapySession session)
        {
            TherapyModes mode = session.TherapyMode;
            this.session = session;

            // The existing summary is kept when the mode is changed again, so values already
            // recorded survive and only the mode is updated.
            if (summary == null)
            {
                summary = new MerlinSummary(mode);                
            }
            else
            {
                summary.TherapyMode = mode;
            }

            // When we don't have time-tagged data or even a PatientView list, all we will have available
            //  to us will be counters - so we have to record default values (which are obviously incorrect).
            summary.SetStatistic(TimeAtTypes.LargeLeak, TimeSpan.Zero);
            // Both time-at statistics are reset to zero here, so calling SetMode after some
            // periods were added discards them.
            summary.SetStatistic(TimeAtTypes.PeriodicBreathing_AllWindows, TimeSpan.Zero);
        }

        /// <summary>
        /// Public mechanism by which the connect start can be set by the parser callbacks
        /// </summary>
        /// <param name="relativeTime"></param>
        public void SetConnectStart(TimeSpan relativeTime)
        {
            // A repeated start while a connect is already open keeps the earliest start, so the
            // time between the two calls is not lost.
            if (!currentlyTrackingConnect)
            {
                currentConnectStart = relativeTime;
            }

            currentlyTrackingConnect = true;
        }

        /// <summary>
        /// Public mechanism by which the connect end is recorded via parser callbacks
        /// </summary>
        /// <param name="currentConnectEnd"></param>
        public TimeSpan SetConnectEnd(TimeSpan currentConnectEnd)
        {
            TimeSpan currentConnect = TimeSpan.Zero;

            // An end with no open start adds nothing and returns zero.
            if (currentlyTrackingConnect)
            {
                // The returned span is the length of this connect alone. For example, a start at
                // 10 min and an end at 25 min adds and returns 15 min.
                currentConnect = currentConnectEnd - currentConnectStart;
                totalConnectDuration += currentConnect;

                // reset this value to zero so that a stale connect start is never reused.
                currentConnectStart = TimeSpan.Zero;
            }

            // This closes tracking even if nothing was open, so the next start begins a fresh
            // connect.
            currentlyTrackingConnect = false;

            return currentConnect;
        }

        /// <summary>
        /// Method to allow the collection of time with periodic breathing
        /// </summary>
        /// <param name="value"></param>
        public void IncrementTimeOfPeriodicBreathing(TimeSpan value)
        {
            IncrementTimeSpanStatistic(value, TimeAtTypes.PeriodicBreathing_AllWindows);
        }

        /// <summary>
        /// Method to allow the collection of time with large leak
        /// </summary>
        /// <param name="value"></param>
        public void IncrementTimeOfLargeLeak(TimeSpan value)
        {
            IncrementTimeSpanStatistic(value, TimeAtTypes.LargeLeak);
        }


        /// <summary>
        /// Since we will divide by the total connection time in the complete summary method, we multiply
        /// these average things by the connection time so a finer time slice will yield more accurate averages
        /// </summary>
        /// <param name="newNinetyPctEPAP"></param>
        /// <param name="connectionDuration"></param>
        public void AccumulateNinetyPctEPAP(float newNinetyPctEPAP, TimeSpan connectionDuration)
        {
            // The value is weighted by seconds, so a later division by total connect seconds
            // yields a time-weighted mean.
            this.ninetyPctEPAPAccumulator += newNinetyPctEPAP * (float)connectionDuration.TotalSeconds;
        }

        /// <summary>
        /// Since we will divide by the total connection time in the complete summary method, we multiply
        /// these average things by the connection time so a finer time slice will yield more accurate averages
        /// </summary>
        /// <param name="newNinetyPctIPAP"></param>
        /// <param name="connectionDuration"></param>
        public void AccumulateNinetyPctIPAP(float newNinetyPctIPAP, TimeSpan connectionDuration)
        {
            this.ninetyPctIPAPAccumulator += newNinetyPctIPAP * (float)connectionDuration.TotalSeconds;
        }

        /// <summary>
        /// Adds the provided sample to the list from which the Min ExhaledVenTidalVolume will
        /// be chosen in the CompleteSummary method.
        /// </summary>
        /// <param name="sample"></param>
        public void RecordMinExhaledTidalVolumeSample(uint sample)
        {
            this.minExhaledTidalVolumeSamples.Add(sample);
        }

        /// <summary>
        /// Adds the provided sample to the list from which the Max ExhaledVenTidalVolume will
        /// be chosen in the CompleteSummary method.
        /// </summary>
        /// <param name="sample"></param>
        public void RecordMaxExhaledTidalVolumeSample(uint sample)
        {
            this.maxExhaledTidalVolumeSamples.Add(sample);
        }

        /// <summary>
        /// Since we are computing an average event count divided by the number of event hours, this method
        /// provides a standard way to perform this index calculation 
        /// </summary>
        /// <param name="eventCounter"></param>
        /// <param name="connectionTime"></param>
        /// <returns></returns>
        private static float ComputeIndex(uint eventCounter, TimeSpan connectionTime)
        {
            float totalConnectionHours = (float)connectionTime.TotalHours;

            if (totalConnectionHours != 0)
            {
                // Events per connected hour. For example, 12 events over 1.5 h gives 8. A zero
                // duration gives 0 instead of dividing by zero.
                return ((float)eventCounter / totalConnectionHours);
            }
            else
            {
                return 0;
            }
        }

        // Merge: called by UDF library to merge its state to the state of this one.
        public void Merge(VentFamilyMerlinSummaryBuilder builder)
        {
            if (builder != null)
            {
                // The builders are compared by reference. Builders from different session objects
                // throw, even if they hold the same data.
                if (this.session != builder.session)
                {
                    throw new UdfException("Cannot merge summary builders: session mismatch", UDFParserErrorType.SessionMismatch);
                }

                // Merge sums all the totals but not the in-progress connect or humidification
                // state. A connect still open in the other builder is dropped, and none of the
                // humidification durations or settings are merged.
                this.totalConnectDuration += builder.totalConnectDuration;

                this.ninetyPctEPAPAccumulator += builder.ninetyPctEPAPAccumulator;
                this.ninetyPctIPAPAccumulator += builder.ninetyPctIPAPAccumulator;

                this.minExhaledTidalVolumeSamples.AddRange(builder.minExhaledTidalVolumeSamples);
                this.maxExhaledTidalVolumeSamples.AddRange(builder.maxExhaledTidalVolumeSamples);


                this.TimeWeightedSampleCounter += builder.TimeWeightedSampleCounter;
                this.HypopneaCount += builder.HypopneaCount;
                this.ClearAirwayApneaCount += builder.ClearAirwayApneaCount;
                this.ObstructedAirwayApneaCount += builder.ObstructedAirwayApneaCount;
                this.RERACount += builder.RERACount;
                this.SevereSnoreCount += builder.SevereSnoreCount;
                this.AvgCpapAccumulator += builder.AvgCpapAccumulator;
                this.AvgIpapAccumulator += builder.AvgIpapAccumulator;
                this.AvgEpapAccumulator += builder.AvgEpapAccumulator;
                this.AvgPressureSupportAccumulator += builder.AvgPressureSupportAccumulator;
                this.AvgExhaledTidalVolumeAccumulator += builder.AvgExhaledTidalVolumeAccumulator;
                this.AvgTotalLeakAccumulator += builder.AvgTotalLeakAccumulator;
                this.AvgUnintendedLeakAccumulator += builder.AvgUnintendedLeakAccumulator;
                this.AvgPeakInspiratoryPatientFlowAccumulator += builder.AvgPeakInspiratoryPatientFlowAccumulator;
                this.AvgMinuteVentilationAccumulator += builder.AvgMinuteVentilationAccumulator;
                this.AvgBreathRateAccumulator += builder.AvgBreathRateAccumulator;
                this.AvgPercentOfPatientTriggeredBreathsAccumulator += builder.AvgPercentOfPatientTriggeredBreathsAccumulator;
                this.AvgPercentTiTotAccumulator += builder.AvgPercentTiTotAccumulator;


                // Time-at values add when both sides have one. Otherwise the side that has a value
                // is kept, and zero is written when neither does.
                TimeSpan? packagePeriodicBreathingTotalDuration = this.summary.GetStatistic(TimeAtTypes.PeriodicBreathing_AllWindows);
                TimeSpan? builderPeriodicBreathingTotalDuration = builder.summary.GetStatistic(TimeAtTypes.PeriodicBreathing_AllWindows);

                if (packagePeriodicBreathingTotalDuration.HasValue && builderPeriodicBreathingTotalDuration.HasValue)
                {
                    summary.SetStatistic(TimeAtTypes.PeriodicBreathing_AllWindows, packagePeriodicBreathingTotalDuration.Value.Add(builderPeriodicBreathingTotalDuration.Value));
                }
                else if (builderPeriodicBreathingTotalDuration.HasValue)
                {
                    summary.SetStatistic(TimeAtTypes.PeriodicBreathing_AllWindows, builderPeriodicBreathingTotalDuration.Value);
                }
                else if (!packagePeriodicBreathingTotalDuration.HasValue && !builderPeriodicBreathingTotalDuration.HasValue)
                {
                    summary.SetStatistic(TimeAtTypes.PeriodicBreathing_AllWindows, TimeSpan.Zero);
                }

                TimeSpan? currentLargeLeakDuration = summary.GetStatistic(TimeAtTypes.LargeLeak);
                TimeSpan? builderLargeLeakDuration = builder.summary.GetStatistic(TimeAtTypes.LargeLeak);

                if (currentLargeLeakDuration.HasValue && builderLargeLeakDuration.HasValue)
                {
                    summary.SetStatistic(TimeAtTypes.LargeLeak, currentLargeLeakDuration.Value.Add(builderLargeLeakDuration.Value));
                }
                else if (builderLargeLeakDuration.HasValue)
                {
                    summary.SetStatistic(TimeAtTypes.LargeLeak, builderLargeLeakDuration.Value);
                }
                else if (!currentLargeLeakDuration.HasValue && !builderLargeLeakDuration.HasValue)
                {
                    summary.SetStatistic(TimeAtTypes.LargeLeak, TimeSpan.Zero);
                }
            }
        }

        /// <summary>
        /// For a Merlin summary this creates the average statistic values and returns the
        /// populated summary for associating with its external parent
        /// </summary>
        /// <returns></returns>
        public MerlinSummary CompleteSummary(byte fcv)
        {
            if (TimeWeightedSampleCounter != 0)
            {
                // Every per-hour index and mean below is written only when at least one
                // time-weighted sample was counted. Otherwise these statistics stay as they were,
                // and the per-hour indexes are not set at all.
                summary.SetStatistic(MMAPTypes.ObstructiveAirway_ApneaIndex, ComputeIndex(ObstructedAirwayApneaCount, totalConnectDuration));
                summary.SetStatistic(MMAPTypes.ClearAirway_ApneaIndex, ComputeIndex(ClearAirwayApneaCount, totalConnectDuration));
                summary.SetStatistic(MMAPTypes.Hypopnea_Index, ComputeIndex(HypopneaCount, totalConnectDuration));
                summary.SetStatistic(MMAPTypes.RERA_Index, ComputeIndex(RERACount, totalConnectDuration));
                summary.SetStatistic(MMAPTypes.SevereSnore_Index, ComputeIndex(SevereSnoreCount, totalConnectDuration));


                if (TherapyModeUtilities.IsSinglePressureMode(this.session.TherapyMode))
                {
                    // Single-pressure modes report only CPAP. EPAP, IPAP, pressure support and the
                    // 90th-percentile values are left unset in that case.
                    summary.SetStatistic(MMAPTypes.CPAP, AvgCpapAccumulator / TimeWeightedSampleCounter);
                }
                else
                {
                    float duration = (float)totalConnectDuration.TotalSeconds;
                    // The 90th-percentile pressures were accumulated as value times seconds, so
                    // dividing by total connect seconds gives a time-weighted mean. For example,
                    // 10 over 600 s plus 12 over 1800 s gives (6000 + 21600) / 2400 = 11.5. The
                    // fields are overwritten with the mean, so a second call would divide again.
                    ninetyPctEPAPAccumulator = (duration != 0) ? ninetyPctEPAPAccumulator / duration : 0;
                    ninetyPctIPAPAccumulator = (duration != 0) ? ninetyPctIPAPAccumulator / duration : 0;

                    summary.SetStatistic(MMAPTypes.EPAP_At_90Percent, ninetyPctEPAPAccumulator);
                    summary.SetStatistic(MMAPTypes.IPAP_At_90Percent, ninetyPctIPAPAccumulator);

                    // These means divide by the sample count, not by connect time. They are only
                    // time-weighted if the callers already weighted each accumulated value.
                    summary.SetStatistic(MMAPTypes.EPAP, AvgEpapAccumulator / TimeWeightedSampleCounter);
                    summary.SetStatistic(MMAPTypes.IPAP, AvgIpapAccumulator / TimeWeightedSampleCounter);
                    summary.SetStatistic(MMAPTypes.PressureSupport, AvgPressureSupportAccumulator / TimeWeightedSampleCounter);
                }
                summary.SetStatistic(MMAPTypes.ExhVenTidalVol, AvgExhaledTidalVolumeAccumulator / TimeWeightedSampleCounter);
                summary.SetStatistic(MMAPTypes.TotalLeak, AvgTotalLeakAccumulator / TimeWeightedSampleCounter);
                summary.SetStatistic(MMAPTypes.Mean_UnintentionalLeak, AvgUnintendedLeakAccumulator / TimeWeightedSampleCounter);
                summary.SetStatistic(MMAPTypes.Inspiratory_PeakPatFlow, AvgPeakInspiratoryPatientFlowAccumulator / TimeWeightedSampleCounter);
                summary.SetStatistic(MMAPTypes.MinuteVentilation, AvgMinuteVentilationAccumulator / TimeWeightedSampleCounter);
                summary.SetStatistic(MMAPTypes.BreathRate, AvgBreathRateAccumulator / TimeWeightedSampleCounter);
                summary.SetStatistic(MMAPTypes.Mean_Ptrig, AvgPercentOfPatientTriggeredBreathsAccumulator / TimeWeightedSampleCounter);
                summary.SetStatistic(MMAPTypes.Mean_TiTtot, AvgPercentTiTotAccumulator / TimeWeightedSampleCounter);

                // Find the low percentile of the min exhaled volume values
                minExhaledTidalVolumeSamples.Sort();
                // The list is sorted in place, so the recorded sample order is lost once the
                // summary is completed.
                int index = (int)Math.Round((minExhaledTidalVolumeSamples.Count * 5) / 100.0);
                // Index = round(Count * 5 / 100), so 40 sorted samples give index 2 and 10 samples
                // give round(0.5) = 0. Math.Round rounds halves to even, so 30 samples give
                // round(1.5) = 2 and 50 samples give round(2.5) = 2. This indexes the list
                // directly, so an empty list throws here whenever TimeWeightedSampleCounter is
                // non-zero.
                summary.SetStatistic(MMAPTypes.ExhVtMin5thPctl, minExhaledTidalVolumeSamples[index]);

                // Find the high percentile of the max exhaled volume values
                maxExhaledTidalVolumeSamples.Sort();
                index = (int)Math.Round((maxExhaledTidalVolumeSamples.Count * 95) / 100.0) - 1;
                // Index = round(Count * 95 / 100) - 1, so 40 sorted samples give 38 - 1 = 37 and
                // 20 samples give 19 - 1 = 18. An empty list gives -1 and throws. A single sample
                // gives round(0.95) - 1 = 0, the only element.
                summary.SetStatistic(MMAPTypes.ExhVtMax95thPctl, maxExhaledTidalVolumeSamples[index]);


                float connectMinutes = (float)totalConnectDuration.TotalMinutes;
                TimeSpan? periodicBreathing = summary.GetStatistic(TimeAtTypes.PeriodicBreathing_AllWindows);

                // This makes sure the statistic exists so the percentage below always has a value
                // to read.
                if (!periodicBreathing.HasValue)
                {
                    periodicBreathing = TimeSpan.Zero;
                    summary.SetStatistic(TimeAtTypes.PeriodicBreathing_AllWindows, periodicBreathing.Value);
                }

                // The share of connected time spent in periodic breathing, as a percentage. For
                // example, 30 min out of 240 min gives 12.5. It is 0 when there was no connect
                // time.
                float periodicBreathingPercentage = (connectMinutes != 0) ? ((float)periodicBreathing.Value.TotalMinutes / connectMinutes) * 100 : 0;
                summary.SetStatistic(MMAPTypes.Percent_PeriodicBreathingEvents, periodicBreathingPercentage);
            }

            // Humidification figures are written only when fcv is 4 or more, and whether or not
            // any time-weighted samples exist.
            if (fcv >= 4)
            {
                summary.SetStatistic(TimeAtTypes.HumidificationSetting_Active, classicHumidificationTotalDuration);
                summary.SetStatistic(TimeAtTypes.HumidificationSetting_SysOneActive, systemOneHumidificationTotalDuration);
                summary.SetStatistic(TimeAtTypes.HumidificationSetting_HeatedTubeActive, heatedTubeHumidificationTotalDuration);
                summary.SetStatistic(TimeAtTypes.HumidificationConfiguration_PassoverActive, passoverHumidificationTotalDuration);
                summary.SetStatistic(TimeAtTypes.HumidificationConfiguration_DisconnectActive, disconnectedHumidificationTotalDuration);
                summary.SetStatistic(TimeAtTypes.HumidificationConfiguration_ErrorActive, errorHumidificationTotalDuration);

                if (heatedTubeHumidificationTotalDuration != TimeSpan.Zero)
                {
                    // The setting-times-seconds totals divided by heated-tube seconds give
                    // time-weighted averages. For example, level 3 for 100 s and level 5 for 300 s
                    // gives 1800 / 400 = 4.5. The check above avoids dividing by a zero duration.
                    summary.SetStatistic(MMAPTypes.HumidificationConfiguration_HeatedTube_AvgTemp, runningTotalHeatedTubeSetting / (float)heatedTubeHumidificationTotalDuration.TotalSeconds);
                    summary.SetStatistic(MMAPTypes.HumidificationConfiguration_HeatedTube_AvgHumidity, runningTotalHumidityLevelSetting / (float)heatedTubeHumidificationTotalDuration.TotalSeconds);
                }
                if (classicHumidificationTotalDuration + systemOneHumidificationTotalDuration != TimeSpan.Zero)
                {
                    // Both system-one kinds add into the same humidifier running total, so it is
                    // averaged over their combined duration.
                    summary.SetStatistic(MMAPTypes.HumidificationConfiguration_SysOne_AvgTemp, runningTotalHumidifierSetting / (float)(classicHumidificationTotalDuration + systemOneHumidificationTotalDuration).TotalSeconds);
                }

                // This reports the method active at the last period start, not the dominant one. A
                // value of -1 left from the start would wrap when cast to uint if the method's
                // settings were never given.
                summary.SetStatistic(CounterTypes.HumidificationConfiguration, (uint)currentHumidificationMethod);
                if (currentHumidificationMethod == HumidificationMethod.HeatedTube)
                {
                    summary.SetStatistic(CounterTypes.HumidificationConfiguration_HeatedTube_Temp, (uint)currentHeatedTubeSetting);
                    summary.SetStatistic(CounterTypes.HumidificationConfiguration_HeatedTube_Humidity, (uint)currentHumidityLevelSetting);
                }
                else if ((currentHumidificationMethod == HumidificationMethod.SysOneClassic) || (currentHumidificationMethod == HumidificationMethod.SysOneHotTube))
                {
                    summary.SetStatistic(CounterTypes.HumidificationConfiguration_SysOne_Temp, (uint)currentHumidifierSetting);
                }
                // The dominant method is the one with the longest total time. Ties keep the
                // earlier candidate in the check order, and if nothing was logged it stays
                // NotSupported.
                summary.SetStatistic(CounterTypes.HumidificationPeriods_DominantMethod, (uint)FindDominantHumidificationMethod());
                summary.SetStatistic(CounterTypes.HumidificationConfiguration_HeatedTube_TempVaries, heatedTubeSettingVaries ? (uint)1 : (uint)0);
                summary.SetStatistic(CounterTypes.HumidificationConfiguration_HeatedTube_HumidityVaries, humidityLevelSettingVaries ? (uint)1 : (uint)0);
                summary.SetStatistic(CounterTypes.HumidificationConfiguration_SysOne_TempVaries, humidifierSettingVaries ? (uint)1 : (uint)0);
            }

            return summary;
        }

        private void IncrementTimeSpanStatistic(TimeSpan value, TimeAtTypes timeAtType)
        {
            TimeSpan? currentValue = summary.GetStatistic(timeAtType);

            // The first increment creates the statistic when none is present yet.
            if (currentValue.HasValue)
            {
                summary.SetStatistic(timeAtType, currentValue.Value.Add(value));
            }
            else
            {
                summary.SetStatistic(timeAtType, value);
            }

        }

        #region Humidification-related methods

        /// <summary>
        /// Find the humidification method that has the most duration in the current Session
        /// </summary>
        private HumidificationMethod FindDominantHumidificationMethod()
        {
            HumidificationMethod dominantHumidificationMethod = HumidificationMethod.NotSupported;
            TimeSpan dominantHumidificationTotalDuration = TimeSpan.Zero;
            if (classicHumidificationTotalDuration > dominantHumidificationTotalDuration)
            {
                dominantHumidificationMethod = HumidificationMethod.SysOneClassic;
                dominantHumidificationTotalDuration = classicHumidificationTotalDuration;
            }
            if (systemOneHumidificationTotalDuration > dominantHumidificationTotalDuration)
            {
                dominantHumidificationMethod = HumidificationMethod.SysOneHotTube;
                dominantHumidificationTotalDuration = systemOneHumidificationTotalDuration;
            }
            if (heatedTubeHumidificationTotalDuration > dominantHumidificationTotalDuration)
            {
                dominantHumidificationMethod = HumidificationMethod.HeatedTube;
                dominantHumidificationTotalDuration = heatedTubeHumidificationTotalDuration;
            }
            if (passoverHumidificationTotalDuration > dominantHumidificationTotalDuration)
            {
                dominantHumidificationMethod = HumidificationMethod.Passover;
                dominantHumidificationTotalDuration = passoverHumidificationTotalDuration;
            }
            if (disconnectedHumidificationTotalDuration > dominantHumidificationTotalDuration)
            {
                // Time in the disconnected state is reported as the Pulmonary method.
                dominantHumidificationMethod = HumidificationMethod.Pulmonary;
                dominantHumidificationTotalDuration = disconnectedHumidificationTotalDuration;
            }
            if (errorHumidificationTotalDuration > dominantHumidificationTotalDuration)
            {
                dominantHumidificationMethod = HumidificationMethod.Error;
            }
            return dominantHumidificationMethod;
        }

        public void HumidificationPeriodStarts(TimeSpan currentHumidificationStartPoint, HumidificationMethod humidificationMethod, int heatedTubeSetting, int humidityLevelSetting, int humidifierSetting)
        {
            currentHumidificationMethod = humidificationMethod;
            startOfCurrentHumidification = currentHumidificationStartPoint;
            switch (humidificationMethod)
            {
                case HumidificationMethod.HeatedTube:
                    // A setting counts as varying only once a previous value exists, because -1
                    // marks "none seen yet". The flag is OR-ed, so once it is set it stays set.
                    heatedTubeSettingVaries |= (currentHeatedTubeSetting != -1 && currentHeatedTubeSetting != heatedTubeSetting);
                    humidityLevelSettingVaries |= (currentHumidityLevelSetting != -1 && currentHumidityLevelSetting != humidityLevelSetting);
                    currentHeatedTubeSetting = heatedTubeSetting;
                    currentHumidityLevelSetting = humidityLevelSetting;
                    break;
                case HumidificationMethod.SysOneClassic:
                case HumidificationMethod.SysOneHotTube:
                    humidifierSettingVaries |= (currentHumidifierSetting != -1 && currentHumidifierSetting != humidifierSetting);
                    currentHumidifierSetting = humidifierSetting;
                    break;
            }
        }

        public void HumidificationPeriodEnds(TimeSpan currentHumidificationEndPoint)
        {
            // This assumes a matching start was recorded. Without one,
            // startOfCurrentHumidification is still zero or the previous start, and the previous
            // method is credited again.
            TimeSpan humidificationPeriodDuration = currentHumidificationEndPoint - startOfCurrentHumidification;
            switch (currentHumidificationMethod)
            {
                case HumidificationMethod.SysOneClassic:
                    {
                        classicHumidificationTotalDuration += humidificationPeriodDuration;
                        // The setting is weighted by the period length in seconds, so the average
                        // in CompleteSummary is time-weighted.
                        runningTotalHumidifierSetting += currentHumidifierSetting * (float)humidificationPeriodDuration.TotalSeconds;
                    }
                    break;
                case HumidificationMethod.SysOneHotTube:
                    {
                        systemOneHumidificationTotalDuration += humidificationPeriodDuration;
                        runningTotalHumidifierSetting += currentHumidifierSetting * (float)humidificationPeriodDuration.TotalSeconds;
                    }
                    break;
                case HumidificationMethod.HeatedTube:
                    {
                        heatedTubeHumidificationTotalDuration += humidificationPeriodDuration;
                        runningTotalHeatedTubeSetting += currentHeatedTubeSetting * (float)humidificationPeriodDuration.TotalSeconds;
                        runningTotalHumidityLevelSetting += currentHumidityLevelSetting * (float)humidificationPeriodDuration.TotalSeconds;
                    }
                    break;
                case HumidificationMethod.Passover:
                        passoverHumidificationTotalDuration += humidificationPeriodDuration;
                    break;
                case HumidificationMethod.Pulmonary:
                        disconnectedHumidificationTotalDuration += humidificationPeriodDuration;
                    break;
                case HumidificationMethod.Error:
                        errorHumidificationTotalDuration += humidificationPeriodDuration;
                    break;
            }
        }
        #endregion

        #endregion
    }
}
