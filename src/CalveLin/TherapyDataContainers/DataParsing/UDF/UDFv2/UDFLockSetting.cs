namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// Lock flag of a setting.
    /// </summary>
    public enum UDFLockSetting
    {
        On = 1
    }
}
