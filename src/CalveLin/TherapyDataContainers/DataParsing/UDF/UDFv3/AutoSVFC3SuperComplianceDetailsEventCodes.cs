/*
 * Numbered names for the event IDs of an AutoSV (FCV 3) super compliance details packet, running 0
 * to 15 without gaps.
 */
namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3
{
    /// <summary>
    /// Event IDs of an AutoSV (FCV 3) super compliance details packet.
    /// </summary>
    public enum AutoSVFC3SuperComplianceDetailsEventCodes
    {
        /// <summary>
        /// Rollover is 0 here, but 6 in the FCV 3 super compliance packet's own codes.
        /// </summary>
        Rollover = 0,
        EpapPressurePoint = 1,
        TimedBreath = 2,
        TwoMinuteSnapshot = 3,
        PressurePulse = 4,
        ObstructiveApnea = 5,
        ClearAirway = 6,
        /// <summary>
        /// LargeLeakAH (7) and LargeLeak (11) are separate codes.
        /// </summary>
        LargeLeakAH = 7,
        FlowLimitation = 8,
        ExcessiveSnore = 9,
        PeriodicBreathing = 10,
        LargeLeak = 11,
        MicroPIStateEntered = 12,
        ObstructedAirwayHypopnea = 13,
        ClearAirwayHypopnea = 14,
        AdaptivePressurePoint = 15
    }
}
