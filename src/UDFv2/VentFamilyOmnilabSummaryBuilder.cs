/*
 * Collects per-session therapy statistics and turns them into an OmnilabSummary. The statistics
 * are event counts, value-times-seconds pressure sums, sample lists, connect intervals and
 * humidification periods. A session is attached through the constructor or SetMode, which creates
 * the shared summary object. Callers then feed data through the Record, Accumulate, Candidate and
 * Increment methods and through the paired SetConnectStart/SetConnectEnd and
 * HumidificationPeriodStarts/HumidificationPeriodEnds calls. Builders for the same session can be
 * folded together with Merge before CompleteSummary derives indices, averages, percentiles and
 * humidification results from the accumulated state and returns the summary.
 */
using System;
using System.Collections.Generic;
using CalveLin.TherapyDataContainers;
using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyDataContainers.DataParsing.Common;
using CalveLin.TherapyDataContainers.PTD.Statistics;
using CalveLin.TherapyDataContainers.PTD.Statistics.SessionSummary;
using CalveLin.TherapyDataContainers.Utilities;
using CalveLin.TherapyDataContainers.Exception;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv2
{
    /// <summary>
    /// Mutable accumulator for one therapy session. Every member that touches the summary needs
    /// SetMode to have run first, because the summary is null until then.
    /// </summary>
    public class VentFamilyOmnilabSummaryBuilder
    {
        /// <summary>
        /// Created on the first SetMode call and reused afterwards; each statistic is written into
        /// it directly or computed into it by CompleteSummary.
        /// </summary>
        private OmnilabSummary summary;
        /// <summary>
        /// Used by Merge to refuse builders from another session, and by CompleteSummary for
        /// several of its mode checks.
        /// </summary>
        private TherapySession session;

        /// <summary>
        /// Start of the open connect interval; only meaningful while currentlyTrackingConnect is
        /// true.
        /// </summary>
        private TimeSpan currentConnectStart = default(TimeSpan);
        /// <summary>
        /// Sum of all closed connect intervals; it is the denominator for the event indices, the
        /// ninety-percent averages and the large-leak percentage.
        /// </summary>
        private TimeSpan totalConnectDuration = default(TimeSpan);
        private bool currentlyTrackingConnect = false;

        /// <summary>
        /// Each ninety-percent accumulator holds a sum of value times seconds. CompleteSummary
        /// divides it by the total connect seconds to get a time-weighted mean, e.g. 10 over 3600 s
        /// plus 12 over 1800 s gives 57600 / 5400 = 10.67.
        /// </summary>
        private float ninetyPctEPAPAccumulator;
        private float ninetyPctCPAPAccumulator;
        private float ninetyPctIPAPAccumulator;
        private float ninetyPctPSAccumulator;

        /// <summary>
        /// Raw samples that CompleteSummary sorts and indexes at roughly the 5th and 95th
        /// percentile in vent bilevel modes.
        /// </summary>
        private List<uint> minExhaledTidalVolumeSamples = new List<uint>();
        private List<uint> maxExhaledTidalVolumeSamples = new List<uint>();

        /// <summary>
        /// Divisor for all Avg...Accumulator sums in CompleteSummary; when it stays zero, none of
        /// those averages, and not the large-leak percentage either, are written.
        /// </summary>
        public uint TimeWeightedSampleCounter { get; set; }

        /// <summary>
        /// Event counters here and below are turned into events per connected hour by ComputeIndex.
        /// </summary>
        public uint ObstructedAirwayHypopneaCount { get; set; }

        public uint ClearAirwayHypopneaCount { get; set; }

        public uint ClearAirwayApneaCount { get; set; }

        public uint ObstructedAirwayApneaCount { get; set; }

        public uint RERACount { get; set; }

        public uint SevereSnoreCount { get; set; }

        public uint FlowLimitationObservedCount { get; set; }

        /// <summary>
        /// The Avg accumulators are plain sums; CompleteSummary divides each by
        /// TimeWeightedSampleCounter.
        /// </summary>
        public float AvgCpapAccumulator { get; set; }

        public float AvgIpapAccumulator { get; set; }

        public float AvgEpapAccumulator { get; set; }

        public float AvgPressureSupportAccumulator { get; set; }

        public float AvgExhaledTidalVolumeAccumulator { get; set; }

        public float AvgTotalLeakAccumulator { get; set; }

        public float AvgUnintendedLeakAccumulator { get; set; }

        public float AvgPeakInspiratoryPatientFlowAccumulator { get; set; }

        public float AvgMinuteVentilationAccumulator { get; set; }

        public float AvgBreathRateAccumulator { get; set; }

        public float AvgPercentOfPatientTriggeredBreathsAccumulator { get; set; }

        /// <summary>
        /// Reads through the summary, so using it before SetMode raises a NullReferenceException.
        /// </summary>
        public TherapyModes TherapyMode { get { return summary.TherapyMode; } }

        /// <summary>
        /// Method and start time of the most recently started humidification period, consumed by
        /// HumidificationPeriodEnds and reported as the mode.
        /// </summary>
        private HumidificationMethod currentHumidificationMethod = HumidificationMethod.NotApplicable;
        private TimeSpan startOfCurrentHumidification = TimeSpan.Zero;

        /// <summary>
        /// A value of -1 means no setting has been seen yet, so the first period never marks a
        /// setting as varied.
        /// </summary>
        private int currentHeatedTubeSetting = -1;
        private int currentHumidityLevelSetting = -1;
        private int currentHumidifierSetting = -1;

        /// <summary>
        /// Per-method totals of humidification time; FindDominantHumidificationMethod compares them
        /// and CompleteSummary reports them.
        /// </summary>
        private TimeSpan classicHumidificationTotalDuration = TimeSpan.Zero;
        private TimeSpan systemOneHumidificationTotalDuration = TimeSpan.Zero;
        private TimeSpan heatedTubeHumidificationTotalDuration = TimeSpan.Zero;
        private TimeSpan passoverHumidificationTotalDuration = TimeSpan.Zero;
        private TimeSpan disconnectedHumidificationTotalDuration = TimeSpan.Zero;
        private TimeSpan errorHumidificationTotalDuration = TimeSpan.Zero;

        /// <summary>
        /// Once set to true, a varied flag stays true for the rest of the builder's life.
        /// </summary>
        private bool heatedTubeSettingVaries = false;
        private bool humidityLevelSettingVaries = false;
        private bool humidifierSettingVaries = false;

        /// <summary>
        /// Sums of setting times seconds, divided by the matching durations in CompleteSummary to
        /// give time-weighted average settings.
        /// </summary>
        private float runningTotalHeatedTubeSetting = 0.0f;
        private float runningTotalHumidityLevelSetting = 0.0f;
        private float runningTotalHumidifierSetting = 0.0f;

        /// <summary>
        /// Leaves the summary and session unset; SetMode must be called before any other member is
        /// used.
        /// </summary>
        public VentFamilyOmnilabSummaryBuilder()
        {
            //Default constructor.
        }

        public VentFamilyOmnilabSummaryBuilder(TherapySession session)
        {
            SetMode(session);
        }

        public void RecordSetting(CounterTypes setting, uint value)
        {
            summary.SetStatistic(setting, value);
        }

        public void RecordSetting(MMAPTypes setting, float value)
        {
            summary.SetStatistic(setting, value);
        }

        /// <summary>
        /// The first call creates the summary. Later calls only change its mode and keep existing
        /// statistics, except the two time-at values below, which are reset to zero on every call.
        /// </summary>
        public void SetMode(TherapySession session)
        {
            TherapyModes therapyMode = session.TherapyMode;
            this.session = session;

            if(summary == null)
            {
                summary = new OmnilabSummary(therapyMode);
            } else
            {
                summary.TherapyMode = therapyMode;
            }

            //Always compute these.
            summary.SetStatistic(TimeAtTypes.LargeLeakTimeAt, TimeSpan.Zero);
            summary.SetStatistic(TimeAtTypes.PeriodicBreathingTimeAt, TimeSpan.Zero);
        }

        /// <summary>
        /// Repeated start calls while an interval is open keep the earliest start time.
        /// </summary>
        public void SetConnectStart(TimeSpan relativeTime)
        {
            if (!currentlyTrackingConnect)
                currentConnectStart = relativeTime;

            currentlyTrackingConnect = true;
        }

        /// <summary>
        /// Closes the open interval, adds it to the total and returns its length. Example: start
        /// 00:10, end 01:40 adds and returns 1:30. Without an open start it returns zero and adds
        /// nothing.
        /// </summary>
        public TimeSpan SetConnectEnd(TimeSpan currentConnectEnd)
        {
            TimeSpan connectDuration = TimeSpan.Zero;
            if (currentlyTrackingConnect)
            {
                connectDuration = currentConnectEnd - currentConnectStart;
                totalConnectDuration += connectDuration;
                currentConnectStart = TimeSpan.Zero;
            }
            currentlyTrackingConnect = false;
            return connectDuration;
        }

        /// <summary>
        /// Adds to the periodic-breathing time-at statistic, which SetMode seeds with zero.
        /// </summary>
        public void IncrementTimeOfPeriodicBreathing(TimeSpan value)
        {
            IncrementTimeSpanStatistic(value, TimeAtTypes.PeriodicBreathingTimeAt);
        }
        
        public void IncrementTimeOfLargeLeak(TimeSpan value)
        {
            IncrementTimeSpanStatistic(value, TimeAtTypes.LargeLeakTimeAt);
        }

        /// <summary>
        /// Weights the value by the interval length in seconds so that longer intervals count more
        /// in the final average.
        /// </summary>
        public void AccumulateNinetyPctEPAP(float newNinetyPctEPAP, TimeSpan connectionDuration)
        {
            ninetyPctEPAPAccumulator += newNinetyPctEPAP * (float)connectionDuration.TotalSeconds;
        }

        public void AccumulateNinetyPctCPAP(float newNinetyPctCPAP, TimeSpan connectionDuration)
        {
            ninetyPctCPAPAccumulator += newNinetyPctCPAP * (float)connectionDuration.TotalSeconds;
        }

        public void AccumulateNinetyPctIPAP(float newNinetyPctIPAP, TimeSpan connectionDuration)
        {
            ninetyPctIPAPAccumulator += newNinetyPctIPAP * (float)connectionDuration.TotalSeconds;
        }

        public void AccumulateNinetyPctPS(float newNinetyPctPS, TimeSpan connectionDuration)
        {
            ninetyPctPSAccumulator += newNinetyPctPS * (float)connectionDuration.TotalSeconds;
        }

        /// <summary>
        /// Keeps the largest value seen. If the statistic is absent or is not a
        /// MinMaxAvgPctStatistic, the new value is stored unconditionally. The other Candidate
        /// methods follow the same pattern with &gt; or &lt;.
        /// </summary>
        public void CandidateForMaxTitratedCpap(float value)
        {
            MinMaxAvgPctStatistic existingStat = summary.FindStatistic(MMAPTypes.MaxTitratedCpap) as MinMaxAvgPctStatistic;
            if (existingStat == null || value > existingStat.StatValue)
            {
                summary.SetStatistic(MMAPTypes.MaxTitratedCpap, value);
            }
        }

        /// <summary>
        /// Keeps the smallest value by the same rule, using &lt; instead of &gt;.
        /// </summary>
        public void CandidateForMinTitratedCpap(float value)
        {
            MinMaxAvgPctStatistic existingStat = summary.FindStatistic(MMAPTypes.MinTitratedCpap) as MinMaxAvgPctStatistic;
            if (existingStat == null || value < existingStat.StatValue)
            {
                summary.SetStatistic(MMAPTypes.MinTitratedCpap, value);
            }
        }

        public void CandidateForMaxTitratedEpap(float value)
        {
            MinMaxAvgPctStatistic existingStat = summary.FindStatistic(MMAPTypes.MaxTitratedEpap) as MinMaxAvgPctStatistic;
            if (existingStat == null || value > existingStat.StatValue)
            {
                summary.SetStatistic(MMAPTypes.MaxTitratedEpap, value);
            }
        }

        public void CandidateForMinTitratedEpap(float value)
        {
            MinMaxAvgPctStatistic existingStat = summary.FindStatistic(MMAPTypes.MinTitratedEpap) as MinMaxAvgPctStatistic;
            if (existingStat == null || value < existingStat.StatValue)
            {
                summary.SetStatistic(MMAPTypes.MinTitratedEpap, value);
            }
        }

        public void CandidateForMaxTitratedIpap(float value)
        {
            MinMaxAvgPctStatistic existingStat = summary.FindStatistic(MMAPTypes.MaxTitratedIpap) as MinMaxAvgPctStatistic;
            if (existingStat == null || value > existingStat.StatValue)
            {
                summary.SetStatistic(MMAPTypes.MaxTitratedIpap, value);
            }
        }

        public void CandidateForMinTitratedIpap(float value)
        {
            MinMaxAvgPctStatistic existingStat = summary.FindStatistic(MMAPTypes.MinTitratedIpap) as MinMaxAvgPctStatistic;
            if (existingStat == null || value < existingStat.StatValue)
            {
                summary.SetStatistic(MMAPTypes.MinTitratedIpap, value);
            }
        }

        /// <summary>
        /// Samples are only collected here; ordering and percentile selection happen in
        /// CompleteSummary.
        /// </summary>
        public void RecordMinExhaledTidalVolumeSample(uint sample)
        {
            minExhaledTidalVolumeSamples.Add(sample);
        }

        public void RecordMaxExhaledTidalVolumeSample(uint sample)
        {
            maxExhaledTidalVolumeSamples.Add(sample);
        }

        /// <summary>
        /// Events per connected hour, e.g. 12 events over 6 hours gives 2.0, and 3 events over 30
        /// minutes gives 6.0. A zero duration yields 0 rather than a division by zero.
        /// </summary>
        private static float ComputeIndex(uint eventCounter, TimeSpan connectionTime)
        {
            float hours = (float)connectionTime.TotalHours;
            return hours == 0.0 ? 0.0f : eventCounter / hours;
        }

        /// <summary>
        /// Adds another builder's totals, counts, accumulators and sample lists into this one; a
        /// null argument is ignored. The other builder's open connect interval, humidification
        /// state and titrated min/max statistics are not combined here.
        /// </summary>
        public void Merge(VentFamilyOmnilabSummaryBuilder builder)
        {
            if (builder != null)
            {
                // The sessions are compared with !=, and a mismatch aborts the merge with a
                // UdfException before anything is changed.
                if (session != builder.session)
                {
                    throw new UdfException("Cannot merge summary builders: session mismatch", UDFParserErrorType.GENERIC);
                }

                this.totalConnectDuration += builder.totalConnectDuration;

                this.ninetyPctEPAPAccumulator += builder.ninetyPctEPAPAccumulator;
                this.ninetyPctCPAPAccumulator += builder.ninetyPctCPAPAccumulator;
                this.ninetyPctIPAPAccumulator += builder.ninetyPctIPAPAccumulator;
                this.ninetyPctPSAccumulator += builder.ninetyPctPSAccumulator;

                minExhaledTidalVolumeSamples.AddRange(builder.minExhaledTidalVolumeSamples);
                maxExhaledTidalVolumeSamples.AddRange(builder.maxExhaledTidalVolumeSamples);
                this.TimeWeightedSampleCounter += builder.TimeWeightedSampleCounter;

                this.ObstructedAirwayHypopneaCount += builder.ObstructedAirwayHypopneaCount;
                this.ClearAirwayHypopneaCount += builder.ClearAirwayHypopneaCount;
                this.ClearAirwayApneaCount += builder.ClearAirwayApneaCount;
                this.ObstructedAirwayApneaCount += builder.ObstructedAirwayApneaCount;

                this.RERACount += builder.RERACount;
                this.SevereSnoreCount += builder.SevereSnoreCount;
                this.FlowLimitationObservedCount += builder.FlowLimitationObservedCount;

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

                //Time statistics.
                TimeSpan? periodicBreathingTimeAt = summary.GetStatistic(TimeAtTypes.PeriodicBreathingTimeAt);
                TimeSpan? periodicBreathingTimeAtOther = builder.summary.GetStatistic(TimeAtTypes.PeriodicBreathingTimeAt);
                if (periodicBreathingTimeAt.HasValue && periodicBreathingTimeAtOther.HasValue)
                {
                    summary.SetStatistic(TimeAtTypes.PeriodicBreathingTimeAt, periodicBreathingTimeAt.Value.Add(periodicBreathingTimeAtOther.Value));
                }
                else if (periodicBreathingTimeAtOther.HasValue)
                {
                    summary.SetStatistic(TimeAtTypes.PeriodicBreathingTimeAt, periodicBreathingTimeAtOther.Value);
                }
                else if (!periodicBreathingTimeAt.HasValue && !periodicBreathingTimeAtOther.HasValue)
                {
                    summary.SetStatistic(TimeAtTypes.PeriodicBreathingTimeAt, TimeSpan.Zero);
                }

                // Large-leak time is combined under the same four cases as periodic breathing.
                TimeSpan? largeLeakTimeAt = summary.GetStatistic(TimeAtTypes.LargeLeakTimeAt);
                TimeSpan? largeLeakTimeAtOther = builder.summary.GetStatistic(TimeAtTypes.LargeLeakTimeAt);
                if (largeLeakTimeAt.HasValue && largeLeakTimeAtOther.HasValue)
                {
                    summary.SetStatistic(TimeAtTypes.LargeLeakTimeAt, largeLeakTimeAt.Value.Add(largeLeakTimeAtOther.Value));
                }
                else if (largeLeakTimeAtOther.HasValue)
                {
                    summary.SetStatistic(TimeAtTypes.LargeLeakTimeAt, largeLeakTimeAtOther.Value);
                }
                else if (!largeLeakTimeAt.HasValue && !largeLeakTimeAtOther.HasValue)
                {
                    summary.SetStatistic(TimeAtTypes.LargeLeakTimeAt, TimeSpan.Zero);
                }
            }
        }

        /// <summary>
        /// Derives the final statistics from the accumulated state. The ninety-percent accumulators
        /// are overwritten in place by their averages, so calling this again would divide them a
        /// second time.
        /// </summary>
        public OmnilabSummary CompleteSummary(byte fcv)
        {
            //Index statistics.
            summary.SetStatistic(MMAPTypes.ObstructiveApneaIndex, ComputeIndex(ObstructedAirwayApneaCount, totalConnectDuration));
            summary.SetStatistic(MMAPTypes.CentralApneaIndex, ComputeIndex(ClearAirwayApneaCount, totalConnectDuration));
            summary.SetStatistic(MMAPTypes.ObstructiveHypopneaIndex, ComputeIndex(ObstructedAirwayHypopneaCount, totalConnectDuration));
            summary.SetStatistic(MMAPTypes.CentralHypopneaIndex, ComputeIndex(ClearAirwayHypopneaCount, totalConnectDuration));

            // RERA index is written only for vent bilevel or sleep modes; the apnea, hypopnea and
            // snore indices are written for every mode.
            if (TherapyModeUtilities.IsVentBiLevelMode(summary.TherapyMode) || TherapyModeUtilities.IsSleepMode(summary.TherapyMode))
            {
                summary.SetStatistic(MMAPTypes.ReraIndex, ComputeIndex(RERACount, totalConnectDuration));
            }
            summary.SetStatistic(MMAPTypes.SnoreIndex, ComputeIndex(SevereSnoreCount, totalConnectDuration));

            // Flow-limitation index is written only for sleep or ASV modes.
            if (TherapyModeUtilities.IsSleepMode(summary.TherapyMode) || TherapyModeUtilities.IsASVMode(summary.TherapyMode))
            {
                summary.SetStatistic(MMAPTypes.FlowLimitationIndex, ComputeIndex(FlowLimitationObservedCount, totalConnectDuration));
            }

            // All ninety-percent averages share this denominator, and each falls back to 0 when no
            // connect time was recorded.
            float sessionDurationInSeconds = (float)totalConnectDuration.TotalSeconds;
            if (TherapyModeUtilities.IsAutoCPAPMode(session.TherapyMode))
            {
                //90th CPAP statistics
                ninetyPctCPAPAccumulator = sessionDurationInSeconds == 0.0f ? 0.0f : ninetyPctCPAPAccumulator / sessionDurationInSeconds;
                summary.SetStatistic(MMAPTypes.NinetyPctCpap, ninetyPctCPAPAccumulator);
            }

            // Multi-pressure modes always get a 90th EPAP value. AutoSV modes add 90th pressure
            // support, and every other multi-pressure mode adds 90th IPAP.
            if (!TherapyModeUtilities.IsSinglePressureMode(session.TherapyMode))
            {
                if (TherapyModeUtilities.IsAutoSVMode(session.TherapyMode))
                {
                    ninetyPctPSAccumulator = sessionDurationInSeconds == 0.0f ? 0.0f : ninetyPctPSAccumulator / sessionDurationInSeconds;
                    summary.SetStatistic(MMAPTypes.NinetyPctPressureSupport, ninetyPctPSAccumulator);
                }
                else
                {
                    //90th IPAP statistics
                    ninetyPctIPAPAccumulator = sessionDurationInSeconds == 0.0f ? 0.0f : ninetyPctIPAPAccumulator / sessionDurationInSeconds;
                    summary.SetStatistic(MMAPTypes.NinetyPctIpap, ninetyPctIPAPAccumulator);
                }

                //90th EPAP statistics
                ninetyPctEPAPAccumulator = sessionDurationInSeconds == 0.0f ? 0.0f : ninetyPctEPAPAccumulator / sessionDurationInSeconds;
                summary.SetStatistic(MMAPTypes.NinetyPctEpap, ninetyPctEPAPAccumulator);
            }

            // All sample averages and the large-leak percentage depend on at least one counted
            // sample.
            if (TimeWeightedSampleCounter != 0)
            {
                // Single-pressure modes report only the CPAP average; other modes report EPAP,
                // IPAP and pressure-support averages instead.
                if (TherapyModeUtilities.IsSinglePressureMode(session.TherapyMode))
                {
                    summary.SetStatistic(MMAPTypes.CpapAvg, AvgCpapAccumulator / TimeWeightedSampleCounter);
                }
                else
                {
                  summary.SetStatistic(MMAPTypes.EpapAvg, AvgEpapAccumulator / TimeWeightedSampleCounter);
                  summary.SetStatistic(MMAPTypes.IpapAvg, AvgIpapAccumulator / TimeWeightedSampleCounter);
                  summary.SetStatistic(MMAPTypes.PressureSupportAvg, AvgPressureSupportAccumulator / TimeWeightedSampleCounter);
                }


                if (TherapyModeUtilities.IsVentBiLevelMode(summary.TherapyMode) || TherapyModeUtilities.IsASVMode(summary.TherapyMode))
                {
                    summary.SetStatistic(MMAPTypes.ExhaledTidalVolumeAvg, AvgExhaledTidalVolumeAccumulator / TimeWeightedSampleCounter);
                }

                summary.SetStatistic(MMAPTypes.TotalLeakAvg, AvgTotalLeakAccumulator / TimeWeightedSampleCounter);
                summary.SetStatistic(MMAPTypes.UnintentionalLeakAvg, AvgUnintendedLeakAccumulator / TimeWeightedSampleCounter);

                if (TherapyModeUtilities.IsVentBiLevelMode(summary.TherapyMode))
                {
                    summary.SetStatistic(MMAPTypes.PeakInspiratoryPatientFlowAvg, AvgPeakInspiratoryPatientFlowAccumulator / TimeWeightedSampleCounter);
                }

                if (TherapyModeUtilities.IsVentBiLevelMode(summary.TherapyMode) || TherapyModeUtilities.IsASVMode(summary.TherapyMode))
                {
                    summary.SetStatistic(MMAPTypes.MinuteVentilationAvg, AvgMinuteVentilationAccumulator / TimeWeightedSampleCounter);
                    summary.SetStatistic(MMAPTypes.BreathRateAvg, AvgBreathRateAccumulator / TimeWeightedSampleCounter);
                    summary.SetStatistic(MMAPTypes.PercentOfPatientTriggeredBreathsAvg, AvgPercentOfPatientTriggeredBreathsAccumulator / TimeWeightedSampleCounter);
                }

                if (TherapyModeUtilities.IsVentBiLevelMode(summary.TherapyMode))
                {
                    // Index is Math.Round of 5% of the count, which rounds midpoints to even. With
                    // 40 samples it is 2, the third smallest; with 10 samples 0.5 rounds to 0. An
                    // empty list throws ArgumentOutOfRangeException here.
                    minExhaledTidalVolumeSamples.Sort();
                    int minExhaledTidalVolume = (int)Math.Round((5 * minExhaledTidalVolumeSamples.Count) / (double)100);
                    summary.SetStatistic(MMAPTypes.MinTitratedExhaledTidalVolume, minExhaledTidalVolumeSamples[minExhaledTidalVolume]);

                    maxExhaledTidalVolumeSamples.Sort();
                    // Index is the rounded 95% position minus one. With 40 samples round(38) - 1 =
                    // 37; with 10 samples 9.5 rounds to 10, giving index 9, the largest value.
                    int maxExhaledTidalVolume = (int)Math.Round((95 * maxExhaledTidalVolumeSamples.Count) / (double)100) - 1;
                    summary.SetStatistic(MMAPTypes.MaxTitratedExhaledTidalVolume, maxExhaledTidalVolumeSamples[maxExhaledTidalVolume]);
                }

                //These values require the total connect duration to complete so they will be performed at the end.
                float connectionDurationInMinutes = (float)totalConnectDuration.TotalMinutes;
                // Read back from the summary because IncrementTimeOfLargeLeak and Merge store it
                // there rather than in a field.
                TimeSpan? largeLeakTimeAt = summary.GetStatistic(TimeAtTypes.LargeLeakTimeAt);

                //Time stats need to be munged a bit.
                if (largeLeakTimeAt == null)
                {
                    largeLeakTimeAt = TimeSpan.Zero;
                    summary.SetStatistic(TimeAtTypes.LargeLeakTimeAt, largeLeakTimeAt.Value);
                }

                // The percentage is taken from the large-leak time, divided by the connect
                // minutes and scaled to 100. Example: 30 minutes against 240 connect minutes gives
                // 12.5.
                float totalTimeOfLargeLeakPct = connectionDurationInMinutes == 0.0f
                                              ? 0.0f
                                              : ((float)largeLeakTimeAt.Value.TotalMinutes / connectionDurationInMinutes) * 100.0f;

                summary.SetStatistic(MMAPTypes.TotalTimeOfLargeLeakPct, totalTimeOfLargeLeakPct);
            }

            //Humidification statistics.
            //These are always recorded so no need to check for counter
            //statistics.

            //Humidification time statistics.
            summary.SetStatistic(TimeAtTypes.ClassicHumidifierTimeTotalDuration, classicHumidificationTotalDuration);
            summary.SetStatistic(TimeAtTypes.SystemOneHumidifierTimeTotalDuration, systemOneHumidificationTotalDuration);
            summary.SetStatistic(TimeAtTypes.HeatedTubeTimeTotalDuration, heatedTubeHumidificationTotalDuration);
            summary.SetStatistic(TimeAtTypes.PassoverHumidificationTimeTotalDuration, passoverHumidificationTotalDuration);
            summary.SetStatistic(TimeAtTypes.DisconnectedHumidificationTimeTotalDuration, disconnectedHumidificationTotalDuration);
            summary.SetStatistic(TimeAtTypes.ErrorHumidificationTimeTotalDuration, errorHumidificationTotalDuration);

            //Humidification average statistics.
            if (heatedTubeHumidificationTotalDuration != TimeSpan.Zero)
            {
                summary.SetStatistic(MMAPTypes.AverageHeatedTubeSetting, runningTotalHeatedTubeSetting / (float)heatedTubeHumidificationTotalDuration.TotalSeconds);
                summary.SetStatistic(MMAPTypes.HumidityLevelSettingAvg, runningTotalHumidityLevelSetting / (float)heatedTubeHumidificationTotalDuration.TotalSeconds);
            }

            // Classic and SystemOne share one running total, so their durations are added to form
            // the divisor.
            if (classicHumidificationTotalDuration + systemOneHumidificationTotalDuration != TimeSpan.Zero)
            {
                summary.SetStatistic(MMAPTypes.HumidifierSetting, runningTotalHumidifierSetting / (float)(classicHumidificationTotalDuration + systemOneHumidificationTotalDuration).TotalSeconds);
            }

            //Mode.
            summary.SetStatistic(CounterTypes.Mode, (uint)currentHumidificationMethod);

            //Setting and variany.
            if (currentHumidificationMethod == HumidificationMethod.HumidTherm)
            {
                summary.SetStatistic(CounterTypes.HumidifierCurrentHeatedTubeSetting, (uint)currentHeatedTubeSetting);
                summary.SetStatistic(CounterTypes.HumidifierCurrentHumidityLevelSetting, (uint)currentHumidityLevelSetting);
            }
            else if (currentHumidificationMethod == HumidificationMethod.Classic ||
                     currentHumidificationMethod == HumidificationMethod.SystemOne)
            {
                summary.SetStatistic(CounterTypes.HumidifierCurrentSetting, (uint)currentHumidifierSetting);
            }
            // Method with the longest total duration across the whole session.
            summary.SetStatistic(CounterTypes.HumidifierUsed, (uint)FindDominantHumidificationMethod());
            summary.SetStatistic(CounterTypes.HumidifierHeatedTubeSettingVaried, heatedTubeSettingVaries ? 1U : 0);
            summary.SetStatistic(CounterTypes.HumidifierHumidityLevelSettingVaried, humidityLevelSettingVaries ? 1U : 0);
            summary.SetStatistic(CounterTypes.HumidifierSettingVaried, humidifierSettingVaries ? 1U : 0);

            return this.summary;
        }

        /// <summary>
        /// Adds to an existing time-at value or stores the increment as the first value.
        /// </summary>
        private void IncrementTimeSpanStatistic(TimeSpan value, TimeAtTypes timeAtType)
        {
            TimeSpan? existingValue = summary.GetStatistic(timeAtType);
            if (existingValue.HasValue)
            {
                summary.SetStatistic(timeAtType, existingValue.Value.Add(value));
            } else
            {
                summary.SetStatistic(timeAtType, value);
            }
        }

        /// <summary>
        /// Checks durations in a fixed order using strict &gt;, so on a tie the earlier-checked
        /// method wins; if all durations are zero the result is NotApplicable.
        /// </summary>
        private HumidificationMethod FindDominantHumidificationMethod()
        {
            HumidificationMethod dominantHumidificationMethod = HumidificationMethod.NotApplicable;
            TimeSpan duration = TimeSpan.Zero;

            if(classicHumidificationTotalDuration > duration)
            {
                dominantHumidificationMethod = HumidificationMethod.Classic;
                duration = classicHumidificationTotalDuration;
            }

            if(systemOneHumidificationTotalDuration > duration)
            {
                dominantHumidificationMethod = HumidificationMethod.SystemOne;
                duration = systemOneHumidificationTotalDuration;
            }

            if(heatedTubeHumidificationTotalDuration > duration)
            {
                dominantHumidificationMethod = HumidificationMethod.HumidTherm;
                duration = heatedTubeHumidificationTotalDuration;
            }

            if(passoverHumidificationTotalDuration > duration)
            {
                dominantHumidificationMethod = HumidificationMethod.Passover;
                duration = passoverHumidificationTotalDuration;
            }

            if(disconnectedHumidificationTotalDuration > duration)
            {
                dominantHumidificationMethod = HumidificationMethod.Disconnected;
                duration = disconnectedHumidificationTotalDuration;
            }

            if (errorHumidificationTotalDuration > duration)
            {
                dominantHumidificationMethod = HumidificationMethod.Error;
            }

            return dominantHumidificationMethod;
        }

        /// <summary>
        /// Records the method and start point for the next HumidificationPeriodEnds. A previous
        /// unclosed period is simply overwritten and its time is never added.
        /// </summary>
        public void HumidificationPeriodStarts(TimeSpan currentHumidificationStartPoint, HumidificationMethod humidificationMethod, int heatedTubeSetting, int humidityLevelSetting, int humidifierSetting)
        {
            //Some values are initialized with the summary. These are
            //necessary to be initialized this way because there is no enforced
            //way to guarantee a start and an end.
            //Record current humidifcation period info.
            currentHumidificationMethod = humidificationMethod;
            startOfCurrentHumidification = currentHumidificationStartPoint;

            //Track other setting values.
            switch (humidificationMethod)
            {
                case HumidificationMethod.HumidTherm:
                    // A setting counts as varied only when a previous value exists and differs
                    // from the new one. Settings belonging to other methods are left unchanged.
                    heatedTubeSettingVaries = heatedTubeSettingVaries || (currentHeatedTubeSetting != -1 && currentHeatedTubeSetting != heatedTubeSetting);
                    humidityLevelSettingVaries = humidityLevelSettingVaries || (currentHumidityLevelSetting != -1 && currentHumidityLevelSetting != humidityLevelSetting);

                    currentHeatedTubeSetting = heatedTubeSetting;
                    currentHumidityLevelSetting = humidityLevelSetting;
                    break;

                case HumidificationMethod.Classic:
                case HumidificationMethod.SystemOne:
                    humidifierSettingVaries = humidifierSettingVaries || (currentHumidifierSetting != -1 && currentHumidifierSetting != humidifierSetting);
                    currentHumidifierSetting = humidifierSetting;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Adds the time since the last start to the current method's total and adds setting times
        /// seconds to the running totals. The start point is not cleared, so a second end call
        /// measures again from the same start.
        /// </summary>
        public void HumidificationPeriodEnds(TimeSpan currentHumidificationEndPoint)
        {
            //Record final misc humidification statistics.
            TimeSpan relativeDuration = currentHumidificationEndPoint - startOfCurrentHumidification;
            // NotApplicable and any method without a case here add no time anywhere.
            switch (currentHumidificationMethod)
            {
                case HumidificationMethod.Classic:
                    classicHumidificationTotalDuration += relativeDuration;
                    runningTotalHumidifierSetting += currentHumidifierSetting * (float)relativeDuration.TotalSeconds;
                    break;

                case HumidificationMethod.SystemOne:
                    systemOneHumidificationTotalDuration += relativeDuration;
                    runningTotalHumidifierSetting += currentHumidifierSetting * (float)relativeDuration.TotalSeconds;
                    break;

                case HumidificationMethod.HumidTherm:
                    heatedTubeHumidificationTotalDuration += relativeDuration;
                    runningTotalHeatedTubeSetting += currentHeatedTubeSetting * (float)relativeDuration.TotalSeconds;
                    runningTotalHumidityLevelSetting += currentHumidityLevelSetting * (float)relativeDuration.TotalSeconds;
                    break;

                case HumidificationMethod.Passover:
                    passoverHumidificationTotalDuration += relativeDuration;
                    break;

                case HumidificationMethod.Disconnected:
                    disconnectedHumidificationTotalDuration += relativeDuration;
                    break;

                case HumidificationMethod.Error:
                    errorHumidificationTotalDuration += relativeDuration;
                    break;
            }
        }
    }
}
