namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// Event codes of version 2 AutoSV super compliance details, content versions 0 and 1.
    /// </summary>
    public enum AutosvFC0andFC1SuperComplianceDetailsEventCodes
    {
        Humidifierevent = 0,
        EpapPressurePoint = 1,
        IpapPressurePoint = 2,
        SNOREPulse = 3,
        TimedBreathEvent = 4,
        ObstructiveApnea = 5,
        CentralApnea = 6,
        Hypopnea = 7,
        Llah = 8,
        FlowLimitation = 9,
        ExcessiveSnore = 10,
        PeriodicBreathing = 11,
        LargeLeak = 12,
        CompositeRecord = 13
    }
}
