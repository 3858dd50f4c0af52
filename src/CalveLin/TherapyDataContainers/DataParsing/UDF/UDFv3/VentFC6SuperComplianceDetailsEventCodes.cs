/*
 * Numbered names for the event IDs of a ventilator (FCV 6) super compliance details packet,
 * running 0 to 15 without gaps.
 */
namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3
{
    /// <summary>
    /// Event IDs of a ventilator (FCV 6) super compliance details packet.
    /// </summary>
    public enum VentFC6SuperComplianceDetailsEventCodes
    {
        /// <summary>
        /// Unlike the AutoSV (FCV 3) details codes, there is no EpapPressurePoint here, so shared
        /// names sit one lower: TimedBreath is 1 here and 2 there.
        /// </summary>
        Rollover = 0,
        TimedBreath = 1,
        TwoMinuteSnapshot = 2,
        PressurePulse = 3,
        ObstructedAirwayApnea = 4,
        ClearAirwayApnea = 5,
        LargeLeakAH = 6,
        PeriodicBreathing = 7,
        RERA = 8,
        LargeLeak = 9,
        ObstructedAirwayHypopnea = 10,
        ClearAirwayHypopnea = 11,
        Apnea = 12,
        LowMinuteVent = 13,
        /// <summary>
        /// PatientDisconnect is 14 here, but 5 in the FCV 6 super compliance packet's own codes.
        /// </summary>
        PatientDisconnect = 14,
        LowTidalVolume = 15
    }
}
