namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// Therapy mode codes of a version 2 ventilator prescription, content versions 1, 2 and 4.
    /// </summary>
    public enum MerlinTherapyModeCodes
    {
        CPAP = 0,
        BILEVEL_OPTIONS_OBSOLETE = 1,
        BILEVEL_HEIGHT = 2,
        BILEVEL_VAPS = 3,
        BILEVEL_SPONT_OBSOLETE = 4,
        AVAPS_AE = 5
    }
}
