using System;
using CalveLin.TherapyDataContainers;
using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyDataContainers.PTD.Statistics.SessionSummary;
using CalveLin.TherapyDataContainers.DataParsing.Common;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv2
{
    /// <summary>
    /// Builder for assembly types Ventilator family devices, Encore therapy data containers (SessionSummary)
    /// </summary>
    public class VentFamilyYodaSummaryBuilder
    {
        /// <summary>
        /// Therapy Summary that is being build by the builder.
        /// </summary>
        private YodaSummary summary;

        /// <summary>
        /// The session for which the builder is creating the summary
        /// </summary>
        private TherapySession session;

        /// <summary>
        /// Flag to determine if connect periods are being tracked currently
        /// </summary>
        private bool currentlyTrackingConnect;

        /// <summary>
        /// Start time of the current connect period
        /// </summary>
        private TimeSpan currentConnectStart = new TimeSpan();

        /// <summary>
        /// Total duration of connects in the session
        /// </summary>
        private TimeSpan totalConnectDuration = new TimeSpan();

        /// <summary>
        /// Total number of obstructed airway apneas in a session
        /// </summary>
        private UInt32 obstructedAirwayApneaCount = 0;

        /// <summary>
        /// Total number os clear airway apneas in a session
        /// </summary>
        private UInt32 clearAirwayApneaCount = 0;

        /// <summary>
        /// Total number of apneas in a session (used for devices which do not support clear airway and obstructed airway statistics)
        /// </summary>
        private UInt32 apneaCount = 0;

        /// <summary>
        /// Total number of hypopnea in a session
        /// </summary>
        private UInt32 hypopneaCount = 0;

        /// <summary>
        /// Sample counter used when computing time weighted statistics
        /// </summary>
        private UInt32 timeWeightedSampleCounter = 0;

        /// <summary>
        /// Accululator to store the sum of cpap samples in therapy session
        /// </summary>
        private float cpapAccumulator = 0;

        /// <summary>
        /// Accululator to store the sum of ipap samples in therapy session
        /// </summary>
        private float ipapAccumulator = 0;

        /// <summary>
        /// Accululator to store the sum of epap samples in therapy session
        /// </summary>
        private float epapAccumulator = 0;

        /// <summary>
        /// Accumulator to track the sum of all total leak samples in the session.
        /// Used to compute the average total leak
        /// </summary>
        private float totalLeakAccumulator = 0;

        /// <summary>
        /// Accumulator to track the sum of all tidal volumes in the session
        /// Used to compute the average tidal volume
        /// </summary>
        private float exhaledTidalVolumeAccumulator = 0;

        /// <summary>
        /// Variable to accumulated all the peak inspiratory patient flow values to compute the average peak inspiratory patient flow
        /// </summary>
        private float peakInspiratoryPatientFlowAccumulator = 0;

        /// <summary>
        /// Variable to accumulated all the patient triggered breath percentages to compute the average patient triggered breath percentage
        /// </summary>
        private float percentOfPatientTriggeredBreathsAccumulator = 0;

        /// <summary>
        /// Variable to accumulated all the breath rate values to compute the average breath rate
        /// </summary>
        private float breathRateAccumulator = 0;

        /// <summary>
        /// Variable to accumulated all the percent Ti to Tot values to compute the average Ti to Tot percent
        /// </summary>
        private float percentTiTotAccumulator = 0;

        /// <summary>
        /// Variable to accumulated all the minute ventilation values to compute the average minute ventilation
        /// </summary>
        private float minuteVentilationAccumulator = 0;

        /// <summary>
        /// Variable to accumulated all the unintentional leak values to compute the average unintentional leak
        /// </summary>
        private float unintentionalLeakAccumulator = 0;

        /// <summary>
        /// -1 is a sentinel meaning no humidification period has started. It is cast into the enum
        /// and written out as UInt32 when no period was recorded.
        /// </summary>
        private HumidificationMethod currentHumidificationMethod = (HumidificationMethod)(-1);
        private TimeSpan startOfCurrentHumidification = TimeSpan.Zero;

        private bool heatedTubeSettingVaries = false;
        private bool humidityLevelSettingVaries = false;
        private bool humidifierSettingVaries = false;
        /// <summary>
        /// -1 marks that no setting has been seen yet. It is written cast to UInt32 when the method
        /// matches but was never set.
        /// </summary>
        private int currentHeatedTubeSetting = (int)(-1);
        private int currentHumidityLevelSetting = (int)(-1);
        private int currentHumidifierSetting = (int)(-1);

        private TimeSpan classicHumidificationTotalDuration = TimeSpan.Zero;
        private TimeSpan systemOneHumidificationTotalDuration = TimeSpan.Zero;
        private TimeSpan heatedTubeHumidificationTotalDuration = TimeSpan.Zero;
        private TimeSpan passoverHumidificationTotalDuration = TimeSpan.Zero;
        private TimeSpan disconnectedHumidificationTotalDuration = TimeSpan.Zero;
        private TimeSpan errorHumidificationTotalDuration = TimeSpan.Zero;
        private float runningTotalHeatedTubeSetting = 0;
        private float runningTotalHumidityLevelSetting = 0;
        private float runningTotalHumidifierSetting = 0;

        /// <summary>
        /// VentFamilyYodaSummaryBuilder Constructor
        /// </summary>
        public VentFamilyYodaSummaryBuilder()
        {
        }

        /// <summary>
        /// VentFamilyYodaSummaryBuilder Constructor
        /// </summary>
        /// <param name="session"></param>
        public VentFamilyYodaSummaryBuilder(TherapySession session)
        {
            SetMode(session);
        }

        public void SetHumidifierSetting(uint value)
        {
            // These calls throw a NullReferenceException if the session was never set, because the
            // summary is created in SetMode.
            this.summary.SetStatistic(CounterTypes.HumidifierSetting, value);
        }

        public void SetFlexSetting(uint value)
        {
            this.summary.SetStatistic(MMAPTypes.FlexLevel, value);
        }

        public uint ObstructedAirwayApneaCount
        {
            get { return obstructedAirwayApneaCount; }
            set { obstructedAirwayApneaCount = value; }
        }

        public uint ClearAirwayApneaCount
        {
            get { return clearAirwayApneaCount; }
            set { clearAirwayApneaCount = value; }
        }

        public uint ApneaCount
        {
            get { return apneaCount; }
            set { apneaCount = value; }
        }

        public uint HypopneaCount
        {
            get { return hypopneaCount; }
            set { hypopneaCount = value; }
        }

        public uint TimeWeightedSampleCounter
        {
            get { return timeWeightedSampleCounter; }
            set { timeWeightedSampleCounter = value; }
        }

        public float CpapAccumulator
        {
            get { return cpapAccumulator; }
            set { cpapAccumulator = value; }
        }

        public float IpapAccumulator
        {
            get { return ipapAccumulator; }
            set { ipapAccumulator = value; }
        }

        public float EpapAccumulator
        {
            get { return epapAccumulator; }
            set { epapAccumulator = value; }
        }

        public float TotalLeakAccumulator
        {
            get { return totalLeakAccumulator; }
            set { totalLeakAccumulator = value; }
        }

        public float ExhaledTidalVolumeAccumulator
        {
            get { return exhaledTidalVolumeAccumulator; }
            set { exhaledTidalVolumeAccumulator = value; }
        }

        public float PeakInspiratoryPatientFlowAccumulator
        {
            get { return peakInspiratoryPatientFlowAccumulator; }
            set { peakInspiratoryPatientFlowAccumulator = value; }
        }

        public float PercentOfPatientTriggeredBreathsAccumulator
        {
            get { return percentOfPatientTriggeredBreathsAccumulator; }
            set { percentOfPatientTriggeredBreathsAccumulator = value; }
        }

        public float BreathRateAccumulator
        {
            get { return breathRateAccumulator; }
            set { breathRateAccumulator = value; }
        }

        public float PercentTiTotAccumulator
        {
            get { return percentTiTotAccumulator; }
            set { percentTiTotAccumulator = value; }
        }

        public float MinuteVentilationAccumulator
        {
            get { return minuteVentilationAccumulator; }
            set { minuteVentilationAccumulator = value; }
        }

        public float UnintentionalLeakAccumulator
        {
            get { return unintentionalLeakAccumulator; }
            set { unintentionalLeakAccumulator = value; }
        }

        /// <summary>
        /// Set a UInt32 therapy setting
        /// </summary>
        /// <param name="setting"></param>
        /// <param name="value"></param>
        public void RecordSetting(CounterTypes setting, UInt32 value) 
        {
            this.summary.SetStatistic(setting, value);
        }

        /// <summary>
        /// Set a float therapy setting
        /// </summary>
        /// <param name="setting"></param>
        /// <param name="value"></param>
        public void RecordSetting(MMAPTypes setting, float value) 
        {
            this.summary.SetStatistic(setting, value);
        }

        /// <summary>
        /// Set the therapy session
        /// </summary>
        /// <param name="session"></param>
        public void SetMode(TherapySession session)
        {
            // Store the session
            this.session = session;

            // The summary is created only once, so calling this again keeps the statistics already
            // set and only changes the therapy mode.
            if (this.summary == null)
            {
                this.summary = new YodaSummary(session.TherapyMode);
            }
            else
            {
                this.summary.TherapyMode = session.TherapyMode;
            }
        }

        /// <summary>
        /// Set the start of the connect period
        /// </summary>
        /// <param name="relativeTime"></param>
        public void SetConnectStart(TimeSpan relativeTime)
        {
            // A repeated start while already connected is ignored, so the earliest start of the
            // open period is kept.
            if (!currentlyTrackingConnect)
            {
                currentConnectStart = relativeTime;
            }

            currentlyTrackingConnect = true;
        }

        /// <summary>
        /// Set the end of the connect period
        /// </summary>
        /// <param name="currentConnectEnd"></param>
        /// <returns></returns>
        public TimeSpan SetConnectEnd(TimeSpan currentConnectEnd)
        {
            // Start with a zero value
            TimeSpan connectPeriod = new TimeSpan();

            // We only want to compute durations if currently tracking connect
            if (currentlyTrackingConnect)
            {
                // Compute the duration of this connect period and add it to the total connect duration
                connectPeriod = currentConnectEnd - currentConnectStart;
                // A negative span is added as is when the end comes before the start.
                totalConnectDuration += connectPeriod;
                currentConnectStart = new TimeSpan();
            }

            // An end without a start returns zero and leaves the total unchanged.
            currentlyTrackingConnect = false;

            // Return the duration
            return connectPeriod;
        }

        /// <summary>
        /// Merge another builder
        /// </summary>
        /// <param name="builder"></param>
        public void Merge(VentFamilyYodaSummaryBuilder builder)
        {
            // A null builder is silently ignored.
            if (builder != null)
            {
                // Ensure the other builder references the same session.
                if (this.session != builder.session)
                {
                    // The check compares references, so two separately created sessions with equal
                    // contents still mismatch.
                    throw new UdfException("Cannot merge summary builders: session mismatch", UDFParserErrorType.COMMON_UI_ERROR_LOG_ENTRIES);
                }

                // Update the total duration with the connect duration from the other builder
                this.totalConnectDuration += builder.totalConnectDuration;

                // Accumulate values from the other builder
                this.timeWeightedSampleCounter += builder.timeWeightedSampleCounter;
                this.obstructedAirwayApneaCount += builder.obstructedAirwayApneaCount;
                this.clearAirwayApneaCount += builder.clearAirwayApneaCount;
                this.apneaCount += builder.apneaCount;
                this.hypopneaCount += builder.hypopneaCount;
                this.cpapAccumulator += builder.cpapAccumulator;
                this.ipapAccumulator += builder.ipapAccumulator;
                this.epapAccumulator += builder.epapAccumulator;
                this.totalLeakAccumulator += builder.totalLeakAccumulator;
                this.exhaledTidalVolumeAccumulator += builder.exhaledTidalVolumeAccumulator;
                this.peakInspiratoryPatientFlowAccumulator += builder.peakInspiratoryPatientFlowAccumulator;
                this.percentOfPatientTriggeredBreathsAccumulator += builder.percentOfPatientTriggeredBreathsAccumulator;
                this.breathRateAccumulator += builder.breathRateAccumulator;
                this.percentTiTotAccumulator += builder.percentTiTotAccumulator;
                this.minuteVentilationAccumulator += builder.minuteVentilationAccumulator;
                this.unintentionalLeakAccumulator += builder.unintentionalLeakAccumulator;
            }
        }

        /// <summary>
        /// Compute the summary and return the computed instance
        /// </summary>
        /// <returns></returns>
        public YodaSummary CompleteSummary(Byte fcv)
        {
            // This throws if SetMode was never called, because session is null for a builder made
            // with the parameterless constructor.
            YodaTherapyData tsd = session.DeviceSpecificTherapySessionData as YodaTherapyData;
            if (tsd == null)
            {
                throw new UdfException("Unexpected null value of CSeriesTherapySession", UDFParserErrorType.COMMON_UI_ERROR_LOG_ENTRIES);
            }

            // Indices are events per connected hour. For example, 12 hypopneas over 3 hours of
            // connect time gives 4.
            float totalHours = (float)this.totalConnectDuration.TotalHours;


            // AHI Improvement - AHI is computed only if the device supports three apnea types - obstructed, clear and mixed apnea 
            if (tsd.DeviceSupportsAHI)
            {
                // Set the obstructed airway apnea index.
                this.summary.SetStatistic(MMAPTypes.ObstructedAirwayApneaIndex, ComputeIndex(totalHours, obstructedAirwayApneaCount));

                // Set the clear airway apnea index.
                this.summary.SetStatistic(MMAPTypes.ClearAirwayApneaIndex, ComputeIndex(totalHours, clearAirwayApneaCount));

                // Set the hypopnea index.
                this.summary.SetStatistic(MMAPTypes.HypopneaIndex, ComputeIndex(totalHours, hypopneaCount));
            }
            else
            {
                // Devices without AHI support report only the combined apnea count and its index.
                // The separate obstructed, clear and hypopnea counts are not written in this
                // branch.
                this.summary.SetStatistic(CounterTypes.ApneaCount, this.apneaCount);
                this.summary.SetStatistic(MMAPTypes.ApneaIndex, ComputeIndex(totalHours, apneaCount));
            }

            // If there is at least one time weighted sample count, compute averages for all time weighted stats
            if (this.timeWeightedSampleCounter > 0)
            {

                // A nonzero fcv selects the single-pressure average only in single-pressure modes.
                // With fcv zero, IPAP and EPAP averages are written even in those modes.
                if (TherapyModeUtilities.IsSinglePressureMode(session.TherapyMode) && fcv > 0)
                {
                    // Compute the average cpap pressure
                    // PTD field ID 7
                    this.summary.SetStatistic(MMAPTypes.PressureAverage, cpapAccumulator / this.timeWeightedSampleCounter);
                }
                else
                {

                    // Compute the ipap and epap averages
                    this.summary.SetStatistic(MMAPTypes.IpapAverage, ipapAccumulator / this.timeWeightedSampleCounter);
                    this.summary.SetStatistic(MMAPTypes.EpapAverage, epapAccumulator / this.timeWeightedSampleCounter);
                }

                // Compute the average total leak
                this.summary.SetStatistic(MMAPTypes.TotalLeakAverage, totalLeakAccumulator / this.timeWeightedSampleCounter);

                // Compute the average tidal volume
                this.summary.SetStatistic(MMAPTypes.AverageTidalVolume, exhaledTidalVolumeAccumulator / this.timeWeightedSampleCounter);

                // Compute the average peak inspiratory flow
                this.summary.SetStatistic(MMAPTypes.AveragePIF, peakInspiratoryPatientFlowAccumulator / this.timeWeightedSampleCounter);

                // Compute the average patient triggered breaths percentage
                this.summary.SetStatistic(MMAPTypes.AveragePatientTriggeredBreaths, percentOfPatientTriggeredBreathsAccumulator / this.timeWeightedSampleCounter);

                // Compute the average breath rate
                this.summary.SetStatistic(MMAPTypes.AverageBreathRate, breathRateAccumulator / this.timeWeightedSampleCounter);

                // Compute the average percent Ti to Tot
                this.summary.SetStatistic(MMAPTypes.AveragePercentTiToTot, percentTiTotAccumulator / this.timeWeightedSampleCounter);

                // Compute the average minute ventilation
                this.summary.SetStatistic(MMAPTypes.AverageMinuteVent, minuteVentilationAccumulator / this.timeWeightedSampleCounter);

                // Compute the average unintentional leak
                if (fcv > 0)
                {
                    this.summary.SetStatistic(MMAPTypes.AverageUnintentionalLeak, unintentionalLeakAccumulator / this.timeWeightedSampleCounter);
                }
            }

            /*********************
             *  Humidification  
             *********************/

            if (fcv > 0)
            {
                this.summary.SetStatistic(TimeAtTypes.HumidifierClassicOn, classicHumidificationTotalDuration);
                this.summary.SetStatistic(TimeAtTypes.HumidifierSystemOneOn, systemOneHumidificationTotalDuration);
                this.summary.SetStatistic(TimeAtTypes.HumidifierHeatedTubeOn, heatedTubeHumidificationTotalDuration);
                this.summary.SetStatistic(TimeAtTypes.HumidifierPassoverOn, passoverHumidificationTotalDuration);
                this.summary.SetStatistic(TimeAtTypes.HumidifierDisconnectOn, disconnectedHumidificationTotalDuration);
                this.summary.SetStatistic(TimeAtTypes.HumidifierErrorOn, errorHumidificationTotalDuration);

                // Mean settings
                if (heatedTubeHumidificationTotalDuration != TimeSpan.Zero)
                {
                    this.summary.SetStatistic(MMAPTypes.HumidifierHeatedTubeSettingMean, runningTotalHeatedTubeSetting / (float)heatedTubeHumidificationTotalDuration.TotalSeconds);
                    this.summary.SetStatistic(MMAPTypes.HumidifierHeatedTubeHumiditySettingMean, runningTotalHumidityLevelSetting / (float)heatedTubeHumidificationTotalDuration.TotalSeconds);
                }
                if ((classicHumidificationTotalDuration + systemOneHumidificationTotalDuration) != TimeSpan.Zero)
                {
                    // The shared Classic and SystemOne running total is divided by their combined
                    // seconds, which keeps the mean consistent with how HumidificationPeriodEnds
                    // adds to it.
                    this.summary.SetStatistic(MMAPTypes.HumidifierSetting, runningTotalHumidifierSetting / (float)(classicHumidificationTotalDuration + systemOneHumidificationTotalDuration).TotalSeconds);
                }

                // Current settings
                this.summary.SetStatistic(CounterTypes.HumidificationMethod, (UInt32)currentHumidificationMethod);
                // The current settings follow the last method started. The Passover, Disconnected,
                // Error and never-set cases write only the method itself.
                if (currentHumidificationMethod == HumidificationMethod.HeatedTube)
                {
                    this.summary.SetStatistic(CounterTypes.HumidifierHeatedTubeSetting, (UInt32)currentHeatedTubeSetting);
                    this.summary.SetStatistic(CounterTypes.HumidifierHeatedTubeHumiditySetting, (UInt32)currentHumidityLevelSetting);
                }
                else if (currentHumidificationMethod == HumidificationMethod.Classic || currentHumidificationMethod == HumidificationMethod.SystemOne)
                {
                    this.summary.SetStatistic(CounterTypes.HumidifierSetting, (UInt32)currentHumidifierSetting);
                }

                // Dominant settings
                this.summary.SetStatistic(CounterTypes.HumidificationDominantMethod, (UInt32)this.FindDominantHumidificationMethod());
                // These flags are not carried over by Merge, so they reflect only this builder's
                // own humidification calls.
                this.summary.SetStatistic(CounterTypes.HumidificationHeatedTubeSettingVaries, (UInt32)(heatedTubeSettingVaries ? 1 : 0));
                this.summary.SetStatistic(CounterTypes.HumidificationHeatedTubeHumiditySettingVaries, (UInt32)(humidityLevelSettingVaries ? 1 : 0));
                this.summary.SetStatistic(CounterTypes.HumidificationHumidifierSettingVaries, (UInt32)(humidifierSettingVaries ? 1 : 0));
            }

            return this.summary;
        }

        /// <summary>
        /// Utility function to compute an index value. Index value is the counter divided by the total hours.
        /// </summary>
        /// <param name="totalHours"></param>
        /// <param name="counter"></param>
        /// <returns></returns>
        private static float ComputeIndex(float totalHours, uint counter)
        {
            // Zero connect time yields an index of 0 instead of infinity or NaN.
            return (totalHours == 0) ? 0 : (counter / totalHours);
        }

        /// <summary>
        /// Ties keep the method tested first, in the order Classic, SystemOne, HeatedTube,
        /// Passover, Disconnected, Error, because each comparison is strict. If every duration is
        /// zero, the result stays at the -1 sentinel.
        /// </summary>
        private HumidificationMethod FindDominantHumidificationMethod()
        {
            // -1 is not one of the named methods and means no humidification time was recorded.
            var dominantHumidificationMethod = (HumidificationMethod)(-1);
            var maxHumidificationTime = TimeSpan.Zero;
            if (classicHumidificationTotalDuration > maxHumidificationTime)
            {
                dominantHumidificationMethod = HumidificationMethod.Classic;
                maxHumidificationTime = classicHumidificationTotalDuration;
            }
            if (systemOneHumidificationTotalDuration > maxHumidificationTime)
            {
                dominantHumidificationMethod = HumidificationMethod.SystemOne;
                maxHumidificationTime = systemOneHumidificationTotalDuration;
            }
            if (heatedTubeHumidificationTotalDuration > maxHumidificationTime)
            {
                dominantHumidificationMethod = HumidificationMethod.HeatedTube;
                maxHumidificationTime = heatedTubeHumidificationTotalDuration;
            }
            if (passoverHumidificationTotalDuration > maxHumidificationTime)
            {
                dominantHumidificationMethod = HumidificationMethod.Passover;
                maxHumidificationTime = passoverHumidificationTotalDuration;
            }
            if (disconnectedHumidificationTotalDuration > maxHumidificationTime)
            {
                dominantHumidificationMethod = HumidificationMethod.Disconnected;
                maxHumidificationTime = disconnectedHumidificationTotalDuration;
            }
            if (errorHumidificationTotalDuration > maxHumidificationTime)
            {
                dominantHumidificationMethod = HumidificationMethod.Error;
            }
            return dominantHumidificationMethod;
        }

        public void HumidificationPeriodStarts(TimeSpan currentHumidificationStartPoint, HumidificationMethod humidificationMethod, int heatedTubeSetting, int humidityLevelSetting, int humidifierSetting)
        {
            // The method and start are overwritten even if the previous period never ended, so
            // that period's time is lost.
            currentHumidificationMethod = humidificationMethod;
            startOfCurrentHumidification = currentHumidificationStartPoint;
            switch (humidificationMethod)
            {
                case HumidificationMethod.HeatedTube:
                    // The -1 sentinel means no earlier heated tube period, so the first one never
                    // marks a change. Once set, the flag stays true for the rest of the builder's
                    // life.
                    heatedTubeSettingVaries = heatedTubeSettingVaries || ((currentHeatedTubeSetting != -1) && (currentHeatedTubeSetting != heatedTubeSetting));
                    humidityLevelSettingVaries = humidityLevelSettingVaries || ((currentHumidityLevelSetting != -1) && (currentHumidityLevelSetting != humidityLevelSetting));
                    currentHeatedTubeSetting = heatedTubeSetting;
                    currentHumidityLevelSetting = humidityLevelSetting;
                    break;
                case HumidificationMethod.Classic:
                case HumidificationMethod.SystemOne:
                    // Classic and SystemOne are compared against one shared current setting, so a
                    // switch between them with a different value counts as a variation.
                    humidifierSettingVaries = humidifierSettingVaries || ((currentHumidifierSetting != -1) && (currentHumidifierSetting != humidifierSetting));
                    currentHumidifierSetting = humidifierSetting;
                    break;
            }
        }

        public void HumidificationPeriodEnds(TimeSpan currentHumidificationEndPoint)
        {
            var currentHumidificationDuration = currentHumidificationEndPoint - startOfCurrentHumidification;
            // The duration is measured from the last recorded start, so an end without a matching
            // start counts from TimeSpan.Zero or from the previous period's start, and overlapping
            // or repeated calls are not guarded against. A duration that falls under none of the
            // listed methods, including the initial -1 value, is dropped.
            switch (currentHumidificationMethod)
            {
                case HumidificationMethod.Classic:
                    classicHumidificationTotalDuration += currentHumidificationDuration;
                    // The setting is weighted by the period's length in seconds, so
                    // CompleteSummary can divide by total seconds to get a time-weighted mean. For
                    // example, setting 3 for 600 s and setting 5 for 1800 s gives (1800 + 9000) /
                    // 2400 = 4.5.
                    runningTotalHumidifierSetting += (currentHumidifierSetting * (float)currentHumidificationDuration.TotalSeconds);
                    break;
                case HumidificationMethod.SystemOne:
                    systemOneHumidificationTotalDuration += currentHumidificationDuration;
                    // Classic and SystemOne share one running total because CompleteSummary
                    // divides it by the sum of both durations.
                    runningTotalHumidifierSetting += (currentHumidifierSetting * (float)currentHumidificationDuration.TotalSeconds);
                    break;
                case HumidificationMethod.HeatedTube:
                    heatedTubeHumidificationTotalDuration += currentHumidificationDuration;
                    // The heated tube setting and the humidity level setting share the heated tube
                    // duration as their only denominator.
                    runningTotalHeatedTubeSetting += (currentHeatedTubeSetting * (float)currentHumidificationDuration.TotalSeconds);
                    runningTotalHumidityLevelSetting += (currentHumidityLevelSetting * (float)currentHumidificationDuration.TotalSeconds);
                    break;
                case HumidificationMethod.Passover:
                    passoverHumidificationTotalDuration += currentHumidificationDuration;
                    break;
                case HumidificationMethod.Disconnected:
                    disconnectedHumidificationTotalDuration += currentHumidificationDuration;
                    break;
                case HumidificationMethod.Error:
                    errorHumidificationTotalDuration += currentHumidificationDuration;
                    break;
            }
        }
    }
}
