namespace CalveLin.TherapyDataContainers
{
    /// <summary>
    /// How the delivered air is humidified.
    /// </summary>
    /// <remarks>
    /// Decoders take the 3-bit method code from the device field and accept it only when it is a
    /// defined value: 0 and 1 are the reservoir humidifiers, 2 the heated tube. The summary
    /// builders keep one time total per code in code order: classic, system one, heated tube,
    /// passover, disconnected, error. The decoders and their readers name the same code in
    /// different ways, so all names of one code share its value (the name order within a code
    /// only picks the one ToString returns).
    /// </remarks>
    public enum HumidificationMethod
    {
        // Reservoir humidifier, classic.
        CLASSIC = 0,
        ClassicHumidifier = 0,
        SysOneClassic = 0,
        InlineReservoirPassOver = 0,
        Classic = 0,
        Humidifier = 0,
        HumidAir = 0,

        // Reservoir humidifier, system one.
        SYSTEM_ONE = 1,
        SystemOneHumidifier = 1,
        SysOneHotTube = 1,
        SystemOne = 1,
        ExternalReservoirBubbleThrough = 1,
        None = 1,
        NoHumidifier = 1,
        Off = 1,
        Disabled = 1,
        A_5000 = 1,
        HeatedWire = 1,

        // Heated tube.
        HeatedTubeHumidifier = 2,
        HEATED_TUBE = 2,
        Integrated = 2,
        HeatedTube = 2,
        B_5000 = 2,
        SystemOneHeatedTube = 2,
        HumidTherm = 2,
        DynamicHumidifier = 2,
        AdvancedHeated = 2,

        PASSOVER = 3,
        PassoverHumidifier = 3,
        Passover = 3,

        DISCONNECTED = 4,
        DisconnectedHumidifier = 4,
        Disconnected = 4,
        Pulmonary = 4,

        ERROR = 5,
        Error = 5,
        ErrorHumidifier = 5,

        UNKNOWN = 6,
        Unknown = 6,

        NotSupported = 8,
        NotApplicable = 9,
        Nothing = 10,
        Undefined = 11,
        QSeriesHumidifier = 12
    }
}
