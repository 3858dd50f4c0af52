namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// Comfort types of the UDF v2 XPAP family, content versions 4 and 5.
    /// </summary>
    public enum XpapFC4AndFC5ComfortTypeCodes
    {
        SoftPAP,
        SoftTrac,
        P_TRx,
        SmartStop,
        SoftStop
    }
}
