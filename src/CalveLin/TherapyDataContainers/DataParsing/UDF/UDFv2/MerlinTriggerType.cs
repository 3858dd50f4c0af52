namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// Trigger type of a version 2 ventilator prescription, content versions 2 and 4.
    /// </summary>
    public enum MerlinTriggerType
    {
        FlowTrigger = 0,
        AutoTrigger = 1
    }
}
