namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// Super compliance details event codes of the UDF v2 XPAP family, content version 2.
    /// </summary>
    public enum XpapFC2SuperComplianceDetailsEventCodes
    {
        SnoringAtPressure,
        StartOfConnectedTherapyChangeBlock,
        StartOfEpapOnlyBlock,
        BiLevelCpapTherapyChange,
        BiLevelTherapyChange,
        ExhalationPressureRelief,
        ClearAirwayRERA,
        ObstructedAirwayRERA,
        VariableBreatheRERA,
        ClearAirwayApnea,
        NacederAirwayHardening,
        ObstructedAirwayApnea,
        Apnea,
        VariableBreatheApneaOrHypopnea,
        FlowLimitation,
        VariableBreathing,
        LargeLeak,
        PeriodicBreathing,
        TotalLeak
    }
}
