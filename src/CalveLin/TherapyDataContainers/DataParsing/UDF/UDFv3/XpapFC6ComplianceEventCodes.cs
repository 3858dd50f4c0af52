namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3
{
    /// <summary>
    /// Event IDs of an XPAP (FCV 6) compliance packet.
    /// </summary>
    public enum XpapFC6ComplianceEventCodes
    {
        SessionBegin = 0,
        Prescription = 1,
        SessionEnd = 2,
        PatientConnect = 3,
        PatientDisconnect = 4,
        Rollover = 5,
        HumidificationChange = 6,
        CommonStatistics = 7
    }
}
