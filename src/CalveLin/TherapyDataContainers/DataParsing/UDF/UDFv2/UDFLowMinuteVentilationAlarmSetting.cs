namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// Low minute ventilation alarm setting; other values are the limit.
    /// </summary>
    public enum UDFLowMinuteVentilationAlarmSetting
    {
        Off = 0
    }
}
