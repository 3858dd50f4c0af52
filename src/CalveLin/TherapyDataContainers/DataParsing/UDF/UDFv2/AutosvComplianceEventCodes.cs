namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// Event codes of a version 2 AutoSV super compliance packet.
    /// </summary>
    public enum AutosvComplianceEventCodes
    {
        SessionBegin = 0,
        SessionEnd = 1,
        PatientConnect = 2,
        PatientDisconnect = 3,
        RollOver = 4,
        TimeChanged = 5,
        Erased = 6,
        CardRead = 7,
        CardWrite = 8,
        HumidificationChange = 9
    }
}
