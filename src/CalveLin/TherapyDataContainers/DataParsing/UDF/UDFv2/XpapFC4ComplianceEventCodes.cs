namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// Compliance event codes of the UDF v2 XPAP family, content versions 4 and 5.
    /// </summary>
    public enum XpapFC4ComplianceEventCodes
    {
        ClockReset,
        SessionBegin,
        SessionEnd,
        PatientConnect,
        PatientDisconnect,
        Rollover,
        AdjustTimestamp,
        HumidificationChange,
        CPAPCheckStats
    }
}
