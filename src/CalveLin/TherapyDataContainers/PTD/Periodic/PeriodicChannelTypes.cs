namespace CalveLin.TherapyDataContainers.PTD.Periodic
{
    /// <summary>
    /// Kinds of periodic channels.
    /// </summary>
    /// <remarks>
    /// The sensor parser maps its channel codes to these by name, so every name it uses,
    /// including Invalid, is here.
    /// </remarks>
    public enum PeriodicChannelTypes
    {
        FlowRate = 0,
        SetPressure = 1,
        Pressure = 2,
        Flow = 3,
        HeartRate = 4,
        O2Saturation = 5,
        Invalid = 0xFF
    }
}
