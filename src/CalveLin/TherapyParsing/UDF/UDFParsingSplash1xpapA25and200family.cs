/*
 * Builds a sleep-therapy session summary from values fed in one at a time as a log is read, and
 * separately fills its pressure figures from a parsed session. The builder creates its
 * SleepTrendSummary2 in SetModeInitialize; every later setter, counter and connect call writes
 * into that object or into private fields, and CompleteSummary turns the event counters into
 * per-hour indexes over the summed connect time. SetModeInitialize must therefore run before the
 * Increment, Set and ConsiderForMaxLeak methods that write into the summary, and CompleteSummary
 * runs last. The pressure extractor works from a finished TherapySession instead, reading its
 * event log and pressure histogram.
 */
using System;
using CalveLin.TherapyDataContainers;
using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyDataContainers.PTD.Statistics.SessionSummary;
using CalveLin.TherapyDataContainers.PTD.Statistics.Histogram;
using CalveLin.TherapyDataContainers.PTD.Events;
using CalveLin.TherapyDataContainers.DataParsing.UDF;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv1;
using CalveLin.TherapyDataContainers.DataParsing.Common;
using CalveLin.TherapyParsing.UDF.Decoders;

namespace CalveLin.TherapyParsing.UDF
{
    /// <summary>
    /// approach to fill session summary out... works for everything but the pressures. the pressures are
    /// handled by a separate extractor class. was devised this way out of simplicity
    /// </summary>
    [Serializable]
    public class XpapFamilyFC0andFC1SummaryBuilder
    {
        /// <summary>
        /// Created by the first SetModeInitialize call and reused by later ones, so every setter
        /// writes into the same object; the untitrated setters and CompleteSummary throw
        /// NullReferenceException if it is still null.
        /// </summary>
        SleepTrendSummary2 summary;
        /// <summary>
        /// Start time of the connect interval that is currently open; it has meaning only while
        /// currentlyTrackingConnect is true.
        /// </summary>
        TimeSpan currentRelTime;
        /// <summary>
        /// Sum of all closed connect intervals, used as the hours divisor for every index.
        /// </summary>
        TimeSpan aggregateConnectTime;
        bool currentlyTrackingConnect;
        /// <summary>
        /// Raw event counts, kept apart from the summary and only turned into per-hour indexes in
        /// CompleteSummary.
        /// </summary>
        uint nrahCounter;
        uint flowLimCounter;
        uint severeSnoreCounter;
        uint hypopneaCounter;
        uint apneaCounter;
        uint rampActivationCounter;
        bool initialized;

        public bool Initialized { get { return initialized; } }

        public XpapFamilyFC0andFC1SummaryBuilder()
        {

        }
        /// <summary>
        /// May be called many times; only the mode is updated after the first call, so the
        /// accumulated totals survive.
        /// </summary>
        public void SetModeInitialize(TherapyModes mode)
        {
            if (summary == null)
            {
                summary = new SleepTrendSummary2(mode);
            }
            else
            {
                summary.TherapyMode = mode;
            }

            //This method is called on each pressure event that is read.  We only want to clear pressuers on the
            //First record
            if (!initialized)
            {
                summary.MinutesLargeLeak = TimeSpan.Zero;
                summary.MinutesVarBreathing = TimeSpan.Zero;
                summary.SecondsApnea = TimeSpan.Zero;
            }

            initialized = true;
        }

        /// <summary>
        /// must be called last to finalize summary compiling
        /// handles calculating all indexes and ramp activations
        /// </summary>
        /// <returns></returns>
        public SleepTrendSummary2 CompleteSummary()
        {
            // Only closed connect intervals count; the caller closes an open one with SetConnectEnd
            // first. For example, 6.5 h closed plus 1.5 h closed gives 8 h.
            float allHours = (float)aggregateConnectTime.TotalHours;
            // Each index is events per connected hour, for example 40 apneas over 8 h gives 5.0.
            summary.ApneaIndex = ComputeIndex(allHours, apneaCounter);
            summary.HypopneaIndex = ComputeIndex(allHours, hypopneaCounter);
            summary.SevereSnoringIndex = ComputeIndex(allHours, severeSnoreCounter);
            summary.FlowLimitationIndex = ComputeIndex(allHours, flowLimCounter);
            summary.NRAHIndex = ComputeIndex(allHours, nrahCounter);
            summary.RampActivation = rampActivationCounter;

            return summary;
        }

        static float ComputeIndex(float totalHours, uint counter)
        {
            // With no connected time the index is reported as 0 rather than dividing by zero,
            // which for floats would give infinity or NaN.
            if (totalHours == 0f)
            {
                return 0f;
            }

            return (float)counter / totalHours;
        }
        
        /// <summary>
        /// A second start while an interval is already open keeps the earlier start time, so
        /// repeated starts do not shorten the interval.
        /// </summary>
        public void SetConnectStart(TimeSpan relativeTime)
        {
            if (!currentlyTrackingConnect)
            {
                currentRelTime = relativeTime;
            }

            currentlyTrackingConnect = true;
        }

        /// <summary>
        /// An end with no open interval adds nothing; it only leaves the tracking flag false.
        /// </summary>
        public void SetConnectEnd(TimeSpan relativeTime)
        {
            if (currentlyTrackingConnect)
            {
                // For example, a start at 1 h and an end at 7.5 h adds 6.5 h to the total.
                aggregateConnectTime += (relativeTime - currentRelTime);
                // Cleared until the next start.
                currentRelTime = TimeSpan.Zero;
            }

            currentlyTrackingConnect = false;
        }

        /// <summary>
        /// The three time totals are reset only on the first SetModeInitialize call and then grow
        /// with each call here.
        /// </summary>
        public void IncrementTimeOfVarBreathing(TimeSpan value)
        {
            summary.MinutesVarBreathing += value;
        }

        public void IncrementTimeOfLargeLeak(TimeSpan value)
        {
            summary.MinutesLargeLeak += value;
        }

        public void IncrementTimeInApnea(TimeSpan value)
        {
            summary.SecondsApnea += value;
        }

        public void IncrementNRAHCounter(uint increment)
        {
            nrahCounter += increment;
        }

        public void IncrementFlowLimitationCounter(uint increment)
        {
            flowLimCounter += increment;
        }

        public void IncrementSevereSnoreCounter(uint increment)
        {
            severeSnoreCounter += increment;
        }

        public void IncrementHypopneaCounter(uint increment)
        {
            hypopneaCounter += increment;
        }

        public void IncrementApneaCounter(uint increment)
        {
            apneaCounter += increment;
        }

        public void IncrementRampActivation(uint value)
        {
            rampActivationCounter += value;
        }

        public void SetHumidifierSetting(uint value)
        {
            summary.HumidifierSetting = value;
        }

        public void SetFlexSetting(uint value)
        {
            // The integer setting is stored as a float with no scaling.
            summary.FlexSetting = (float)value;
        }

        /// <summary>
        /// Keeps the largest leak value passed in, compared against whatever the summary held
        /// before.
        /// </summary>
        public void ConsiderForMaxLeak(float value)
        {
            if (summary.MaxLeak < value)
            {
                summary.MaxLeak = value;
            }
        }

        public void SetCpapSetting(float value)
        {
            summary.CPAPSetting = value;
        }

        public void SetEpapSetting(float value)
        {
            summary.EPAPSetting = value;
        }

        public void SetIpapSetting(float value)
        {
            summary.IPAPSetting = value;
        }

        /// <summary>
        /// The four min and max setters keep only a value beyond the one already stored, so the
        /// outcome depends on the summary's starting values.
        /// </summary>
        public void SetMinCpapSetting(float value)
        {
            if (value < summary.MinAPAPSetting)
            {
                summary.MinAPAPSetting = value;
            }
        }

        public void SetMaxCpapSetting(float value)
        {
            if (value > summary.MaxAPAPSetting)
            {
                summary.MaxAPAPSetting = value;
            }
        }

        public void SetMinEpapSetting(float value)
        {
            if (value < summary.MinEPAPSetting)
            {
                summary.MinEPAPSetting = value;
            }
        }

        public void SetMaxIpapSetting(float value)
        {
            if (value > summary.MaxIPAPSetting)
            {
                summary.MaxIPAPSetting = value;
            }
        }

        /// <summary>
        /// Unlike the other setters this one tolerates a null summary, and it ignores values unless
        /// the mode set at call time is one of the three automatic CPAP modes.
        /// </summary>
        public void SetMinTitratedCpap(float value)
        {
            if (summary != null)
            {
                if (summary.TherapyMode.Equals(TherapyModes.CPAP_AUTO) || summary.TherapyMode.Equals(TherapyModes.CPAP_AUTO_FOR_HER) ||
                    summary.TherapyMode.Equals(TherapyModes.CPAP_AUTO_NON_USER))
                {
                    if (value < summary.MinTitratedCPAP)
                    {
                        summary.MinTitratedCPAP = value;
                    }
                }
            }
        }

        public void SetMaxTitratedCpap(float value)
        {
            if (summary != null)
            {
                if (summary.TherapyMode.Equals(TherapyModes.CPAP_AUTO) || summary.TherapyMode.Equals(TherapyModes.CPAP_AUTO_FOR_HER) ||
                    summary.TherapyMode.Equals(TherapyModes.CPAP_AUTO_NON_USER))
                {
                    if (value > summary.MaxTitratedCPAP)
                    {
                        summary.MaxTitratedCPAP = value;
                    }
                }
            }
        }

        /// <summary>
        /// IPAP and EPAP titrated maxima are tracked only for the two automatic bilevel modes; in
        /// any other mode the value is dropped.
        /// </summary>
        public void SetMaxTitratedIpap(float value)
        {
            if (summary != null)
            {
                if (summary.TherapyMode.Equals(TherapyModes.BILEVEL_AUTO) || summary.TherapyMode.Equals(TherapyModes.BILEVEL_AUTO_NON_USER))
                {
                    if (value > summary.MaxTitratedIPAP)
                    {
                        summary.MaxTitratedIPAP = value;
                    }
                }
            }
        }

        public void SetMaxTitratedEpap(float value)
        {
            if (summary != null)
            {
                if (summary.TherapyMode.Equals(TherapyModes.BILEVEL_AUTO) || summary.TherapyMode.Equals(TherapyModes.BILEVEL_AUTO_NON_USER))
                {
                    if (value > summary.MaxTitratedEPAP)
                    {
                        summary.MaxTitratedEPAP = value;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Fills the pressure parts of a session summary that the builder above leaves out.
    /// </summary>
    public class XpapFamilyFC0andFC1SummaryPressureExtractor : UDFSummaryPressureExtractor
    {
        /// <summary>
        /// The cast throws InvalidCastException if the session holds a different summary type; the
        /// pressure statistics are written into the session's own summary and histogram.
        /// </summary>
        public override void ExtractPressuredDataToSummary(TherapySession session)
        {
            SleepTrendSummary2 summary = (SleepTrendSummary2)session.TherapyDeviceSummary;
            PressureHistogram pressureHist = session.PressureHistogram;

            //parse state events establish pressure data...except for last setting cpap / epap /ipap.
            ParseStateEvents(session.EventLog);

            //compute the seconds at pressures
            InsertSecondsAtPressure(pressureHist);

            //average and ninetieth percentile leak
            InsertAverageLeak(summary);
            // Leak figures are inserted for every session, whatever its mode.
            InsertNinetyPercentLeak(summary);
            //idea is to intentionally fall through if not auto mode
            //otherwise, extra set analysis done if done for bi and setting another pressure for auto

            //epap and cpap, ipap +auto pressures
            if (session.IsSessionAutoMode)
            {
                // Auto bilevel sessions get EPAP and IPAP percentiles, other auto sessions get the
                // CPAP percentile and average, and sessions not in auto mode get neither.
                if (session.IsSessionBiLevelMode)
                {
                    InsertNinetyPercentEpap(summary);

                    InsertNinetyPercentIpap(summary);
                }
                else
                {
                    InsertNinetyPercentCpap(summary);
                    InsertAverageCpapPressure(summary);
                }
            }
        }
    }
}
