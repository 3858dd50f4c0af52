namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// High respiratory rate alarm setting; other values are the rate.
    /// </summary>
    public enum UDFHighRespRateAlarmSetting
    {
        Off = 0
    }
}
