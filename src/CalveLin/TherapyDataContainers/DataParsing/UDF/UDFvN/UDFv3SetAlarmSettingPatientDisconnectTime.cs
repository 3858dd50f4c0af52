namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN
{
    /// <summary>
    /// Patient disconnect alarm time codes of a version 3 alarms setting.
    /// </summary>
    public enum UDFv3SetAlarmSettingPatientDisconnectTime
    {
        Off = 0,
        Seconds_15 = 1,
        Seconds_60 = 2
    }
}
