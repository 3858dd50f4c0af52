namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// Therapy mode codes of the UDF v2 XPAP family, content version 3.
    /// </summary>
    public enum XpapFC3TherapyModeCodes
    {
        InvalidTherapyModeCode,
        CPAP,
        BiLevel,
        APAP,
        AutoBiLevel,
        AutoIQ
    }
}
