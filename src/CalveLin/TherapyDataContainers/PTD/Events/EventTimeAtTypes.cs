namespace CalveLin.TherapyDataContainers.PTD.Events
{
    /// <summary>
    /// Kinds of time a time-at event reports.
    /// </summary>
    public enum EventTimeAtTypes
    {
        ApneaTime,
        VariableBreathingTime,
        LargeLeakTime
    }
}
