namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// Comfort types of the UDF v2 XPAP family, content version 2.
    /// </summary>
    public enum XpapFC2ComfortTypeCodes
    {
        FlexType,
        AFlex,
        CFlex
    }
}
