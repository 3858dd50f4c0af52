namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// Trigger type of a version 2 ventilator prescription, content version 5.
    /// </summary>
    public enum OmnilabTriggerType
    {
        Flow = 0,
        Auto = 1
    }
}
