namespace CalveLin.TherapyDataContainers.PTD
{
    /// <summary>
    /// Broad category of a device event; each event class has its own.
    /// </summary>
    public enum DeviceEventCategory
    {
        LeakCategory,
        PressureCategory,
        PressurePointCategory,
        SettingsCategory,
        StateCategory,
        TherapyCategory,
        DurationCategory,
        TimeAtCategory
    }
}
