namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// Apnea alarm setting in seconds.
    /// </summary>
    public enum UDFApneaAlarmSetting
    {
        Off = 0,
        Ten = 10,
        Twenty = 20,
        Thirty = 30
    }
}
