namespace CalveLin.TherapyDataContainers
{
    /// <summary>
    /// How the delivered air is humidified.
    /// </summary>
    /// <remarks>
    /// Decoders take the method code from the device field and accept it only when it is a
    /// defined value: 0 and 1 are the reservoir humidifiers, 2 the heated tube.
    /// </remarks>
    public enum HumidificationMethod
    {
        InlineReservoirPassOver = 0,
        ExternalReservoirBubbleThrough = 1,
        HeatedTube = 2,
        Disabled = 3,
        HumidAir = 4,
        Integrated = 5,
        Unknown = 6,
        ClassicHumidifier = 7,
        SystemOneHumidifier = 8,
        Passover = 9,
        Disconnected = 10,
        Error = 11,
        Off = 12,
        SystemOneHeatedTube = 13,
        NotSupported = 14,
        SysOneClassic = 15,
        SysOneHotTube = 16,
        Pulmonary = 17,
        HeatedWire = 18,
        NotApplicable = 19,
        HumidTherm = 20,
        Classic = 21,
        SystemOne = 22,
        B_5000 = 23,
        A_5000 = 24,
        None = 25,
        Humidifier = 26,
        HeatedTubeHumidifier = 27,
        UNKNOWN = 28,
        CLASSIC = 29,
        SYSTEM_ONE = 30,
        HEATED_TUBE = 31,
        PASSOVER = 32,
        DISCONNECTED = 33,
        ERROR = 34,
        Nothing = 35,
        DynamicHumidifier = 36,
        PassoverHumidifier = 37,
        DisconnectedHumidifier = 38,
        ErrorHumidifier = 39,
        Undefined = 40,
        AdvancedHeated = 41,
        NoHumidifier = 42,
        QSeriesHumidifier = 43
    }
}
