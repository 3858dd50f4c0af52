/*
 * Adapts the shared histogram builder to one device family: the constructor passes the base class
 * the session start time, therapy mode and fixed pressure limits, and the overridden property
 * lists the nine counters this family tracks.
 */
using CalveLin.TherapyDataContainers.PTD;
using System;
using System.Collections.Generic;

using CalveLin.TherapyDataContainers;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv2
{
    ///<summary>
    /// The Histogram builder class for the Family of X-PAP Q series and Nirvana devices..
    ///</summary>
    internal class XpapFamilyQSeriesAndNirvanaHistogramBuilder : UDFHistogramBuilder
    {
        /// <summary>
        /// Both limits are constants, so every instance of this builder hands the base the same 4
        /// to 25 range.
        /// </summary>
        const int LOW_PRESSURE_LIMIT = 4;
        const int HIGH_PRESSURE_LIMIT = 25;

        public XpapFamilyQSeriesAndNirvanaHistogramBuilder(DateTime sessionStartTime, TherapyModes therapyMode) :
            base(sessionStartTime, therapyMode, LOW_PRESSURE_LIMIT, HIGH_PRESSURE_LIMIT)
        {
        }

        protected override List<HistogramCounterTypes> CounterTypesToTrack
        {
            get
            {
                // A new list is built on each read, so a caller that changes the returned list
                // does not alter later reads.
                return new List<HistogramCounterTypes>
                {
                    HistogramCounterTypes.LeakExceedTHScorrectly,
                    HistogramCounterTypes.ApneaTotalTime,
                    HistogramCounterTypes.MaskOnTime,
                    HistogramCounterTypes.TrueVTBelowTH,
                    HistogramCounterTypes.TotalMask,
                    HistogramCounterTypes.ClearAirAvgLeakExceedTHS,
                    HistogramCounterTypes.AppliedPressureChanges,
                    HistogramCounterTypes.AppliedPressureSum,
                    HistogramCounterTypes.EPAPCTargetChanges
                };
            }
        }
    }
}
