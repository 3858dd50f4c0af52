using System;

namespace CalveLin.TherapyDataContainers.PTD.Statistics
{
    /// <summary>
    /// Base of the statistics that a session is given: its summary or its pressure histogram.
    /// </summary>
    [Serializable]
    public abstract class SessionStatisticData
    {
    }
}
