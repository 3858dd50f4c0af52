/*
 * Configures the base histogram builder with a fixed whole-pressure range and a fixed set of seven
 * counters, each starting at zero in every pressure entry.
 */
using System;
using System.Collections.Generic;

using CalveLin.TherapyDataContainers;
using CalveLin.TherapyDataContainers.PTD;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv1
{
  internal class XpapFamilyFC0andFC1HistogramBuilder : UDFHistogramBuilder
  {
    /// <summary>
    /// Inclusive bounds give 22 pressures: 22 entries in single-pressure mode and 44 in bilevel,
    /// one inspiratory and one expiratory per pressure.
    /// </summary>
    private const int LOW_HISTOGRAM_PRESSURE  = 4;
    private const int HIGH_HISTOGRAM_PRESSURE = 25;

    public XpapFamilyFC0andFC1HistogramBuilder(DateTime sessionStartTime, TherapyModes therapyMode)
      : base(sessionStartTime, therapyMode, LOW_HISTOGRAM_PRESSURE, HIGH_HISTOGRAM_PRESSURE)
    {
    }

    /// <summary>
    /// A new list is built on each read; the base constructor reads it once per pressure entry.
    /// </summary>
    protected override List<HistogramCounterTypes> CounterTypesToTrack
    {
      get
      {
        return new List<HistogramCounterTypes>()
        {
            HistogramCounterTypes.TotalTimeInSeconds,
            HistogramCounterTypes.LeakTime,
            HistogramCounterTypes.SpontaneousBreaths,
            HistogramCounterTypes.AverageMinuteVentilation,
            HistogramCounterTypes.AverageTidalVolume,
            HistogramCounterTypes.AverageRespiratoryRate,
            HistogramCounterTypes.AverageLeak
        };
      }
    }
  }
}
