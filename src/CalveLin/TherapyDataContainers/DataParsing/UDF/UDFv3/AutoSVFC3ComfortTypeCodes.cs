namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3
{
    /// <summary>
    /// Comfort feature types of an AutoSV (FCV 3) prescription.
    /// </summary>
    public enum AutoSVFC3ComfortTypeCodes
    {
        AFLC = 0,
        SOFTPHASE = 1
    }
}
