namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// Configuration parameter IDs of the UDF v2 XPAP family, content version 3.
    /// </summary>
    public enum XpapFC3ConfigurationParameters
    {
        InvalidParameterNumber,
        PrescriptionSettings,
        RxReminderDays,
        AlarmClockEnables,
        PreTherapyScreenEnables,
        PostTherapyScreenEnables,
        UserCheckListEnables,
        DeviceUsageParameters
    }
}
