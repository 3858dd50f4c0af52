namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// Compliance event codes of the UDF v2 XPAP family, content version 2.
    /// </summary>
    public enum XpapFC2ComplianceEventCodes
    {
        ErrorCorrectedLogData,
        SessionBegin,
        SessionEnd,
        PatientConnect,
        PatientDisconnect,
        RelativeTimeRollover,
        DeviceTimeStampUpdate
    }
}
