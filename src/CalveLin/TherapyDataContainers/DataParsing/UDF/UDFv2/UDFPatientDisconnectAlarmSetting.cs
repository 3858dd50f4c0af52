namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// Patient disconnect alarm setting in seconds.
    /// </summary>
    public enum UDFPatientDisconnectAlarmSetting
    {
        Off = 0,
        Quarter = 15,
        One = 60
    }
}
