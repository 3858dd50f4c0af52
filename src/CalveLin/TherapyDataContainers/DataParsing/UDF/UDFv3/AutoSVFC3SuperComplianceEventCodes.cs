namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3
{
    /// <summary>
    /// Event IDs of an AutoSV (FCV 3) super compliance packet.
    /// </summary>
    public enum AutoSVFC3SuperComplianceEventCodes
    {
        SessionBegin = 0,
        AutoSVSuperCompliancePrescriptionEvent = 1,
        Alarms = 2,
        SessionEnd = 3,
        PatientConnect = 4,
        PatientDisconnect = 5,
        Rollover = 6,
        HumidificationChange = 7,
        SuperPressureConnectStatistics = 8,
        SuperNonPressureConnectStatistics = 9
    }
}
