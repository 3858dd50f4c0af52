using System;

namespace CalveLin.TherapyDataContainers
{
    /// <summary>
    /// Variants that modify a therapy mode; a variant may combine several flags.
    /// </summary>
    [Flags]
    public enum TherapyModeVariantFlags
    {
        None = 0,
        NotSet = None,
        OptiStart = 0x001,
        BiLevelService = 0x002,
        FlexPackMemory = 0x004,
        RemStart = 0x008,
        Standard = NotSet,
        SmartRamp = 0x020,
        GPAP = 0x040,
        EZAutoStart = 0x080,
        AutoTrial = 0x100
    }
}
