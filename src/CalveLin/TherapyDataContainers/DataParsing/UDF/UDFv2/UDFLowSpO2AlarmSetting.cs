namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// Low SpO2 alarm setting; other values are the limit in percent.
    /// </summary>
    public enum UDFLowSpO2AlarmSetting
    {
        Off = 0
    }
}
