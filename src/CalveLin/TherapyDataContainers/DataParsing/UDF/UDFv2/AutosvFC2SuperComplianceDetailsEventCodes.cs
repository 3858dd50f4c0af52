/*
 * Maps event code bytes of version 2 AutoSV super compliance details, content version 2, to names;
 * it matches the content version 0 and 1 codes up to CentralApnea.
 */
namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// Event codes of version 2 AutoSV super compliance details, content version 2.
    /// </summary>
    public enum AutosvFC2SuperComplianceDetailsEventCodes
    {
        Humidifierevent = 0,
        EpapPressurePoint = 1,
        IpapPressurePoint = 2,
        SNOREPulse = 3,
        TimedBreathEvent = 4,
        ObstructiveApnea = 5,
        CentralApnea = 6,
        /// <summary>
        /// OAhypopnea and Choypopnea take codes 7 and 8 where the older enum has only Hypopnea at
        /// 7.
        /// </summary>
        OAhypopnea = 7,
        Choypopnea = 8,
        /// <summary>
        /// From here each code is one higher than in the version 0 and 1 enum, so the two enums
        /// can't be cast into each other.
        /// </summary>
        Llah = 9,
        FlowLimitation = 10,
        ExcessiveSnore = 11,
        PeriodicBreathing = 12,
        LargeLeak = 13,
        CompositeRecord = 14
    }
}
