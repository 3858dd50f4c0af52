namespace CalveLin.TherapyDataContainers.PTD
{
    /// <summary>
    /// Kinds of pressure point events.
    /// </summary>
    /// <remarks>
    /// The shared snore histogram builder reads the single, EPAP and IPAP points of every family
    /// as Cpap, Epap and Ipap, so the families' names for those points have the same values.
    /// </remarks>
    public enum PressurePointEventType
    {
        PacketDataPoint,
        IPAPAvg,
        IPAPMin,
        IPAPMax,
        CurrentEPAP,
        AverageIPAP,
        MinimumIPAP,
        MaximumIPAP,
        Mean,
        Inspiratory,
        Minimum,
        Maximum,
        Expiratory,
        AverageCPAP,
        AverageAttainedIPAP,
        AverageAttainedEPAP,
        CpapOrEpap,
        EPap,
        IPap,
        AdaptiveThreshold,
        PressurePoint,
        EPAP,
        IPAP,
        EpapPoint,
        IpapAveragePoint,
        IpapMinimumPoint,
        IpapMaximumPoint,
        EpapAdaptivePoint,
        CPAP,
        Unknown,
        SinglePressure = PressurePoint,
        EpapPressure = EPAP,
        IpapPressure = IPAP,
        Cpap = PressurePoint,
        Epap = EPAP,
        Ipap = IPAP
    }
}
