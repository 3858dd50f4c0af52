namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv1
{
    /// <summary>
    /// Configuration parameter IDs of the UDF v1 modem family.
    /// </summary>
    public enum ModemFC0ConfigurationParameters
    {
        GPRS = 1
    }
}
