namespace CalveLin.TherapyDataContainers.PTD
{
    /// <summary>
    /// Kinds of pressure change events.
    /// </summary>
    public enum PressureChangeEventType
    {
        Cpap,
        Epap,
        Ipap,
        CPAP,
        EPAPWithoutIPAP,
        IPAP,
        Invalid,
        Single_Pressure,
        PressureAverage,
        BasePressure
    }
}
