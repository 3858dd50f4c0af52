namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN
{
    /// <summary>
    /// Apnea alarm times of a version 3 alarms setting, in units of 10 seconds.
    /// </summary>
    public enum UDFv3SetAlarmSettingApneaTime
    {
        Seconds_40 = 4
    }
}
