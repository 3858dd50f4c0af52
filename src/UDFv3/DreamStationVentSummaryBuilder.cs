using System;

using CalveLin.TherapyDataContainers;
using CalveLin.TherapyDataContainers.DataParsing.Common;
using CalveLin.TherapyDataContainers.DataParsing.UDF;
using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyDataContainers.PTD.DeviseSpecificTherapySession;
using CalveLin.TherapyDataContainers.PTD.Statistics;
using CalveLin.TherapyDataContainers.PTD.Statistics.SessionSummary;
using CalveLin.TherapyParsing.BitArgumentParser;
using CalveLin.TherapyParsing.UDF.Decoders.UDFv3;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv3
{
    public class DreamStationVentSummaryBuilder : BaseUDFV3SummaryBuilder
    {
        #region Member Variables

        private DreamstationVentSeriesSummary summary;
        /// <summary>
        /// Duration of the most recent connect, used to weight the
        /// accumulated averages.
        /// </summary>
        private TimeSpan lastConnectionDuration = new TimeSpan(0);

        // This field tracks the start of the current connect period
        // It is zero while between connects
        private TimeSpan currentConnectStart;

        // This field tracks the total network connected time for the session.
        private TimeSpan totalConnectDuration;

        // This flag tracks whether we are currently in a connection period.
        private bool currentlyTrackingConnect;

        // Tracks the humidification method of the current humidification period.
        private HumidificationMethod currentHumidificationMethod = HumidificationMethod.Unknown;

        // Tracks the start point of the active humidification period
        private TimeSpan startOfCurrentHumidification = TimeSpan.Zero;

        private bool heatedTubeSettingVaries;
        private bool humidityLevelSettingVaries;
        private bool humidifierSettingVaries;

        private int currentHeatedTubeSetting = -1;
        private int currentHumidityLevelSetting = -1;
        private int currentHumidifierSetting = -1;

        private float runningTotalHeatedTubeSetting;
        private float runningTotalHumidityLevelSetting;
        private float runningTotalHumidifierSetting;

        private TimeSpan classicHumidificationTotalDuration = TimeSpan.Zero;
        private TimeSpan systemOneHumidificationTotalDuration = TimeSpan.Zero;
        private TimeSpan heatedTubeHumidificationTotalDuration = TimeSpan.Zero;
        private TimeSpan passoverHumidificationTotalDuration = TimeSpan.Zero;
        private TimeSpan disconnectedHumidificationTotalDuration = TimeSpan.Zero;
        private TimeSpan errorHumidificationTotalDuration = TimeSpan.Zero;

        private TherapySession session;

        // Used to compute average EPAP
        private float averageEPAPAccumulator;

        // Used to compute 90% EPAP
        private float ninetyPctEPAPAccumulator;

        // Used to compute average IPAP
        private float averageIPAPAccumulator;

        // Used to compute 90% IPAP
        private float ninetyPctIPAPAccumulator;

        // Used to compute average CPAP
        private float averageCPAPAccumulator;

        // Used to compute average Pressure Support
        private float averagePSAccumulator;

        // Used to compute average Leak
        private float averageLeakAccumulator;

        // Used to compute average Breath Rate
        private float averageBreathRateAccumulator;

        // Used to compute average Tidal Volume
        private float averageTidalVolumeAccumulator;

        // Used to compute percentage of patient triggered breaths
        private float averagePctPatientTriggeredBreathsAccumulator;

        // Used to compute average minute ventilation
        private float averageMinuteVentilationAccumulator;

        // Used to compute average unintended leak.
        private float averageUnintendedLeakAccumulator;

        // Used to compute Obstructive Airway Apnea index
        private uint obstructedAirwayApneaCounter;

        // Used to compute Clear Airway Apnea index
        private uint clearAirwayApneaCounter;

        // Used to compute Severe Snore index
        private uint severeSnoreCounter;

        // Used to compute Obstructive Airway Hypopnea index
        private uint obstructedAirwayHypopneaCounter;

        // Used to compute Large Leak AH index
        private uint largeLeakAHCounter;

        // Used to compute RERA index
        private uint reraCounter;

        // Used to compute Clear Airway Hypopnea index
        private uint clearAirwayHypopneaCounter;

        #endregion Member Variables

        #region Constructors

        public DreamStationVentSummaryBuilder(TherapySession session)
        {
            TherapyModes mode = session.TherapyMode;
            this.session = session;
            // The summary field is always null during construction, so a new summary is created
            // here.
            if (summary == null)
            {
                summary = new DreamstationVentSeriesSummary(mode);
            }
            else
            {
                summary.TherapyMode = mode;
            }

            // All humidification time statistics start at zero so they exist even if
            // CompleteSummary is never reached. CompleteSummary overwrites them with the totals.
            SetStatistic(TimeAtTypes.Classic_Humidification, TimeSpan.Zero);
            SetStatistic(TimeAtTypes.System_One_Humidification, TimeSpan.Zero);
            SetStatistic(TimeAtTypes.Heated_Tube, TimeSpan.Zero);
            SetStatistic(TimeAtTypes.Passover_Humidification, TimeSpan.Zero);
            SetStatistic(TimeAtTypes.Disconnected_Humidification, TimeSpan.Zero);
            SetStatistic(TimeAtTypes.Error_Humidification, TimeSpan.Zero);

        }

        #endregion Constructors

        #region Public Properties

        public TherapyModes TherapyMode
        {
            get { return summary.TherapyMode; }
        }

        /// <summary>
        /// Indicates whether the therapy session was run with Automated Airway Management turned on.
        /// </summary>
        public bool AutomatedAirwayManagementOn
        {
            get { return summary.AutomatedAirwayManagementOn; }
        }
        #endregion Public Properties

        #region Public Methods

        public override void SetMode(TherapyModes mode)
        {
            if (summary == null)
            {
                summary = new DreamstationVentSeriesSummary(mode);
            }
            else
            {
                this.summary.TherapyMode = mode;
            }
        }

        public override void SetStatistic(TimeAtTypes setting, TimeSpan value)
        {
            summary.SetStatistic(setting, value);
        }

        public override void SetStatistic(MMAPTypes setting, float value)
        {
            summary.SetStatistic(setting, value);
        }

        internal void SetConnectStart(TimeSpan relativeTime)
        {
            // A second start while already tracking keeps the earlier start, so repeated starts do
            // not shorten the period.
            if (!currentlyTrackingConnect)
            {
                currentConnectStart = relativeTime;
            }
            currentlyTrackingConnect = true;
        }

        public override void SetStatistic(CounterTypes setting, uint value)
        {
            summary.SetStatistic(setting, value);
        }

        public override void SetVariant(TherapyModeVariantFlags modeVariant)
        {
            // The variant is ignored if no summary exists yet. Because the constructor always
            // creates one, this normally applies.
            if (summary != null)                
            {
                summary.ModeVariant = modeVariant;
            }
        }

        internal TimeSpan SetConnectEnd(TimeSpan currentConnectEnd)
        {
            var thisConnectDuration = TimeSpan.Zero;

            if (currentlyTrackingConnect)
            {

                // This is the only place connect time adds to the total that CompleteSummary
                // divides by. An end without a matching start adds nothing and returns zero.
                thisConnectDuration = currentConnectEnd - currentConnectStart;
                totalConnectDuration += thisConnectDuration;

                // The start is reset to zero between connects, as the field's comment describes.
                currentConnectStart = TimeSpan.Zero;
            }
            currentlyTrackingConnect = false;

            return thisConnectDuration;
        }

        /// <summary>
        /// After a connect, the envelope parser needs to know how long the connect
        /// lasted, which is recorded with this call.
        /// </summary>
        /// <param name="duration">timespan for last connection</param>
        internal void SetLastConnectionDuration(TimeSpan duration)
        {
            // This value weights every later Accumulate call until it is set again.
            lastConnectionDuration = duration;
        }

        /// <summary>
        /// Call this function when a humidification period is to end
        /// </summary>
        /// <param name="currentHumidificationEndPoint">Indicates where the humidification period is to end</param>
        internal void HumidificationPeriodEnds(TimeSpan currentHumidificationEndPoint)
        {
            // The duration runs from the start recorded by the last HumidificationPeriodStarts
            // call. If no period was started, the start is TimeSpan.Zero and the method is
            // Unknown, which matches no case here, so nothing is added.
            var humidificationDuration = currentHumidificationEndPoint - startOfCurrentHumidification;
            switch (currentHumidificationMethod)
            {
                case HumidificationMethod.Classic:
                    classicHumidificationTotalDuration += humidificationDuration;
                    // The setting is weighted by the seconds it was in force, so CompleteSummary
                    // can divide by total time to get a time-weighted mean. For example, setting 3
                    // for 600 s and setting 5 for 1200 s gives 1800 + 6000 = 7800, and 7800 / 1800
                    // = 4.33.
                    runningTotalHumidifierSetting += currentHumidifierSetting * (float)humidificationDuration.TotalSeconds;
                    break;
                case HumidificationMethod.SystemOne:
                    systemOneHumidificationTotalDuration += humidificationDuration;
                    // Classic and SystemOne share one running total, and CompleteSummary divides
                    // it by their combined duration.
                    runningTotalHumidifierSetting += currentHumidifierSetting * (float)humidificationDuration.TotalSeconds;
                    break;
                case HumidificationMethod.HeatedTube:
                    heatedTubeHumidificationTotalDuration += humidificationDuration;
                    // Heated tube and humidity level settings are both weighted by the heated tube
                    // period only. Passover, Disconnected and Error periods add time but no
                    // setting.
                    runningTotalHeatedTubeSetting += currentHeatedTubeSetting * (float)humidificationDuration.TotalSeconds;
                    runningTotalHumidityLevelSetting += currentHumidityLevelSetting * (float)humidificationDuration.TotalSeconds;
                    break;
                case HumidificationMethod.Passover:
                    passoverHumidificationTotalDuration += humidificationDuration;
                    break;
                case HumidificationMethod.Disconnected:
                    disconnectedHumidificationTotalDuration += humidificationDuration;
                    break;
                case HumidificationMethod.Error:
                    errorHumidificationTotalDuration += humidificationDuration;
                    break;
            }
        }

        /// <summary>
        /// Call this function when a humidification period is to start.
        /// </summary>
        /// <param name="currentHumidificationStartPoint">Indicates where the humidification period is to start</param>
        /// <param name="humidificationMethod">The humidification method</param>
        /// <param name="heatedTubeSetting">The standard heated tube setting as given in the envelope.</param>
        /// <param name="humidityLevelSetting">Humidity level setting</param>
        /// <param name="humidifierSetting">Humidifier setting</param>
        internal void HumidificationPeriodStarts(TimeSpan currentHumidificationStartPoint, HumidificationMethod humidificationMethod, int heatedTubeSetting, int humidityLevelSetting, int humidifierSetting)
        {
            currentHumidificationMethod = humidificationMethod;
            startOfCurrentHumidification = currentHumidificationStartPoint;
            switch (humidificationMethod)
            {
                case HumidificationMethod.HeatedTube:
                    // A setting "varies" only once a previous value exists (not the -1 sentinel)
                    // and differs. Once set, the flag stays true for the rest of the session. The
                    // first period never sets it.
                    heatedTubeSettingVaries = heatedTubeSettingVaries || currentHeatedTubeSetting != -1 && currentHeatedTubeSetting != heatedTubeSetting;
                    humidityLevelSettingVaries = humidityLevelSettingVaries || currentHumidityLevelSetting != -1 && currentHumidityLevelSetting != humidityLevelSetting;
                    currentHeatedTubeSetting = heatedTubeSetting;
                    currentHumidityLevelSetting = humidityLevelSetting;
                    break;
                case HumidificationMethod.Classic:
                case HumidificationMethod.SystemOne:
                    // This comparison runs only for Classic and SystemOne starts, so a heated tube
                    // period in between does not reset or compare the humidifier setting.
                    humidifierSettingVaries = humidifierSettingVaries || currentHumidifierSetting != -1 && currentHumidifierSetting != humidifierSetting;
                    currentHumidifierSetting = humidifierSetting;
                    break;
            }
        }

        /// <summary>
        /// This function adds the specified average EPAP value to the EPAP accumulator.
        /// </summary>
        internal void AccumulateAverageEPAP(float newAverageEPAP)
        {
            // Every accumulator multiplies by lastConnectionDuration, so SetLastConnectionDuration
            // must be called before the envelope's values are accumulated. Otherwise they are
            // weighted by the previous connect's length, or by zero at first. Dividing by total
            // connect seconds later yields the time-weighted mean.
            averageEPAPAccumulator += newAverageEPAP * (float)lastConnectionDuration.TotalSeconds;
        }

        /// <summary>
        /// This function adds the specified ninety percent Expiratory Pressure
        /// provided by the envelope to the accumulator.
        /// </summary>
        internal void AccumulateNinetyPctEPAPPressure(float newNinetyPctEPAPPressure)
        {
            ninetyPctEPAPAccumulator += newNinetyPctEPAPPressure * (float)lastConnectionDuration.TotalSeconds;
        }

        /// <summary>
        /// This function adds the specified ninety percent Inspiratory Pressure
        /// provided by the envelope to the accumulator.
        /// </summary>
        internal void AccumulateNinetyPctIPAPPressure(float newNinetyPctIPAPPressure)
        {
            ninetyPctIPAPAccumulator += newNinetyPctIPAPPressure * (float)lastConnectionDuration.TotalSeconds;
        }

        /// <summary>
        /// This function adds the specified average Inspiratory Pressure
        /// provided by the most recent Vent envelope to the accumulator.
        /// </summary>
        internal void AccumulateAverageIPAP(float newAverageIPAP)
        {
            averageIPAPAccumulator += newAverageIPAP * (float)lastConnectionDuration.TotalSeconds;
        }

        /// <summary>
        /// This function adds the specified average CPAP
        /// provided by the most recent Vent envelope to the accumulator.
        /// </summary>
        internal void AccumulateAverageCPAP(float newAverageCPAP)
        {
            averageCPAPAccumulator += newAverageCPAP * (float)lastConnectionDuration.TotalSeconds;
        }

        /// <summary>
        /// This function adds the specified average Pressure Support
        /// provided by the most recent Vent envelope to the accumulator.
        /// </summary>
        internal void AccumulateAveragePS(float newAveragePS)
        {
            averagePSAccumulator += newAveragePS * (float)lastConnectionDuration.TotalSeconds;
        }

        /// <summary>
        /// This function updates the Obstructive Airway Apnea Counter
        /// </summary>
        /// <param name="increment">The value to add to the counter</param> 
        internal void IncrementObstructedAirwayApneaCounter(uint increment)
        {
            obstructedAirwayApneaCounter += increment;
        }

        /// <summary>
        /// This function updates the Clear Airway Apnea Counter
        /// </summary>
        /// <param name="increment">The value to add to the counter</param> 
        internal void IncrementClearAirwayApneaCounter(uint increment)
        {
            clearAirwayApneaCounter += increment;
        }

        /// <summary>
        /// This function adds the specified value to the time-at-large-leak summary statistics.
        /// </summary>
        internal void IncrementTimeOfLargeLeak(TimeSpan value)
        {
            TimeAtStatistic ret = summary.FindStatistic(TimeAtTypes.LargeLeak);
            // Adds to any existing large leak time, so repeated calls accumulate across envelopes.
            summary.SetStatistic(TimeAtTypes.LargeLeak, ret == null ? value : ret.StatValue + value);
        }

        /// <summary>
        /// This function adds the specified value to the time-in-periodic-breathing-mode summary statistics.
        /// </summary>
        public void IncrementTimeOfPeriodicBreathing(TimeSpan value)
        {
            TimeAtStatistic ret = summary.FindStatistic(TimeAtTypes.PeriodicBreathing);
            // Adds to any existing periodic breathing time. This same statistic also drives the
            // percentage of time in vent mode.
            summary.SetStatistic(TimeAtTypes.PeriodicBreathing, ret == null ? value : ret.StatValue + value);
        }

        /// <summary>
        /// This function updates the Severe Snore Counter
        /// </summary>
        /// <param name="increment">The value to add to the counter</param> 
        internal void IncrementSevereSnoreCounter(uint increment)
        {
            severeSnoreCounter += increment;
        }

        /// <summary>
        /// This function updates the Obstructive Airway Hypopnea Counter
        /// </summary>
        /// <param name="increment">The value to add to the counter</param> 
        internal void IncrementObstructedAirwayHypopneaCounter(uint increment)
        {
            obstructedAirwayHypopneaCounter += increment;
        }

        /// <summary>
        /// This function updates the Large Leak AH Counter
        /// </summary>
        /// <param name="increment">The value to add to the counter</param> 
        internal void IncrementLargeLeakAHCounter(uint increment)
        {
            largeLeakAHCounter += increment;
        }

        /// <summary>
        /// This function updates the RERA Counter
        /// </summary>
        /// <param name="increment">The value to add to the counter</param> 
        internal void IncrementRERACounter(uint increment)
        {
            reraCounter += increment;
        }

        /// <summary>
        /// This function adds the specified Total Leak
        /// provided by the most recent Vent v3 envelope to the accumulator.
        /// </summary>
        internal void AccumulateAverageTotalLeak(uint newAverageTotalLeak)
        {
            averageLeakAccumulator += newAverageTotalLeak * (float)lastConnectionDuration.TotalSeconds;
        }

        /// <summary>
        /// This function updates the Clear Airway Hypopnea Counter
        /// </summary>
        /// <param name="increment">The value to add to the counter</param> 
        internal void IncrementClearAirwayHypopneaCounter(uint increment)
        {
            clearAirwayHypopneaCounter += increment;
        }

        /// <summary>
        /// This function adds the specified Breath Rate
        /// provided by the most recent Vent v3 envelope to the accumulator.
        /// </summary>
        internal void AccumulateAverageBreathRate(uint newAverageBreathRate)
        {
            averageBreathRateAccumulator += newAverageBreathRate * (float)lastConnectionDuration.TotalSeconds;
        }

        /// <summary>
        /// This function adds the specified Tidal Volume
        /// provided by the most recent Vent v3 envelope to the accumulator.
        /// </summary>
        internal void AccumulateAverageTidalVolume(uint newAverageTidalVolume)
        {
            averageTidalVolumeAccumulator += newAverageTidalVolume * (float)lastConnectionDuration.TotalSeconds;
        }

        /// <summary>
        /// This function adds the specified TriggeredBreaths
        ///  provided by the most recent Vent v3 envelope to the accumulator.
        /// </summary>
        /// <param name="newPctPatientTriggeredBreaths">value of TriggeredBreaths in a Vent v3 session envelope</param>
        internal void AccumulatePctPatientTriggeredBreaths(uint newPctPatientTriggeredBreaths)
        {
            averagePctPatientTriggeredBreathsAccumulator += newPctPatientTriggeredBreaths * (float)lastConnectionDuration.TotalSeconds;
        }

        /// <summary>
        /// This function adds the specified Minute Ventilation
        ///  provided by the most recent Vent v3 envelope to the accumulator.
        /// </summary>
        /// <param name="newMinuteVentilation">value of Minute Ventilation in a Vent v3 session envelope</param>
        internal void AccumulateAverageMinuteVentilation(uint newMinuteVentilation)
        {
            averageMinuteVentilationAccumulator += newMinuteVentilation * (float)lastConnectionDuration.TotalSeconds;
        }

        /// <summary>
        /// This function adds the specified Unintended Leak
        ///  provided by the most recent Vent v3 session envelope to the accumulator.
        /// </summary>
        public void AccumulateAverageUnintendedLeak(uint newUnintendedAverageLeak)
        {
            averageUnintendedLeakAccumulator += newUnintendedAverageLeak * (float)lastConnectionDuration.TotalSeconds;
        }


        /// <summary>
        /// This function finalizes the ventilator session data.
        /// </summary>
        public DreamstationVentSeriesSummary CompleteSummary(bool isSuperComplianceCapable)
        {
            // Get the session data
            DreamstationVentTherapyData vent = session.DeviceSpecificTherapySessionData as DreamstationVentTherapyData;
            // A missing prescription key is treated as off. Only the exact string "Enable" turns
            // the feature on.
            if (session.Prescription.ContainsKey("AutomatedAirwayManagement"))
            {
                this.summary.AutomatedAirwayManagementOn = session.Prescription["AutomatedAirwayManagement"] == "Enable";
            }
            else
            {
                this.summary.AutomatedAirwayManagementOn = false;
            }

            // The vent data is not used later in this method, but a session without it is rejected
            // as malformed.
            if (vent == null)
            {
                throw new UdfException("Unexpected null value of therapy session", UDFParserErrorType.ERROR_UDF_GENERAL);
            }

            // The indices use hours, giving events per hour, and the averages use seconds to match
            // the seconds-weighted accumulators. For example, 14 events over 7 h give an index of
            // 2.
            float totalConnectDurationHours = (float)totalConnectDuration.TotalHours;
            float totalConnectDurationMinutes = (float)totalConnectDuration.TotalMinutes;
            float totalConnectDurationSeconds = (float)totalConnectDuration.TotalSeconds;

            // With no connected time, no averages, indices or vent statistics are written, which
            // avoids division by zero. The humidification statistics below are still always set.
            if (totalConnectDurationSeconds > 0)
            {
                if (TherapyModeUtilities.IsCPAPMode(session.TherapyMode, session.TherapyModeVariant))
                {
                    summary.SetStatistic(MMAPTypes.AverageCpap, averageCPAPAccumulator / totalConnectDurationSeconds);
                }

                if (TherapyModeUtilities.IsVentBiLevelMode(session.TherapyMode))
                {
                    summary.SetStatistic(MMAPTypes.Pressure_90, ninetyPctEPAPAccumulator / totalConnectDurationSeconds);
                    summary.SetStatistic(MMAPTypes.AverageEmap, averageEPAPAccumulator / totalConnectDurationSeconds);
                }

                if (TherapyModeUtilities.IsVentBiLevelMode(session.TherapyMode))
                {
                    // AVAPS with automated airway management, and FlexAutoRemFit, are the only
                    // modes that also report average pressure support; every other bi-level mode
                    // gets only the IPAP figures.
                    if ((TherapyModeUtilities.IsAVAPSMode(session.TherapyMode) && summary.AutomatedAirwayManagementOn) ||
                        session.TherapyMode == TherapyModes.FlexAutoRemFit)
                    {
                        summary.SetStatistic(MMAPTypes.AveragePs, averagePSAccumulator / totalConnectDurationSeconds);
                        summary.SetStatistic(MMAPTypes.Pressure_90Pipap, ninetyPctIPAPAccumulator / totalConnectDurationSeconds);
                        summary.SetStatistic(MMAPTypes.AverageIpap, averageIPAPAccumulator / totalConnectDurationSeconds);
                    }
                    else
                    {
                        summary.SetStatistic(MMAPTypes.Pressure_90Pipap, ninetyPctIPAPAccumulator / totalConnectDurationSeconds);
                        summary.SetStatistic(MMAPTypes.AverageIpap, averageIPAPAccumulator / totalConnectDurationSeconds);
                    }
                }

                // Additional validation of data
                TimeSpan? largeLeak = summary.GetStatistic(TimeAtTypes.LargeLeak);
                // Zero defaults are written so the summary always carries these time statistics,
                // even when no envelope reported them.
                if (largeLeak == null)
                {
                    SetStatistic(TimeAtTypes.LargeLeak, TimeSpan.Zero);
                }

                TimeSpan? periodicBreathing = summary.GetStatistic(TimeAtTypes.PeriodicBreathing);
                if (periodicBreathing == null)
                {
                    SetStatistic(TimeAtTypes.PeriodicBreathing, TimeSpan.Zero);
                }

                TimeSpan? longObstructedAirwayApneaDuration = summary.GetStatistic(TimeAtTypes.LongObstructiveAirwayApnea);
                if (longObstructedAirwayApneaDuration == null)
                {
                    SetStatistic(TimeAtTypes.LongObstructiveAirwayApnea, TimeSpan.Zero);
                }
                TimeSpan? longClearAirwayApneaDuration = summary.GetStatistic(TimeAtTypes.ClearAirwayApnea);
                if (longClearAirwayApneaDuration == null)
                {
                    SetStatistic(TimeAtTypes.ClearAirwayApnea, TimeSpan.Zero);
                }

                // Calculate performance indices
                summary.SetStatistic(MMAPTypes.LongObstructiveAirwayApneaIndex, ComputeIndex(totalConnectDurationHours, obstructedAirwayApneaCounter));
                summary.SetStatistic(MMAPTypes.ObstructiveAirwayHypopneaIndex, ComputeIndex(totalConnectDurationHours, obstructedAirwayHypopneaCounter));
                summary.SetStatistic(MMAPTypes.ClearAirwayApneaIndex, ComputeIndex(totalConnectDurationHours, clearAirwayApneaCounter));
                summary.SetStatistic(MMAPTypes.ClearAirwayHypopneaIndex, ComputeIndex(totalConnectDurationHours, clearAirwayHypopneaCounter));
                summary.SetStatistic(MMAPTypes.ReraIndex, ComputeIndex(totalConnectDurationHours, reraCounter));
                summary.SetStatistic(MMAPTypes.SevereSnore, ComputeIndex(totalConnectDurationHours, severeSnoreCounter));
                summary.SetStatistic(MMAPTypes.LargeLeakAhIndex, ComputeIndex(totalConnectDurationHours, largeLeakAHCounter));


                // The zero checks here cannot trigger, because this block runs only when the
                // seconds are above zero.
                summary.SetStatistic(MMAPTypes.LeakAverage, totalConnectDurationSeconds == 0 ? 0 : averageLeakAccumulator / totalConnectDurationSeconds);
                summary.SetStatistic(MMAPTypes.VtPerMinAvgVent, totalConnectDurationSeconds == 0 ? 0 : averageBreathRateAccumulator / totalConnectDurationSeconds);
                summary.SetStatistic(MMAPTypes.AverageTv, totalConnectDurationSeconds == 0 ? 0 : averageTidalVolumeAccumulator / totalConnectDurationSeconds);
                summary.SetStatistic(MMAPTypes.AverageMinuteVentilation, totalConnectDurationSeconds == 0 ? 0 : averageMinuteVentilationAccumulator / totalConnectDurationSeconds);
                summary.SetStatistic(MMAPTypes.UnintendedLeakAverage, totalConnectDurationSeconds == 0 ? 0 : averageUnintendedLeakAccumulator / totalConnectDurationSeconds);
                summary.SetStatistic(MMAPTypes.PctPatientTriggeredBreaths, totalConnectDurationSeconds == 0 ? 0 : averagePctPatientTriggeredBreathsAccumulator / totalConnectDurationSeconds);

                // The percentage of time in vent mode is taken from the periodic breathing time
                // statistic.
                TimeSpan? timeSpentUsingVentMode = summary.GetStatistic(TimeAtTypes.PeriodicBreathing);
                if (timeSpentUsingVentMode == null)
                {
                    timeSpentUsingVentMode = TimeSpan.Zero;
                    summary.SetStatistic(TimeAtTypes.PeriodicBreathing, timeSpentUsingVentMode.Value);
                }
                float timeUsingVentModeInMinutes = (float)(timeSpentUsingVentMode.Value).TotalMinutes;
                // For example, 30 min of periodic breathing over 240 connected minutes gives 12.5.
                summary.SetStatistic(MMAPTypes.PctTimeInVent, totalConnectDurationMinutes == 0 ? 0 : (timeUsingVentModeInMinutes / totalConnectDurationMinutes) * 100);
            }

            // Set the humidification stats for everyone, even if there is no time stat collected;
            summary.SetStatistic(TimeAtTypes.Classic_Humidification, classicHumidificationTotalDuration);
            summary.SetStatistic(TimeAtTypes.System_One_Humidification, systemOneHumidificationTotalDuration);
            summary.SetStatistic(TimeAtTypes.Heated_Tube, heatedTubeHumidificationTotalDuration);
            summary.SetStatistic(TimeAtTypes.Passover_Humidification, passoverHumidificationTotalDuration);
            summary.SetStatistic(TimeAtTypes.Disconnected_Humidification, disconnectedHumidificationTotalDuration);
            summary.SetStatistic(TimeAtTypes.Error_Humidification, errorHumidificationTotalDuration);

            // The average settings are written only when their humidification type ran, so no
            // zero-duration division can happen.
            if (heatedTubeHumidificationTotalDuration != TimeSpan.Zero)
            {
                summary.SetStatistic(MMAPTypes.HeatedTubeSetting, runningTotalHeatedTubeSetting / (float)heatedTubeHumidificationTotalDuration.TotalSeconds);
                summary.SetStatistic(MMAPTypes.HumidityLevelSetting, runningTotalHumidityLevelSetting / (float)heatedTubeHumidificationTotalDuration.TotalSeconds);
            }

            if ((classicHumidificationTotalDuration + systemOneHumidificationTotalDuration) != TimeSpan.Zero)
            {
                summary.SetStatistic(MMAPTypes.HumidifierSetting, runningTotalHumidifierSetting / (float)(classicHumidificationTotalDuration + systemOneHumidificationTotalDuration).TotalSeconds);
            }

            // Returns Unknown (cast to uint) when every humidification total is zero.
            summary.SetStatistic(CounterTypes.DominantHumidification, (uint)FindDominantHumidificationMethod());
            summary.SetStatistic(CounterTypes.HeatedTubeSettingVaries, (uint)(heatedTubeSettingVaries ? 1 : 0));
            summary.SetStatistic(CounterTypes.HumidityLevelSettingVaries, (uint)(humidityLevelSettingVaries ? 1 : 0));
            summary.SetStatistic(CounterTypes.HumidifierSettingVaries, (uint)(humidifierSettingVaries ? 1 : 0));
                    
            return summary;
        }

        /// <summary>
        /// This function finds the humidification method that has the highest duration.
        /// </summary>
        /// <returns>The humidification method with the longest total duration.</returns>
        private HumidificationMethod FindDominantHumidificationMethod()
        {
            // Any time we have a nonzero duration, method must be set.  So we start with unknown
            // so if we arrive at unknown, something is wrong.
            HumidificationMethod method = HumidificationMethod.Unknown;
            TimeSpan maxDuration = TimeSpan.Zero;

            // Strict greater-than means a tie keeps the type checked first, in the order Classic,
            // SystemOne, HeatedTube, Passover, Disconnected, Error.
            if (classicHumidificationTotalDuration > maxDuration)
            {
                method = HumidificationMethod.Classic;
                maxDuration = classicHumidificationTotalDuration;
            }
            if (systemOneHumidificationTotalDuration > maxDuration)
            {
                method = HumidificationMethod.SystemOne;
                maxDuration = systemOneHumidificationTotalDuration;
            }
            if (heatedTubeHumidificationTotalDuration > maxDuration)
            {
                method = HumidificationMethod.HeatedTube;
                maxDuration = heatedTubeHumidificationTotalDuration;
            }
            if (passoverHumidificationTotalDuration > maxDuration)
            {
                method = HumidificationMethod.Passover;
                maxDuration = passoverHumidificationTotalDuration;
            }
            if (disconnectedHumidificationTotalDuration > maxDuration)
            {
                method = HumidificationMethod.Disconnected;
                maxDuration = disconnectedHumidificationTotalDuration;
            }
            if (errorHumidificationTotalDuration > maxDuration)
            {
                method = HumidificationMethod.Error;
            }

            return method;
        }

        #endregion Public Methods

        
    }
}
