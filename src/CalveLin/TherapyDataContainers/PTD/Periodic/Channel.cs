namespace CalveLin.TherapyDataContainers.PTD.Periodic
{
    /// <summary>
    /// A channel of data recorded during a session.
    /// </summary>
    public abstract class Channel
    {
    }
}
