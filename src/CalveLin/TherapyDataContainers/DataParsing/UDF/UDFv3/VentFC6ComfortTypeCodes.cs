namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3
{
    /// <summary>
    /// Comfort types (mode attributes) of a ventilator (FCV 6) prescription.
    /// </summary>
    public enum VentFC6ComfortTypeCodes
    {
        CFlex = 0,
        Flex = 1,
        CFlexPlus = 2,
        None = 3,
        AVAPS = 4
    }
}
