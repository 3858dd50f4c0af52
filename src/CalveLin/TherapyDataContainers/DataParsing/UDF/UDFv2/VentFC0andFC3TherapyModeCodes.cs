namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// Therapy mode codes of a version 2 ventilator prescription, content versions 0 and 3.
    /// </summary>
    public enum VentFC0andFC3TherapyModeCodes
    {
        Cpap = 0,
        BilevelNonVSync = 1,
        BilevelVSync = 2,
        BilevelSComfortModes = 3,
        BilevelSComfortPlusModes = 4
    }
}
