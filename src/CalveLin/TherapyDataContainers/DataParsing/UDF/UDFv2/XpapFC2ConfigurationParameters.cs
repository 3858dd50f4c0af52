namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// Configuration parameter IDs of the UDF v2 XPAP family, content version 2.
    /// </summary>
    public enum XpapFC2ConfigurationParameters
    {
        PrescriptionSettings
    }
}
