namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// Configuration parameters of a version 2 ventilator set config request, content versions 1, 2 and 4.
    /// </summary>
    public enum MerlinConfigurationParameters
    {
        UpdatePrescriptionSettings = 0
    }
}
