namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// Mode attribute of a version 2 ventilator prescription, content version 5.
    /// </summary>
    /// <remarks>
    /// Each attribute has names used when decoding the mode settings, names used when composing
    /// the therapy mode and one (*_None) used by the setting range table.
    /// </remarks>
    public enum OmnilabModeAttributeCodes
    {
        Unknown = -1,

        PrimeMode = 0,
        Fixed = 0,
        NoneMode_None = 0,

        AutoSet = 1,
        AutoSET = 1,
        FixedPS = 1,
        WatchAdhereMode_None = 1,

        VariableCpap = 2,
        AutoSETFoHer = 2,
        ConstantPS = 2,
        SmartStartSettings_None = 2,

        Timed = 3,
        CommercialVSmartMode = 3,
        VariablePS = 3,
        SmartStartSettings_WatchAdhereMode_None = 3,
        ASVQuickSettings_None = 3
    }
}
