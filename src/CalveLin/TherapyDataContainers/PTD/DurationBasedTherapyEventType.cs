/*
 * Names the Type of a DurationBasedTherapyEvent, an event with a start time and a length.
 */
namespace CalveLin.TherapyDataContainers.PTD
{
    /// <summary>
    /// Kinds of therapy events that last for a duration.
    /// </summary>
    public enum DurationBasedTherapyEventType
    {
        /// <summary>
        /// Values are implicit, 0 to 22 in declaration order; singular and plural names such as
        /// TimedBreath and TimedBreaths are separate values, not aliases.
        /// </summary>
        PressurePulse,
        TimedBreath,
        LongFlowLimitation,
        PeriodicBreathing,
        LargeLeak,
        SignificantLeak,
        Leak,
        Relief,
        VariableBreathing,
        TMV,
        ObstructiveApneaEvent,
        TreatingObstruction,
        TooLongOfRecovery,
        PostEventRecovery,
        TimedBreaths,
        PressurePulses,
        AHLargeLeak,
        ClearAirway,
        Spontaneous,
        PressureRanges_60_Sec,
        PressureRanges_2_Sec,
        PressureRanges_0_1_Sec,
        TubeNotPresent
    }
}
