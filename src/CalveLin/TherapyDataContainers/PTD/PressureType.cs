namespace CalveLin.TherapyDataContainers.PTD
{
    /// <summary>
    /// The pressure a histogram or counter refers to.
    /// </summary>
    /// <remarks>
    /// The families name the same three pressures differently; each name of a pressure has
    /// that pressure's value, so histograms built with one name are read with another.
    /// </remarks>
    public enum PressureType
    {
        Manual = 0,
        Inspiratory = 1,
        Expiratory = 2,
        Cpap = Manual,
        Epap = Expiratory,
        Ipap = Inspiratory,
        SinglePressureTherapy = Manual,
        BiLevelTherapyEPap = Expiratory,
        BiLevelTherapyIPap = Inspiratory,
        EPAP = Expiratory,
        CPAP = Manual,
        IPAP = Inspiratory,
        SinglePressure = Manual,
        IpapPressure = Inspiratory,
        EpapPressure = Expiratory
    }
}
