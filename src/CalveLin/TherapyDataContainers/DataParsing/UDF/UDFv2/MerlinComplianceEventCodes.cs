/*
 * Numbered names for the event codes of a version 2 ventilator super compliance packet, content
 * versions 1, 2 and 4; each value is the code itself, running 0 to 18 with no gaps.
 */
namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// Event codes of a version 2 ventilator super compliance packet, content versions 1, 2 and 4.
    /// </summary>
    public enum MerlinComplianceEventCodes
    {
        SessionStart = 0,
        SessionEnd = 1,
        PatientConnect = 2,
        PatientDisconnect = 3,
        /// <summary>
        /// The _OBSOLETE members (4, 5, 7 and 15) still hold their codes, so casting one of those
        /// bytes gives a named member.
        /// </summary>
        AlarmActivation_OBSOLETE = 4,
        AlarmDeactivation_OBSOLETE = 5,
        Hypopnea = 6,
        Apnea_OBSOLETE = 7,
        UnclassifiedApnea = 8,
        FlowLimitation = 9,
        Arousal = 10,
        ClearAirwayApnea = 11,
        ObstructedAirwayApnea = 12,
        SignificantLeak = 13,
        PeriodicBreathingOrCheyneStokesRespiration = 14,
        IERReducedDueToPatientPerformance_OBSOLETE = 15,
        RERA = 16,
        SevereSnore = 17,
        HumidificationPeriod = 18
    }
}
