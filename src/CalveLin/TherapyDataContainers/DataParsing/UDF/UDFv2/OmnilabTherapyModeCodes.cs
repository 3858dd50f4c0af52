namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// Therapy mode codes of a version 2 ventilator prescription, content version 5.
    /// </summary>
    /// <remarks>
    /// Each code has one name used when decoding the prescription, one used when composing the
    /// therapy mode and one (MModeCode_*) used by the setting range table.
    /// </remarks>
    public enum OmnilabTherapyModeCodes
    {
        Unknown = -1,

        CPAP = 0,
        MModeCode_CPAP = 0,

        BiLevel = 1,
        BIPAP = 1,
        SIMVBL = 1,
        MModeCode_BPAP = 1,

        PC_AC = 2,
        Support = 2,
        MModeCode_ST = 2,

        VC_AC = 3,
        Cps = 3,
        MModeCode_PC = 3,

        VC_Assured = 4,
        Codm = 4,
        MModeCode_T = 4,

        AVAPS_AE = 5,
        ASV = 5,
        AVAPSAutost = 5,
        MModeCode_PAV_PLUS = 5,

        AutoCPAP = 6,
        Spont = 6,
        MModeCode_ASV = 6,

        AutoBiLevelST = 7,
        Timed = 7,
        MModeCode_ST_PLUS = 7,

        AutoSV = 8,
        Prvc = 8,
        Autonomous = 8,
        MModeCode_AUTO_SV = 8
    }
}
