namespace CalveLin.TherapyDataContainers.PTD
{
    /// <summary>
    /// How a device logs pressure points.
    /// </summary>
    public enum PressurePointLoggingMechanismType
    {
        Logic2 = 1
    }
}
