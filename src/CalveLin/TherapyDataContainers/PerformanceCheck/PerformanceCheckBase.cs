namespace CalveLin.TherapyDataContainers.PerformanceCheck
{
    /// <summary>
    /// Base of a decoded performance check.
    /// </summary>
    public abstract class PerformanceCheckBase
    {
    }
}
