namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// Kinds of prescription pressure of the UDF v2 XPAP family, content version 3.
    /// </summary>
    public enum XpapFC3RxPressureType
    {
        CPAP,
        EPAP,
        IPAP,
        PSV,
        AutoCheck
    }
}
