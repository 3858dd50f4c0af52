namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3
{
    /// <summary>
    /// Comfort feature types of an XPAP (FCV 6) prescription.
    /// </summary>
    public enum XpapFC6ComfortTypeCodes
    {
        Naps = 0,
        Ramp = 1,
        Flex = 2,
        MyAir = 3,
        NightTimeSupport = 4
    }
}
