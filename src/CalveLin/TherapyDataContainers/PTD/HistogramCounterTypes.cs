/*
 * Names the counters a histogram bin holds: each HistogramCounterStatistic is tagged with one, and
 * HistogramCountersAtPressure.FindCounterInHistogram looks a counter up by it, adding one at zero
 * when the bin lacks it.
 */
namespace CalveLin.TherapyDataContainers.PTD
{
    /// <summary>
    /// Kinds of counters kept per pressure in a histogram bin.
    /// </summary>
    public enum HistogramCounterTypes
    {
        /// <summary>
        /// No member has an explicit value, so each value is its position from 0 and Seconds is the
        /// default; inserting or reordering members changes the values of all members after it.
        /// </summary>
        Seconds,
        TotalTimeInSeconds,
        LeakTime,
        SpontaneousBreaths,
        AverageMinuteVentilation,
        AverageTidalVolume,
        AverageRespiratoryRate,
        AverageLeak,
        Obstructive,
        Central,
        Hypo,
        FlowLimitation,
        Unknown,
        VibratorySnore,
        VibratorySnoreApnea,
        Time,
        AhiCountClearAirway,
        AhiCountNaederAirwayHardening,
        AhiCountObstructive,
        AhiCountVariableBreathing,
        RdiCountClearAirway,
        RdiCountObstructive,
        RdiCountVariableBreathing,
        TimeOfVariableBreathing,
        SnoreCount,
        LeakExceedTHScorrectly,
        ApneaTotalTime,
        MaskOnTime,
        TrueVTBelowTH,
        TotalMask,
        ClearAirAvgLeakExceedTHS,
        AppliedPressureChanges,
        AppliedPressureSum,
        EPAPCTargetChanges,
        SecondsAtPressure,
        NumberOfBreaths,
        NumberOfApneas,
        NumberOfTimedBreaths,
        NumberOfRera,
        NumberOfHourglass,
        NumberOfSymmetric,
        NumberOfAsymmetric1Phase,
        NumberOfLargeLeaks,
        /// <summary>
        /// Counts of this type reach a bin through FindCounterInHistogram, which creates the
        /// counter at zero on first use.
        /// </summary>
        SnoresAtPressure
    }
}
