/*
 * Accumulates the durations of leak and pressure device events into per-value tables and turns
 * them into session summary figures: time-weighted averages, 90th-percentile values and the
 * seconds spent at each rounded pressure in a histogram. ParseStateEvents has to run before the
 * Insert methods, because each of those reads only the tables it fills. The tables belong to the
 * instance and nothing in this class clears them, so a second ParseStateEvents call adds onto the
 * earlier totals. Every table is a SortedList, so keys are enumerated in ascending order, and the
 * percentile walks depend on that. Subclasses supply ExtractPressuredDataToSummary to apply these
 * steps to a TherapySession.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalveLin.TherapyDataContainers.PTD.Statistics;
using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyDataContainers.PTD.Statistics.SessionSummary;
using CalveLin.TherapyDataContainers.PTD.Statistics.Histogram;

namespace CalveLin.TherapyParsing.UDF.Decoders
{
    public abstract class UDFSummaryPressureExtractor
    {
        /// <summary>
        /// Keyed by the exact reported value (leak rate or pressure); each entry holds the total
        /// time the device reported that value.
        /// </summary>
        protected IDictionary<float, TimeSpan> avgLeaks = new SortedList<float, TimeSpan>();
        protected IDictionary<float, TimeSpan> maxLeaks = new SortedList<float, TimeSpan>();
        protected IDictionary<float, TimeSpan> epapPressure = new SortedList<float, TimeSpan>();
        protected IDictionary<float, TimeSpan> ipapPressure = new SortedList<float, TimeSpan>();
        protected IDictionary<float, TimeSpan> cpapPressure = new SortedList<float, TimeSpan>();

        /// <summary>
        /// The same pressure durations keyed by the value rounded to a whole number, so they match
        /// integer histogram bins. Math.Round rounds halves to even, so 7.5 and 8.5 both land in
        /// bin 8.
        /// </summary>
        protected IDictionary<int, TimeSpan> epapPressureRounded = new SortedList<int, TimeSpan>();
        protected IDictionary<int, TimeSpan> ipapPressureRounded = new SortedList<int, TimeSpan>();
        protected IDictionary<int, TimeSpan> cpapPressureRounded = new SortedList<int, TimeSpan>();

        public abstract void ExtractPressuredDataToSummary(TherapySession session);

        /// <summary>
        /// Appends a Seconds counter to every entry of the histogram, looked up in the rounded
        /// table for the entry's pressure type. A pressure with no recorded time, or any type other
        /// than Cpap, Epap or Ipap, gets 0. The uint cast drops fractional seconds, so 90.7 s
        /// becomes 90.
        /// </summary>
        protected void InsertSecondsAtPressure(PressureHistogram histogram)
        {
            uint seconds;

            foreach (HistogramCountersAtPressure iap in histogram)
            {
                // Reset for each entry so that a missing key never carries the previous entry's
                // count forward.
                seconds = 0;

                switch (iap.HistogramPressureType)
                {
                    case PressureType.Cpap:
                        if (cpapPressureRounded.ContainsKey(iap.Pressure))
                        {
                            TimeSpan sec = cpapPressureRounded[iap.Pressure];
                            seconds = (uint)sec.TotalSeconds;
                        }
                        break;

                    case PressureType.Epap:
                        if (epapPressureRounded.ContainsKey(iap.Pressure))
                        {
                            TimeSpan sec = epapPressureRounded[iap.Pressure];
                            seconds = (uint)sec.TotalSeconds;
                        }
                        break;

                    case PressureType.Ipap:
                        if (ipapPressureRounded.ContainsKey(iap.Pressure))
                        {
                            seconds = (uint)ipapPressureRounded[iap.Pressure].TotalSeconds;
                        }
                        break;                        
                }
                HistogramCounterStatistic count = new HistogramCounterStatistic(HistogramCounterTypes.Seconds, seconds);
                iap.Add(count);
            }
        }

        protected void InsertNinetyPercentLeak(SleepTrendSummary2 trendSummary)
        {
            // Both the total and the running sum start at 30 seconds instead of zero, so the
            // threshold is 90% of the summed durations plus 30 s. Example: {10: 60 s, 20: 30 s}
            // gives a total of 120 s and a threshold of 108 s. The walk reaches 90 s at rate 10
            // and 120 s at rate 20, so the result is 20.
            TimeSpan totalLeakTime = TimeSpan.FromSeconds(30);
            foreach (TimeSpan count in avgLeaks.Values)
            {
                totalLeakTime = totalLeakTime + count;
            }

            TimeSpan ninetyPct = TimeSpan.FromSeconds(totalLeakTime.TotalSeconds * 0.90);
            TimeSpan current = TimeSpan.FromSeconds(30);
            float lekAmt = 0;
            foreach (float leakRate in avgLeaks.Keys)
            {
                lekAmt = leakRate;
                current = current + avgLeaks[lekAmt];
                if (current >= ninetyPct) break;
            }

            // With no average-leak events the loop never runs, and the stored value is 0.
            trendSummary.NinetyPctLeak = (float)Math.Round(lekAmt);
        }

        /// <summary>
        /// Finds the lowest CPAP pressure at which the cumulative time, walking upward, reaches 90%
        /// of all CPAP time. Example: {8: 100 s, 10: 900 s} has a threshold of 900 s. The 100 s at
        /// 8 falls short and the 1000 s at 10 passes, giving 10. An empty table gives 0.
        /// </summary>
        protected void InsertNinetyPercentCpap(SleepTrendSummary2 trendSummary)
        {
            TimeSpan totalPressureTime = TimeSpan.Zero;
            foreach (TimeSpan count in cpapPressure.Values)
            {
                totalPressureTime = totalPressureTime + count;
            }

            TimeSpan ninetyPct = TimeSpan.FromSeconds(totalPressureTime.TotalSeconds * 0.90);
            TimeSpan current = TimeSpan.Zero;
            float pressure = 0;
            foreach (float cpapLevel in cpapPressure.Keys)
            {
                pressure = cpapLevel;
                current = current + cpapPressure[pressure];
                if (current >= ninetyPct) break;
            }
            trendSummary.NinetyPctPressure = (float)Math.Round(pressure);
        }

        /// <summary>
        /// Same 90th-percentile walk as the CPAP version, run over the EPAP durations.
        /// </summary>
        protected void InsertNinetyPercentEpap(SleepTrendSummary2 trendSummary)
        {
            TimeSpan totalPressureTime = TimeSpan.Zero;
            foreach (TimeSpan count in epapPressure.Values)
            {
                totalPressureTime = totalPressureTime + count;
            }

            TimeSpan ninetyPct = TimeSpan.FromSeconds(totalPressureTime.TotalSeconds * 0.90);
            TimeSpan current = TimeSpan.Zero;
            float pressure = 0;

            foreach (float key in epapPressure.Keys)
            {
                pressure = key;
                current = current + epapPressure[pressure];
                if (current >= ninetyPct) break;
            }
            trendSummary.ninetyPctEPAP = (float)Math.Round(pressure);
        }

        /// <summary>
        /// Same 90th-percentile walk as the CPAP version, run over the IPAP durations.
        /// </summary>
        protected void InsertNinetyPercentIpap(SleepTrendSummary2 trendSummary)
        {
            TimeSpan totalPressureTime = TimeSpan.Zero;
            foreach (TimeSpan count in ipapPressure.Values)
            {
                totalPressureTime = totalPressureTime + count;
            }

            TimeSpan ninetyPct = TimeSpan.FromSeconds(totalPressureTime.TotalSeconds * 0.90);
            TimeSpan current = TimeSpan.Zero;
            float pressure = 0;
            foreach (float key in ipapPressure.Keys)
            {
                pressure = key;
                current = current + ipapPressure[pressure];
                if (current >= ninetyPct) break;
            }
            trendSummary.ninetyPctIPAP = (float)Math.Round(pressure);
        }

        /// <summary>
        /// Time-weighted mean leak: each rate is multiplied by its seconds, the products are summed
        /// and divided by the total seconds, and the result is rounded. Example: {10: 60 s, 20: 30
        /// s} gives (600 + 600) / 90 = 13.3, stored as 13. Zero total time stores 0 so that no
        /// division by zero happens.
        /// </summary>
        protected void InsertAverageLeak(SleepTrendSummary2 trendSummary)
        {
            double totalLeak = 0;
            TimeSpan totalTime = TimeSpan.Zero;
            float leak;
            foreach (float leakVal in avgLeaks.Keys)
            {
                leak = leakVal;
                totalLeak += leak * avgLeaks[leak].TotalSeconds;
                totalTime += avgLeaks[leak];
            }

            if (totalTime.TotalSeconds > 0)
            {
                trendSummary.AvgLeak = (float)Math.Round(totalLeak / totalTime.TotalSeconds);
            }
            else 
                trendSummary.AvgLeak = 0;
        }

        /// <summary>
        /// Same time-weighted mean as InsertAverageLeak, computed over the CPAP pressures; with no
        /// CPAP time it stores 0.
        /// </summary>
        protected void InsertAverageCpapPressure(SleepTrendSummary2 trendSummary)
        {
            double totalPressure = 0;
            TimeSpan totalTime = TimeSpan.Zero;
            float pressureAmt;
            foreach (float iapKey in cpapPressure.Keys)
            {
                pressureAmt = iapKey;
                totalPressure += pressureAmt * cpapPressure[pressureAmt].TotalSeconds;
                totalTime += cpapPressure[pressureAmt];
            }
            if (totalTime.TotalSeconds > 0)
            {
                trendSummary.AveragePressure = (float)Math.Round(totalPressure / totalTime.TotalSeconds);
            }
            else 
                trendSummary.AveragePressure = 0;
        }
        /// <summary>
        /// Adds the duration to the entry for key, creating that entry at zero first, so a repeated
        /// key accumulates instead of replacing.
        /// </summary>
        protected static void AddToList(IDictionary<float, TimeSpan> list, float key, TimeSpan duration)
        {
            if (!list.ContainsKey(key))
                list[key] = TimeSpan.Zero;
            list[key] = list[key] + duration;
        }

        /// <summary>
        /// Integer-keyed twin of the overload above, used for the rounded pressure tables.
        /// </summary>
        protected static void AddToList(IDictionary<int, TimeSpan> list, int key, TimeSpan duration)
        {
            if (!list.ContainsKey(key))
                list[key] = TimeSpan.Zero;

            list[key] = list[key] + duration;
        }

        /// <summary>
        /// Leak-category events count only when their flow type is Average, and their duration is
        /// added under both the reported value and UDFLeakRangeMax. Pressure-category events add
        /// their duration to both the exact and the rounded table for their CPAP, EPAP or IPAP
        /// type. Other categories and pressure types are skipped.
        /// </summary>
        protected void ParseStateEvents(IList<TherapyDataContainers.PTD.Events.DeviceEvent> eventLog)
        {
            foreach (TherapyDataContainers.PTD.Events.DeviceEvent deviceEvent in eventLog)
            {
                if (deviceEvent.EventType == DeviceEventCategory.LeakCategory)
                {
                    // The as-cast result is used without a null check, so every leak-category
                    // event is required to be a FlowEvent.
                    TherapyDataContainers.PTD.Events.FlowEvent flowEvent = deviceEvent as TherapyDataContainers.PTD.Events.FlowEvent;
                    if (flowEvent.Type == FlowEventType.Average)
                    {
                        AddToList(avgLeaks, flowEvent.Value, flowEvent.Duration);
                        AddToList(maxLeaks, flowEvent.UDFLeakRangeMax, flowEvent.Duration);
                    }
                }
                else if (deviceEvent.EventType == DeviceEventCategory.PressureCategory)
                {
                    // Likewise, every pressure-category event is required to be a
                    // PressureChangeEvent.
                    TherapyDataContainers.PTD.Events.PressureChangeEvent therapyEvent = deviceEvent as TherapyDataContainers.PTD.Events.PressureChangeEvent;
                    if (therapyEvent.Type == PressureChangeEventType.Cpap)
                    {
                        AddToList(cpapPressure, therapyEvent.Value, therapyEvent.Duration);
                        AddToList(cpapPressureRounded, (int)Math.Round(therapyEvent.Value), therapyEvent.Duration);
                    }
                    else if (therapyEvent.Type == PressureChangeEventType.Epap)
                    {
                        AddToList(epapPressure, therapyEvent.Value, therapyEvent.Duration);
                        AddToList(epapPressureRounded, (int)Math.Round(therapyEvent.Value), therapyEvent.Duration);
                    }
                    else if (therapyEvent.Type == PressureChangeEventType.Ipap)
                    {
                        AddToList(ipapPressure, therapyEvent.Value, therapyEvent.Duration);
                        AddToList(ipapPressureRounded, (int)Math.Round(therapyEvent.Value), therapyEvent.Duration);

                    }
                }
            }
        }

    }
}
