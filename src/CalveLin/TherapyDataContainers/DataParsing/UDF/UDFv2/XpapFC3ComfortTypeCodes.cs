namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// Comfort types of the UDF v2 XPAP family, content version 3.
    /// </summary>
    public enum XpapFC3ComfortTypeCodes
    {
        InvalidComfortType
    }
}
