namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// Super compliance details event codes of the UDF v2 XPAP family, content versions 4 and 5.
    /// </summary>
    public enum XpapFC4SuperComplianceDetailsEventCodes
    {
        CPAPPressure,
        BiPAPPressure,
        AdaptiveThresholdPressure,
        TimingBreath,
        Obstructed,
        PartialObstruction,
        HeatNotOn,
        HeatChangedToNotOn,
        Large,
        PressureChange,
        StopBreathingOrTooFewBreathsPerMinute,
        PeriodicBreathing,
        HeatChangedToOn,
        TooMuchSnore,
        VeryLong,
        ReallyLong,
        LeakAndSnoreFrequencies,
        Reserved,
        PureSnoreFrequencies = 0x12
    }
}
