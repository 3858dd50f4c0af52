namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// Comfort feature type of a version 2 AutoSV prescription.
    /// </summary>
    public enum AutosvComfortTypeCodes
    {
        EPAP = 0,
        IPAP = 1,
        DeltaStart = 2,
        Ramp = 3
    }
}
