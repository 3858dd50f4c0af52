/*
 * Collects the statistics of one therapy session into a single Q50SeriesSummary and turns the raw
 * totals into rates and averages at the end. SetMode must run first: it binds the session and
 * creates the summary, and every method that reads or writes the summary depends on it. Connect
 * intervals are bracketed by SetConnectStart and SetConnectEnd, and their lengths add up to a
 * total usage time. Event counters and duration-weighted sums build up in fields. CompleteSummary
 * divides the counters by usage hours and the weighted sums by usage seconds, then writes the
 * results into the summary.
 */
using System;

using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyDataContainers.PTD.Statistics;
using CalveLin.TherapyDataContainers.PTD.Statistics.SessionSummary;
using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyDataContainers.DataParsing.Common;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv2
{
    public class XpapFamilyFC2SummaryBuilder
    {
        #region Private Class Level Members

        /// <summary>
        /// Shared result object, created on the first SetMode and kept across later calls, so
        /// statistics already stored survive a mode change. The session supplies the device
        /// capabilities that CompleteSummary reads.
        /// </summary>
        private Q50SeriesSummary summary;
        private TherapySession session;

        #region Private Connect Members

        /// <summary>
        /// Start of the open connect interval and the running sum of all closed intervals. The flag
        /// below marks whether an interval is open. CompleteSummary uses the total as the usage
        /// time for every rate and average.
        /// </summary>
        private TimeSpan currentConnectStart;
        private TimeSpan totalConnectDuration;
        private bool currentlyTrackingConnect = false;

        #endregion Private Connect Members

        #region Private Pressure Members

        /// <summary>
        /// Duration-weighted sums: each holds the value times connection seconds, summed over
        /// intervals. Dividing by total seconds gives a time-weighted mean.
        /// </summary>
        private float ninetyPctPressureAccumulator;
        private float averagePressureAccumulator;
        private float ninetyPctEPAPPressureAccumulator;
        private float ninetyPctIPAPPressureAccumulator;

        #endregion Private Pressure Members

        #region Private Leak Members

        private float ninetyPctLeakAccumulator;
        private float averageLeakAccumulator;

        #endregion Private Leak Members

        #region Private Event Members

        /// <summary>
        /// Raw event counts. CompleteSummary divides each by usage hours to get events per hour.
        /// </summary>
        private uint obstructedAirwayApneaCounter;
        private uint clearAirwayApneaCounter;
        private uint apneaCounter;
        private uint nrahCounter;
        private uint severeSnoreCounter;
        private uint hypopneaCounter;
        private uint reraCounter;
        private uint flowLimitationCounter;

        #endregion Private Event Members

        #endregion Private Class Level Members

        #region Constructor

        public XpapFamilyFC2SummaryBuilder()
        {

        }

        #endregion Constructor

        #region Public Methods

        /// <summary>
        /// Reads the mode from the given session. On the first call it creates the summary with
        /// that mode; on later calls it only updates the mode of the existing summary.
        /// </summary>
        public void SetMode(TherapySession session)
        {
            CalveLin.TherapyDataContainers.TherapyModes therapyMode = session.TherapyMode;

            this.session = session;
            if (summary == null)
            {
                summary = new Q50SeriesSummary(therapyMode);
            }
            else
            {
                summary.TherapyMode = therapyMode;
            }
        }

        /// <summary>
        /// If an interval is already open, the earlier start is kept. Two starts in a row followed
        /// by one end therefore measure from the first start.
        /// </summary>
        public void SetConnectStart(TimeSpan relativeTime)
        {
            if (currentlyTrackingConnect == false)
            {
                currentConnectStart = relativeTime;
            }
            currentlyTrackingConnect = true;
        }

        /// <summary>
        /// Returns the length of the interval just closed, or zero if none was open, in which case
        /// nothing is added to the total. Example: start 00:10:00 and end 01:40:00 return 01:30:00
        /// and add 1.5 hours to the total.
        /// </summary>
        public TimeSpan SetConnectEnd(TimeSpan currentConnectEnd)
        {
            TimeSpan connectionDuration = TimeSpan.Zero;
            if (currentlyTrackingConnect)
            {
                connectionDuration = currentConnectEnd - currentConnectStart;
                totalConnectDuration += connectionDuration;
                currentConnectStart = TimeSpan.Zero;
            }
            currentlyTrackingConnect = false;
            return connectionDuration;
        }

        /// <summary>
        /// Throws if the session's device-specific data is not Q50SeriesTherapyData, even when the
        /// early return below would be taken. If isSuperComplianceCapable is false, the summary
        /// comes back holding only the values written directly so far, with no indices, averages or
        /// percentages.
        /// </summary>
        public Q50SeriesSummary CompleteSummary(bool isSuperComplianceCapable)
        {
            Q50SeriesTherapyData q50SeriesTherapyData = session.DeviceSpecificTherapySessionData as Q50SeriesTherapyData;
            if (q50SeriesTherapyData == null)
            {
                throw new UdfException("Unexpected null value of QSeriesTherapySession", UDFParserErrorType.ComplianceParsingError);
            }

            if (isSuperComplianceCapable == false)
            {
                return summary;
            }

            // The same total usage in three units. Indices use hours, weighted averages use
            // seconds, and breathing percentages use minutes.
            float totalUsageHours = (float)totalConnectDuration.TotalHours;
            float totalUsageMinutes = (float)totalConnectDuration.TotalMinutes;
            float totalUsageSeconds = (float)totalConnectDuration.TotalSeconds;

            // The device reports either obstructed/clear airway apneas or plain apneas with NRAHs.
            // Only the matching pair of indices is written, so the other counters are ignored
            // here.
            if (q50SeriesTherapyData.DeviceDifferentiatesObstructedAndClearAirwayApneas)
            {
                summary.SetStatistic(MMAPTypes.EventIndexObstructedAirwayApneas, ComputeIndex(totalUsageHours, obstructedAirwayApneaCounter));
                summary.SetStatistic(MMAPTypes.EventIndexClearAirwayApneas, ComputeIndex(totalUsageHours, clearAirwayApneaCounter));
            }
            else
            {
                summary.SetStatistic(MMAPTypes.EventIndexApneas, ComputeIndex(totalUsageHours, apneaCounter));
                summary.SetStatistic(MMAPTypes.EventIndexNRAHs, ComputeIndex(totalUsageHours, nrahCounter));
            }
            summary.SetStatistic(MMAPTypes.EventIndexSevereSnores, ComputeIndex(totalUsageHours, severeSnoreCounter));
            summary.SetStatistic(MMAPTypes.EventIndexHypopneas, ComputeIndex(totalUsageHours, hypopneaCounter));
            // The RERA index is written only when the device detects RERAs. Otherwise no RERA
            // statistic is set at all, rather than zero.
            if (q50SeriesTherapyData.DeviceDetectsRERAs)
            {
                summary.SetStatistic(MMAPTypes.EventIndexRERAs, ComputeIndex(totalUsageHours, reraCounter));
            }
            summary.SetStatistic(MMAPTypes.EventIndexFlowLimitations, ComputeIndex(totalUsageHours, flowLimitationCounter));

            // Pressure averages depend on the mode: auto-CPAP gets overall pressure, auto-BiPAP
            // gets EPAP and IPAP, and any other mode gets none. Example: 10 over 3600 s and 12
            // over 1800 s give (36000 + 21600) / 5400 ≈ 10.67.
            if (TherapyModeUtilities.IsAutoCPAPMode(summary.TherapyMode))
            {
                summary.SetStatistic(MMAPTypes.NinetiethPercentilePressure, totalUsageSeconds == 0 ? 0 : ninetyPctPressureAccumulator / totalUsageSeconds);
                summary.SetStatistic(MMAPTypes.AveragePressure, totalUsageSeconds == 0 ? 0 : averagePressureAccumulator / totalUsageSeconds);
            }
            else if (TherapyModeUtilities.IsAutoBiPAPMode(summary.TherapyMode))
            {
                summary.SetStatistic(MMAPTypes.NinetiethPercentileEpap, totalUsageSeconds == 0 ? 0 : ninetyPctEPAPPressureAccumulator / totalUsageSeconds);
                summary.SetStatistic(MMAPTypes.NinetiethPercentileIpap, totalUsageSeconds == 0 ? 0 : ninetyPctIPAPPressureAccumulator / totalUsageSeconds);
            }

            // Leak averages are written in every mode. Zero usage gives 0 instead of a division by
            // zero.
            summary.SetStatistic(MMAPTypes.NinetiethPercentileLeak, totalUsageSeconds == 0 ? 0 : (ninetyPctLeakAccumulator / totalUsageSeconds));
            summary.SetStatistic(MMAPTypes.AverageLeak, totalUsageSeconds == 0 ? 0 : (averageLeakAccumulator / totalUsageSeconds));

            // If no periodic or variable breathing time was ever added, the statistic is stored as
            // zero. That way it is present in the summary, and the percentage below can read its
            // value.
            TimeSpan? PeriodicBreathing = summary.GetStatistic(TimeAtTypes.PeriodicBreathing);
            if (PeriodicBreathing == null)
            {
                PeriodicBreathing = TimeSpan.Zero;
                summary.SetStatistic(TimeAtTypes.PeriodicBreathing, PeriodicBreathing.Value);
            }

            TimeSpan? VariableBreathing = summary.GetStatistic(TimeAtTypes.VariableBreathing);
            if (VariableBreathing == null)
            {
                VariableBreathing = TimeSpan.Zero;
                summary.SetStatistic(TimeAtTypes.VariableBreathing, VariableBreathing.Value);
            }

            // Share of usage minutes, as a percent. Example: 15 minutes of periodic breathing in
            // 90 minutes of usage gives 15 / 90 * 100 ≈ 16.67.
            summary.SetStatistic(MMAPTypes.PercentTimePeriodicBreathingInTherapy, totalUsageMinutes == 0 ? 0 : (float)PeriodicBreathing.Value.TotalMinutes / totalUsageMinutes * 100);
            summary.SetStatistic(MMAPTypes.PercentTimeVariableBreathingInTherapy, totalUsageMinutes == 0 ? 0 : (float)VariableBreathing.Value.TotalMinutes / totalUsageMinutes * 100);

            return summary;
        }

        /// <summary>
        /// Events per hour of usage. Zero hours returns 0 instead of dividing. Example: 6 events in
        /// 1.5 hours gives 4.0.
        /// </summary>
        private static float ComputeIndex(float totalHours, uint counter)
        {
            if (totalHours == 0)
            {
                return 0;
            }
            return (float)counter / totalHours;
        }

        /// <summary>
        /// Titrated CPAP bounds are tracked only in auto-CPAP mode. In other modes candidates are
        /// dropped, so SetMode must have set the mode before these calls.
        /// </summary>
        public void CandidateForMinTitratedCpap(float value)
        {
            if (TherapyModeUtilities.IsAutoCPAPMode(summary.TherapyMode))
            {
                AssignMin(MMAPTypes.TitratedMinimumCpap, value);
            }
        }

        public void CandidateForMaxTitratedCpap(float value)
        {
            if (TherapyModeUtilities.IsAutoCPAPMode(summary.TherapyMode))
            {
                AssignMax(MMAPTypes.TitratedMaximumCpap, value);
            }
        }

        /// <summary>
        /// Weights the value by connection seconds, usually the duration returned by SetConnectEnd.
        /// Passing zero duration adds nothing.
        /// </summary>
        public void AccumulateNinetyPctCPAPPressure(float newNinetyPctPressure, TimeSpan connectionDuration)
        {
            ninetyPctPressureAccumulator += newNinetyPctPressure * (float)connectionDuration.TotalSeconds;
        }

        public void ComputeAveragePressure(float newAveragePressure, TimeSpan connectionDuration)
        {
            averagePressureAccumulator += newAveragePressure * (float)connectionDuration.TotalSeconds;
        }

        /// <summary>
        /// EPAP and IPAP titrated maxima are kept only in auto-BiPAP mode.
        /// </summary>
        public void CandidateForMaxTitratedEpap(float value)
        {
            if (TherapyModeUtilities.IsAutoBiPAPMode(summary.TherapyMode))
            {
                AssignMax(MMAPTypes.TitratedMaximumEpap, value);
            }
        }

        public void CandidateForMaxTitratedIpap(float value)
        {
            if (TherapyModeUtilities.IsAutoBiPAPMode(summary.TherapyMode))
            {
                AssignMax(MMAPTypes.TitratedMaximumIpap, value);
            }
        }

        public void AccumulateNinetyPctEPAPPressure(float newNinetyPctEPAPPressure, TimeSpan connectionDuration)
        {
            ninetyPctEPAPPressureAccumulator += newNinetyPctEPAPPressure * (float)connectionDuration.TotalSeconds;
        }

        public void AccumulateNinetyPctIPAPPressure(float newNinetyPctIPAPPressure, TimeSpan connectionDuration)
        {
            ninetyPctIPAPPressureAccumulator += (newNinetyPctIPAPPressure * (float)connectionDuration.TotalSeconds);
        }

        /// <summary>
        /// Time-in statistics are added straight into the summary through IncrementStatistic, not
        /// into a field. They are cumulative as soon as they are recorded.
        /// </summary>
        public void IncrementTimeInObstructedAirwayApnea(TimeSpan value)
        {
            IncrementStatistic(TimeAtTypes.TimeInObstructedAirwayApnea, value);
        }

        public void IncrementObstructedAirwayApneaCounter(uint increment)
        {
            obstructedAirwayApneaCounter += increment;
        }

        public void IncrementTimeInClearAirwayApnea(TimeSpan value)
        {
            IncrementStatistic(TimeAtTypes.TimeInClearAirwayApnea, value);
        }

        public void IncrementClearAirwayApneaCounter(uint increment)
        {
            clearAirwayApneaCounter += increment;
        }

        public void IncrementTimeInApnea(TimeSpan value)
        {
            IncrementStatistic(TimeAtTypes.TimeInApnea, value);
        }

        public void IncrementApneaCounter(uint increment)
        {
            apneaCounter += increment;
        }

        public void IncrementNRAHCounter(uint increment)
        {
            nrahCounter += increment;
        }

        public void IncrementTimeOfVariableBreathing(TimeSpan value)
        {
            IncrementStatistic(TimeAtTypes.VariableBreathing, value);
        }

        public void IncrementTimeOfLargeLeak(TimeSpan value)
        {
            IncrementStatistic(TimeAtTypes.LargeLeak, value);
        }

        public void IncrementTimeOfPeriodicBreathing(TimeSpan value)
        {
            IncrementStatistic(TimeAtTypes.PeriodicBreathing, value);
        }

        public void IncrementSevereSnoreCounter(uint increment)
        {
            severeSnoreCounter += increment;
        }

        public void IncrementHypopneaCounter(uint increment)
        {
            hypopneaCounter += increment;
        }

        public void IncrementReraCounter(uint increment)
        {
            reraCounter += increment;
        }

        public void IncrementFlowLimitationCounter(uint increment)
        {
            flowLimitationCounter += increment;
        }

        public void AccumulateNinetyPctLeak(float newNinetyPctLeak, TimeSpan connectionDuration)
        {
            ninetyPctLeakAccumulator += newNinetyPctLeak * (float)connectionDuration.TotalSeconds;
        }

        public void AccumulateAverageLeak(float newAverageLeak, TimeSpan connectionDuration)
        {
            averageLeakAccumulator += newAverageLeak * (float)connectionDuration.TotalSeconds;
        }

        /// <summary>
        /// Unlike the titrated bounds, the setting and leak extremes below are tracked in every
        /// mode.
        /// </summary>
        public void CandidateForMaxLeak(float value)
        {
            AssignMax(MMAPTypes.MaximumU95dLeak, value);
        }

        public void SetHumidifierSetting(uint value)
        {
            // The humidifier value goes in as a counter statistic, while the flex setting is
            // stored as a float MMAP value.
            summary.SetStatistic(CounterTypes.HumidifierHeatSetting, value);
        }

        public void SetFlexSetting(uint value)
        {
            summary.SetStatistic(MMAPTypes.FlexSetting, (float)value);
        }

        public void SetCpapSetting(float value)
        {
            summary.SetStatistic(MMAPTypes.CpapSetting, value);
        }

        public void SetEpapSetting(float value)
        {
            summary.SetStatistic(MMAPTypes.EpapSetting, value);
        }

        public void SetIpapSetting(float value)
        {
            summary.SetStatistic(MMAPTypes.IpapSetting, value);
        }

        public void CandidateForMinCpapSetting(float value)
        {
            AssignMin(MMAPTypes.MinimumCpapSetting, value);
        }

        public void CandidateForMaxCpapSetting(float value)
        {
            AssignMax(MMAPTypes.MaximumCpapSetting, value);
        }

        public void CandidateForMinEpapSetting(float value)
        {
            AssignMin(MMAPTypes.MinimumEpapSetting, value);
        }

        public void CandidateForMaxIpapSetting(float value)
        {
            AssignMax(MMAPTypes.MaximumIpapSetting, value);
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Looks the statistic up through the SessionSummary base. An absent statistic is set to
        /// the given duration; a present one is replaced by the sum of old and new.
        /// </summary>
        private void IncrementStatistic(TimeAtTypes statisticType, TimeSpan statisticValue)
        {
            TimeAtStatistic stat = ((SessionSummary)summary).FindStatistic(statisticType);
            if (stat == null)
            {
                summary.SetStatistic(statisticType, statisticValue);
            }
            else
            {
                summary.SetStatistic(statisticType, stat.StatValue.Add(statisticValue));
            }
        }

        /// <summary>
        /// Stores the value only when it is strictly greater than the current stored value. Equal
        /// or smaller candidates leave the summary unchanged.
        /// </summary>
        private void AssignMax(MMAPTypes type, float value)
        {
            float currentStat = summary.GetStatistic(type);
            if (value > currentStat)
            {
                summary.SetStatistic(type, value);
            }
        }

        /// <summary>
        /// A stored value of -1 counts as unset, so the first candidate is always taken. After
        /// that, a candidate replaces the stored value only if it is strictly smaller.
        /// </summary>
        private void AssignMin(MMAPTypes type, float value)
        {
            float currentStat = summary.GetStatistic(type);
            if (currentStat == -1f || value < currentStat)
            {
                summary.SetStatistic(type, value);
            }
        }

        #endregion Private Methods
    }
}
