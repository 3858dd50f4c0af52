/*
 * Names the Type of a FlowEvent: the kinds of flow, leak, breath and volume readings.
 */
namespace CalveLin.TherapyDataContainers.PTD
{
    /// <summary>
    /// Kinds of flow events.
    /// </summary>
    public enum FlowEventType
    {
        /// <summary>
        /// Values are implicit, 0 to 35 in declaration order, so inserting a member renumbers every
        /// member after it.
        /// </summary>
        Average,
        FlowRateLeakRate,
        TotalLeak,
        MeanBreathRate,
        PatientTriggeredBreaths,
        MinuteVentilation,
        TidalVolume,
        /// <summary>
        /// UnintendedLeak and UnintentionalLeak, like Leak, TotalLeak and UnknownLeak, are distinct
        /// values, and a comparison matches only the exact member.
        /// </summary>
        UnintendedLeak,
        ExhaledTidalVolume,
        UnintentionalLeak,
        PeakInspiratoryFlow,
        FlowRate,
        BreathRate,
        PercentOfPatientTriggeredBreaths,
        PercentTiTot,
        AverageExhaledTidalVolume,
        AverageTotalLeak,
        AveragePeakInspiratoryPatientFlow,
        AverageMinuteVentilation,
        AverageBreathRate,
        AveragePercentOfPatientTriggeredBreaths,
        AverageUnintendedLeak,
        PercentTriggeredBreath,
        Leak,
        /// <summary>
        /// Averages appear under two spellings, such as AverageBreathRate and BreathRateAverage,
        /// and each spelling is its own value.
        /// </summary>
        LeakAverage,
        BreathRateAverage,
        PatientTriggeredAverage,
        MinuteVentilationAverage,
        TidalVolumeAverage,
        UnintendedEventAverage,
        ApproximateLeak,
        MeasuredBreathRate,
        PtTriggerRatio,
        TiTot,
        UnknownLeak,
        SpecifiedLeakRate
    }
}
