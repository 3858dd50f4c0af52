namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// Bi-level mode attribute of a version 2 ventilator prescription, content versions 0 and 3.
    /// </summary>
    public enum VentFC0andFC3BilevelModeAttributeCodes
    {
        Spontaneous = 0,
        Timed = 1,
        Fixed = 2,
        BilevelNonVSync = 3
    }
}
