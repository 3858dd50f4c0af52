namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// Configuration parameters of a version 2 AutoSV set config request.
    /// </summary>
    public enum AutosvConfigurationParameters
    {
        PatientTherapySettings = 0,
        PatientAlarmSettings = 1,
        InstantMessage = 2,
        InstantMessageText = 3
    }
}
