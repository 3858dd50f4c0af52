namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// Bi-level mode attribute of a version 2 ventilator prescription, content versions 1, 2 and 4.
    /// </summary>
    public enum MerlinBilevelModeAttributeCodes
    {
        BASIC = 0,
        TIMED = 1,
        AVAPS = 2
    }
}
