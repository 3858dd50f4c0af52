/*
 * Builds one ASV4Summary for a session by collecting connection time, duration-weighted readings,
 * event counts and humidification periods, then turning them into averages, per-hour indices and
 * percentages. SetMode must run first, because it creates the summary object that every
 * SetStatistic, FindStatistic and time-increment call writes into. Callers bracket each connection
 * with SetConnectStart and SetConnectEnd and pass the returned duration to the Accumulate methods.
 * They add counts through the Increment methods and pair HumidificationPeriodStarts with
 * HumidificationPeriodEnds. CompleteSummary then divides the weighted sums by the summed
 * connection time and writes the results, with its byte argument choosing which statistics appear.
 */
#region Using Directives:

using System;
using CalveLin.TherapyDataContainers;
using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyDataContainers.PTD.Statistics;
using CalveLin.TherapyDataContainers.PTD.Statistics.SessionSummary;

#endregion Using Directives

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv2
{
    public class AutoSVFamilySummaryBuilder
    {
        #region Private Instance Fields

        /// <summary>
        /// The first SetMode call creates this and CompleteSummary returns it. It stays null until
        /// SetMode runs, so every method that touches it needs SetMode to have run.
        /// </summary>
        private ASV4Summary summary;
        /// <summary>
        /// currentConnectStart is meaningful only while currentlyTrackingConnect is true.
        /// totalConnectDuration sums the closed connections and is the divisor for every weighted
        /// average and per-hour index.
        /// </summary>
        private TimeSpan currentConnectStart;
        private TimeSpan totalConnectDuration;
        private bool currentlyTrackingConnect;

        // Accumulator fields for MMAP statistics.
        private float ninetyPctEPAPAccumulator;
        private float averageEPAPAccumulator;
        private float ninetyPctPSAccumulator;
        private float averagePSAccumulator;
        private float averageTotalLeakAccumulator;
        private float averageUnintendedLeakAccumulator;
        private float averagePctPatientTriggeredBreathsAccumulator;
        private float averageBreathRateAccumulator;
        private float averageMinuteVentilationAccumulator;
        private float averageTidalVolumeAccumulator;

        // Accumulator fields for Counter statistics.
        private uint obstructedAirwayApneaCounter;
        /// <summary>
        /// These are raw event counts, and CompleteSummary turns each one into events per connected
        /// hour. Which of the hypopnea and LLAH counters get reported depends on the byte passed to
        /// CompleteSummary.
        /// </summary>
        private uint obstructedAirwayHypopneaCounter;
        private uint clearAirwayApneaCounter;
        private uint clearAirwayHypopneaCounter;
        private uint severeSnoreCounter;
        private uint hypopneaCounter;
        private uint flowLimitationCounter;
        private uint llahCounter;

        // Humidification  - Keep track of switching back and forth between different heated tube humidification settings.
        private bool heatedTubeSettingVaries;
        private bool humidityLevelSettingVaries;
        private bool humidifierSettingVaries;
        private HumidificationMethod currentHumidificationMethod = HumidificationMethod.Unknown;
        private TimeSpan startOfCurrentHumidification = TimeSpan.Zero;
        /// <summary>
        /// A value of -1 means no setting of that kind has been seen yet, so the first period never
        /// sets a Varies flag. The running totals hold setting times seconds for their matching
        /// humidification method.
        /// </summary>
        private int currentHeatedTubeSetting = -1;
        private int currentHumidityLevelSetting = -1;
        private int currentHumidifierSetting = -1;
        private float runningTotalHeatedTubeSetting;
        private float runningTotalHumidityLevelSetting;
        private float runningTotalHumidifierSetting;
        /// <summary>
        /// Total time per humidification method, summed by HumidificationPeriodEnds. These are the
        /// divisors for the setting averages and the basis for choosing the dominant method.
        /// </summary>
        private TimeSpan classicHumidificationTotalDuration = TimeSpan.Zero;
        private TimeSpan systemOneHumidificationTotalDuration = TimeSpan.Zero;
        private TimeSpan heatedTubeHumidificationTotalDuration = TimeSpan.Zero;
        private TimeSpan passoverHumidificationTotalDuration = TimeSpan.Zero;
        private TimeSpan disconnectedHumidificationTotalDuration = TimeSpan.Zero;
        private TimeSpan errorHumidificationTotalDuration = TimeSpan.Zero;

        #endregion Private Instance Fields

        #region Constructors

        /// <summary>Default Constructor</summary>
        public AutoSVFamilySummaryBuilder()
        {
        }

        #endregion Constructors

        #region Instance Methods

        /// <summary>
        /// The first call creates the summary, and later calls only change its mode, so statistics
        /// already stored are kept. The three TimeAt values below are still reset to zero on every
        /// call, which discards any time added to them before.
        /// </summary>
        public void SetMode(TherapySession session)
        {
            TherapyModes mode = session.TherapyMode;
            if (summary == null)
            {
                summary = new ASV4Summary(mode);
            }
            else
            {
                summary.TherapyMode = mode;
            }

            // Initialize certain TimeAt statistics to zero, so they will appear on the
            // therapy report even if    they are not in this file, and are unknown here.
            summary.SetStatistic(TimeAtTypes.LargeLeak, TimeSpan.Zero);
            summary.SetStatistic(TimeAtTypes.PeriodicBreathing, TimeSpan.Zero);
            summary.SetStatistic(TimeAtTypes.HumidificationError, TimeSpan.Zero);
        }

        /// <summary>
        /// Repeated starts without an end keep the earliest start time, so a connection is measured
        /// from its first start event.
        /// </summary>
        public void SetConnectStart(TimeSpan relativeTime)
        {
            if (!currentlyTrackingConnect)
                currentConnectStart = relativeTime;
            currentlyTrackingConnect = true;
        }

        /// <summary>
        /// Returns the length of the open connection and adds it to the running total. When no
        /// connection is open it returns zero and adds nothing, and tracking stops either way. A
        /// start of 00:10:00 and an end of 00:40:00 returns and adds 30 minutes. Callers pass the
        /// returned value as the weight to the Accumulate methods.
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
        /// Needs SetMode to have run first. The MMAP averages and per-hour indices are written only
        /// when some connection time was recorded. Humidification statistics are written whenever
        /// the byte argument is above zero, regardless of connection time. The same summary object
        /// is returned, so later builder calls still change it.
        /// </summary>
        public ASV4Summary CompleteSummary(byte fcv)
        {
            float totalHours = (float)totalConnectDuration.TotalHours;
            float totalMinutes = (float)totalConnectDuration.TotalMinutes;
            float totalSeconds = (float)totalConnectDuration.TotalSeconds;
            if (totalSeconds != 0)
            {
                // MMAP stats.
                summary.SetStatistic(MMAPTypes.NinetyPctEPAP, ninetyPctEPAPAccumulator / totalSeconds);
                // Suppose average EPAP is 8 over 3600 s and 10 over 1800 s. The accumulator holds
                // 28800 + 18000 = 46800, and 46800 / 5400 s is about 8.67, the duration-weighted
                // mean.
                summary.SetStatistic(MMAPTypes.AverageEPAP, averageEPAPAccumulator / totalSeconds);
                summary.SetStatistic(MMAPTypes.NinetyPctPS, ninetyPctPSAccumulator / totalSeconds);
                summary.SetStatistic(MMAPTypes.AveragePS, averagePSAccumulator / totalSeconds);
                summary.SetStatistic(MMAPTypes.TotalLeak, averageTotalLeakAccumulator / totalSeconds);
                if (fcv > 0)
                {
                    // No unintended leak in fc0
                    summary.SetStatistic(MMAPTypes.UnintendedLeak, averageUnintendedLeakAccumulator / totalSeconds);
                }
                summary.SetStatistic(MMAPTypes.PctPatientTriggeredBreaths, averagePctPatientTriggeredBreathsAccumulator / totalSeconds);
                summary.SetStatistic(MMAPTypes.BreathRate, averageBreathRateAccumulator / totalSeconds);
                summary.SetStatistic(MMAPTypes.MinuteVentilation, averageMinuteVentilationAccumulator / totalSeconds);
                summary.SetStatistic(MMAPTypes.TidalVolume, averageTidalVolumeAccumulator / totalSeconds);

                // Counters.
                TimeSpan? timeAtPeriodicBreathing = summary.GetStatistic(TimeAtTypes.PeriodicBreathing);
                if (timeAtPeriodicBreathing == null)
                {
                    timeAtPeriodicBreathing = TimeSpan.Zero;    // Might occur if PeriodicBreathing.On, or ASV.On is not in this file.
                    summary.SetStatistic(TimeAtTypes.PeriodicBreathing, timeAtPeriodicBreathing.Value);
                }
                // Share of connected time spent in periodic breathing. For example, 30 minutes out
                // of 300 connected minutes gives 30 / 300 * 100 = 10.
                summary.SetStatistic(MMAPTypes.PctPeriodicBreathing, (float)timeAtPeriodicBreathing.Value.TotalMinutes / totalMinutes * 100);  // expressed in %
                summary.SetStatistic(MMAPTypes.ObstructiveApnea, ComputeIndex(totalHours, obstructedAirwayApneaCounter));
                summary.SetStatistic(MMAPTypes.CentralApnea, ComputeIndex(totalHours, clearAirwayApneaCounter));
                // With a byte value of 2, the obstructive and central hypopnea counters are
                // reported as severe hypopnea indices and the plain hypopnea counter is not. Any
                // other value reports only the plain hypopnea index.
                if (fcv == 2)
                {
                    summary.SetStatistic(MMAPTypes.SevereObstructiveHypopnea, ComputeIndex(totalHours, obstructedAirwayHypopneaCounter));
                    summary.SetStatistic(MMAPTypes.SevereCentralHypopnea, ComputeIndex(totalHours, clearAirwayHypopneaCounter));
                }
                else
                {
                    summary.SetStatistic(MMAPTypes.Hypopnea, ComputeIndex(totalHours, hypopneaCounter));
                }
                summary.SetStatistic(MMAPTypes.SevereSnore, ComputeIndex(totalHours, severeSnoreCounter));
                summary.SetStatistic(MMAPTypes.FlowLimitation, ComputeIndex(totalHours, flowLimitationCounter));
                // The LLA index is reported only for value 2. For other values the llah counter is
                // collected but not written.
                if (fcv == 2)
                {
                    summary.SetStatistic(MMAPTypes.LLA, ComputeIndex(totalHours, llahCounter));
                }
            }

            if (fcv > 0)
            {
                // Humidifier related data only in fc1 and beyond.

                // TimeAt
                summary.SetStatistic(TimeAtTypes.ClassicHumidification, classicHumidificationTotalDuration);
                summary.SetStatistic(TimeAtTypes.SystemOneHumidification, systemOneHumidificationTotalDuration);
                summary.SetStatistic(TimeAtTypes.HeatedTubeHumidification, heatedTubeHumidificationTotalDuration);
                summary.SetStatistic(TimeAtTypes.PassoverHumidification, passoverHumidificationTotalDuration);
                summary.SetStatistic(TimeAtTypes.DisconnectedHumidification, disconnectedHumidificationTotalDuration);
                summary.SetStatistic(TimeAtTypes.ErrorHumidification, errorHumidificationTotalDuration);

                // MMAP
                if (heatedTubeHumidificationTotalDuration != TimeSpan.Zero)
                {
                    // The heated tube and humidity level averages both divide by the heated tube
                    // duration, because HumidificationPeriodEnds adds to both only for heated tube
                    // periods. For example, setting 3 for 1200 s and 5 for 600 s gives (3600 +
                    // 3000) / 1800, about 3.67.
                    summary.SetStatistic(MMAPTypes.HeatedTubeHumidificationSetting, runningTotalHeatedTubeSetting / (float)heatedTubeHumidificationTotalDuration.TotalSeconds);
                    summary.SetStatistic(MMAPTypes.HumidityLevelHumidificationSetting, runningTotalHumidityLevelSetting / (float)heatedTubeHumidificationTotalDuration.TotalSeconds);
                }
                // Classic and SystemOne periods both feed the single humidifier-setting running
                // total, so their durations are summed to form its divisor.
                if (classicHumidificationTotalDuration + systemOneHumidificationTotalDuration != TimeSpan.Zero)
                {
                    summary.SetStatistic(MMAPTypes.HumidifierSetting,
                                         runningTotalHumidifierSetting /
                                         (float)(classicHumidificationTotalDuration + systemOneHumidificationTotalDuration).TotalSeconds);
                }

                // Counter
                summary.SetStatistic(CounterTypes.CurrentHumidificationMethod, (uint)currentHumidificationMethod);
                // Current settings are written only for the method in use at the end, so the
                // values reported are those from the most recent HumidificationPeriodStarts call.
                if (currentHumidificationMethod == HumidificationMethod.HeatedTube)
                {
                    summary.SetStatistic(CounterTypes.CurrentHeatedTubeSetting, (uint)currentHeatedTubeSetting);
                    summary.SetStatistic(CounterTypes.CurrentHumidityLevelSetting, (uint)currentHumidityLevelSetting);
                }
                else if (currentHumidificationMethod == HumidificationMethod.ClassicHumidifier || currentHumidificationMethod == HumidificationMethod.SystemOneHumidifier)
                {
                    summary.SetStatistic(CounterTypes.HumidifierSetting, (uint)currentHumidifierSetting);
                }
                // Reports the method with the longest total time, which need not be the one active
                // at the end.
                summary.SetStatistic(CounterTypes.HumidificationMethodDuringGreatestDuration, (uint)FindDominantHumidificationMethod());
                summary.SetStatistic(CounterTypes.HeatedTubeSettingVaries, (uint)(heatedTubeSettingVaries ? 1 : 0));
                summary.SetStatistic(CounterTypes.HumidityLevelSettingVaries, (uint)(humidityLevelSettingVaries ? 1 : 0));
                summary.SetStatistic(CounterTypes.HumidifierSettingVaries, (uint)(humidifierSettingVaries ? 1 : 0));
            }

            return summary;
        }

        /// <summary>
        /// Events per connected hour, so 12 events over 6 hours gives 2. Zero hours returns 0
        /// instead of dividing.
        /// </summary>
        private static float ComputeIndex(float totalHours, uint counter)
        {
            if (totalHours != 0)
            {
                float index = (float)counter / totalHours;
                return index;
            }
            return 0f;
        }

        /// <summary>
        /// The comparisons are strictly greater-than, so a tie goes to the method checked first, in
        /// the order Classic, SystemOne, HeatedTube, Passover, Disconnected, Error. When every
        /// duration is zero the result stays Unknown.
        /// </summary>
        private HumidificationMethod FindDominantHumidificationMethod()
        {
            HumidificationMethod dominantHumidificationMethod = HumidificationMethod.Unknown;    // Unknown is the appropriate default value.
            TimeSpan bestMethodSoFarDuration = TimeSpan.Zero;
            if (classicHumidificationTotalDuration > bestMethodSoFarDuration)
            {
                dominantHumidificationMethod = HumidificationMethod.ClassicHumidifier;
                bestMethodSoFarDuration = classicHumidificationTotalDuration;
            }
            if (systemOneHumidificationTotalDuration > bestMethodSoFarDuration)
            {
                dominantHumidificationMethod = HumidificationMethod.SystemOneHumidifier;
                bestMethodSoFarDuration = systemOneHumidificationTotalDuration;
            }
            if (heatedTubeHumidificationTotalDuration > bestMethodSoFarDuration)
            {
                dominantHumidificationMethod = HumidificationMethod.HeatedTube;
                bestMethodSoFarDuration = heatedTubeHumidificationTotalDuration;
            }
            if (passoverHumidificationTotalDuration > bestMethodSoFarDuration)
            {
                dominantHumidificationMethod = HumidificationMethod.Passover;
                bestMethodSoFarDuration = passoverHumidificationTotalDuration;
            }
            if (disconnectedHumidificationTotalDuration > bestMethodSoFarDuration)
            {
                dominantHumidificationMethod = HumidificationMethod.Disconnected;
                bestMethodSoFarDuration = disconnectedHumidificationTotalDuration;
            }
            if (errorHumidificationTotalDuration > bestMethodSoFarDuration)
            {
                dominantHumidificationMethod = HumidificationMethod.Error;
            }
            return dominantHumidificationMethod;
        }

        #endregion Instance Methods

        #region Accessors

        /// <summary>
        /// These accessors pass straight through to the summary, so they need SetMode to have run
        /// first.
        /// </summary>
        public void SetStatistic(CounterTypes setting, uint value)
        {
            summary.SetStatistic(setting, value);
        }

        public void SetStatistic(MMAPTypes setting, float value)
        {
            summary.SetStatistic(setting, value);
        }

        public void SetStatistic(TimeAtTypes setting, TimeSpan value)
        {
            summary.SetStatistic(setting, value);
        }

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

        // Accumulator methods to facilitate correct averaging of MMAP statistics. We must multiply each contribution
        // by the duration of that contribution in seconds, so that we can divide by the total duration when we are done.

        public void AccumulateNinetyPctEPAP(float newNinetyPctEPAP, TimeSpan connectionDuration)
        {
            ninetyPctEPAPAccumulator += newNinetyPctEPAP * (float)connectionDuration.TotalSeconds;
        }

        public void AccumulateAverageEPAP(float newAverageEPAP, TimeSpan connectionDuration)
        {
            averageEPAPAccumulator += newAverageEPAP * (float)connectionDuration.TotalSeconds;
        }

        public void AccumulateNinetyPctPS(float newNinetyPctPS, TimeSpan connectionDuration)
        {
            ninetyPctPSAccumulator += newNinetyPctPS * (float)connectionDuration.TotalSeconds;
        }

        public void AccumulateAveragePS(float newAveragePS, TimeSpan connectionDuration)
        {
            averagePSAccumulator += newAveragePS * (float)connectionDuration.TotalSeconds;
        }

        /// <summary>
        /// Large leak time is kept directly in the summary, starting from the zero that SetMode
        /// wrote, not in a builder field.
        /// </summary>
        public void IncrementTimeOfLargeLeak(TimeSpan value)
        {
            IncrementTimeSpanStatistic(value, TimeAtTypes.LargeLeak);
        }

        public void AccumulateAverageTotalLeak(uint newTotalAverageLeak, TimeSpan connectionDuration)
        {
            averageTotalLeakAccumulator += (float)newTotalAverageLeak * (float)connectionDuration.TotalSeconds;
        }

        public void AccumulateAverageUnintendedLeak(uint newUnintendedAverageLeak, TimeSpan connectionDuration)
        {
            averageUnintendedLeakAccumulator += (float)newUnintendedAverageLeak * (float)connectionDuration.TotalSeconds;
        }

        public void AccumulatePctPatientTriggeredBreaths(uint newPctPatientTriggeredBreaths, TimeSpan connectionDuration)
        {
            averagePctPatientTriggeredBreathsAccumulator += (float)newPctPatientTriggeredBreaths * (float)connectionDuration.TotalSeconds;
        }

        public void AccumulateBreathRate(uint newBreathRate, TimeSpan connectionDuration)
        {
            averageBreathRateAccumulator += (float)newBreathRate * (float)connectionDuration.TotalSeconds;
        }

        public void AccumulateMinuteVentilation(uint newMinuteVentilation, TimeSpan connectionDuration)
        {
            averageMinuteVentilationAccumulator += (float)newMinuteVentilation * (float)connectionDuration.TotalSeconds;
        }

        public void AccumulateTidalVolume(uint newTidalVolume, TimeSpan connectionDuration)
        {
            averageTidalVolumeAccumulator += (float)newTidalVolume * (float)connectionDuration.TotalSeconds;
        }

        /// <summary>
        /// Each counter adds the given increment, so one record can contribute several events at
        /// once.
        /// </summary>
        public void IncrementObstructedAirwayApneaCounter(uint increment)
        {
            obstructedAirwayApneaCounter += increment;
        }

        public void IncrementObstructedAirwayHypopneaCounter(uint increment)
        {
            obstructedAirwayHypopneaCounter += increment;
        }

        public void IncrementClearAirwayApneaCounter(uint increment)
        {
            clearAirwayApneaCounter += increment;
        }

        public void IncrementClearAirwayHypopneaCounter(uint increment)
        {
            clearAirwayHypopneaCounter += increment;
        }

        public void IncrementSevereSnoreCounter(uint increment)
        {
            severeSnoreCounter += increment;
        }

        public void IncrementHypopneaCounter(uint increment)
        {
            hypopneaCounter += increment;
        }

        public void IncrementFlowLimitationCounter(uint increment)
        {
            flowLimitationCounter += increment;
        }

        public void IncrementLLAHCounter(uint increment)
        {
            llahCounter += increment;
        }

        public void IncrementTimeOfPeriodicBreathing(TimeSpan value)
        {
            IncrementTimeSpanStatistic(value, TimeAtTypes.PeriodicBreathing);
        }

        /// <summary>
        /// Adds the value to the summary's current time for that type, or stores it as the first
        /// value when the summary holds none. For example, adding 5 minutes and then 7 minutes
        /// leaves 12 minutes.
        /// </summary>
        private void IncrementTimeSpanStatistic(TimeSpan value, TimeAtTypes timeAtType)
        {
            TimeSpan? current = summary.GetStatistic(timeAtType);

            if (current != null)
            {
                summary.SetStatistic(timeAtType, ((TimeSpan)current).Add(value));
            }
            else
            {
                summary.SetStatistic(timeAtType, value);
            }
        }

        /// <summary>
        /// Writes the humidifier setting counter directly. CompleteSummary overwrites it when the
        /// final method is classic or SystemOne and the byte argument is above zero.
        /// </summary>
        public void SetLastHumidifierSetting(uint value)
        {
            summary.SetStatistic(CounterTypes.HumidifierSetting, value);
        }

        /// <summary>
        /// Records the method and start time of a new period. A Varies flag becomes true once a
        /// later period of the same kind brings a setting different from the last one seen, and it
        /// never resets; heated tube 3 then 4 marks the heated tube setting as varying. Settings
        /// that belong to other methods are left untouched.
        /// </summary>
        public void HumidificationPeriodStarts(TimeSpan currentHumidificationStartPoint, HumidificationMethod humidificationMethod, int heatedTubeSetting, int humidityLevelSetting, int humidifierSetting)
        {
            currentHumidificationMethod = humidificationMethod;
            startOfCurrentHumidification = currentHumidificationStartPoint;
            switch (humidificationMethod)
            {
                case HumidificationMethod.HeatedTube:
                    heatedTubeSettingVaries = heatedTubeSettingVaries || (currentHeatedTubeSetting != -1 && currentHeatedTubeSetting != heatedTubeSetting);
                    humidityLevelSettingVaries = humidityLevelSettingVaries || (currentHumidityLevelSetting != -1 && currentHumidityLevelSetting != humidityLevelSetting);
                    currentHeatedTubeSetting = heatedTubeSetting;
                    currentHumidityLevelSetting = humidityLevelSetting;
                    break;
                case HumidificationMethod.ClassicHumidifier:
                case HumidificationMethod.SystemOneHumidifier:
                    humidifierSettingVaries = humidifierSettingVaries || (currentHumidifierSetting != -1 && currentHumidifierSetting != humidifierSetting);
                    currentHumidifierSetting = humidifierSetting;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Closes the period opened by the latest HumidificationPeriodStarts, using the method and
        /// settings stored there. The duration is added to that method's total. For methods that
        /// have settings, setting times seconds is also added to the running total for later
        /// averaging. Unknown periods add nothing.
        /// </summary>
        public void HumidificationPeriodEnds(TimeSpan currentHumidificationEndPoint)
        {
            TimeSpan humidificationDuration = currentHumidificationEndPoint - startOfCurrentHumidification;
            switch (currentHumidificationMethod)
            {
                case HumidificationMethod.Unknown:
                    break;
                case HumidificationMethod.ClassicHumidifier:
                    classicHumidificationTotalDuration += humidificationDuration;
                    runningTotalHumidifierSetting += currentHumidifierSetting * (float)humidificationDuration.TotalSeconds;
                    break;
                case HumidificationMethod.SystemOneHumidifier:
                    systemOneHumidificationTotalDuration += humidificationDuration;
                    runningTotalHumidifierSetting += currentHumidifierSetting * (float)humidificationDuration.TotalSeconds;
                    break;
                case HumidificationMethod.HeatedTube:
                    heatedTubeHumidificationTotalDuration += humidificationDuration;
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
                default:
                    break;
            }
        }
        #endregion
    }
}
