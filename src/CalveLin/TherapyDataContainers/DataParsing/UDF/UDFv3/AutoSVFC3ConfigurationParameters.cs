namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3
{
    /// <summary>
    /// Configuration parameter IDs of AutoSV (FCV 3) config packets.
    /// </summary>
    public enum AutoSVFC3ConfigurationParameters
    {
        Prescriptions = 0,
        Alarms = 1,
        DiagnosticDataClearReq = 2,
        PatientData = 3,
        ReadBackRequest = 4,
        TherapyMode = 5,
        PerformanceCheck = 6,
        Mask = 7,
        Humidity = 8,
        Clock = 9
    }
}
