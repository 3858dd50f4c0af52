namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN
{
    /// <summary>
    /// Setting IDs of a version 3 alarms setting packet.
    /// </summary>
    public enum UDFv3SetAlarmSettingType
    {
        ApneaAlarm = 0,
        LowMinuteVentilationAlarm = 1,
        PatientDisconnectAlarm = 2
    }
}
