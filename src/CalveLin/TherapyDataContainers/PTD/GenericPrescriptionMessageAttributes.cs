namespace CalveLin.TherapyDataContainers.PTD
{
    /// <summary>
    /// Codes of a UDF v3 prescription message: the therapy mode codes and the setting IDs.
    /// </summary>
    /// <remarks>
    /// The therapy setting IDs follow the ventilator prescription order (0 to 15); the ramp,
    /// comfort, humidifier, mask, tube and screen IDs are those all UDF v3 families share.
    /// </remarks>
    public static class GenericPrescriptionMessageAttributes
    {
        public const byte CPAPTherapyModeCode = 0;
        public const byte BiLevelSTTherapyModeCode = 1;
        public const byte BiLevelTimedTherapyModeCode = 2;
        public const byte PressureControlTherapyModeCode = 3;
        public const byte AVAPSTherapyModeCode = 4;
        public const byte AVAPS_AETherapyModeCode = 5;

        public const int TherapyModeSettingsId = 0;
        public const int ModeAttributeSettingsId = 1;
        public const int AutomatedAirwayManagementSettingsId = 2;
        public const int CPAPPressureSettingsId = 3;
        public const int EPAPPressureSettingsId = 4;
        public const int MinimumEPAPPressureSettingsId = 5;
        public const int MaximumEPAPPressureSettingsId = 6;
        public const int IPAPPressureSettingsId = 7;
        public const int MinimumIPAPPressureSettingsId = 8;
        public const int MaximumIPAPPressureSettingsId = 9;
        public const int PressureSupportSettingsId = 10;
        public const int MinimumPressureSupportSettingsId = 11;
        public const int MaximumPressureSupportSettingsId = 12;
        public const int MaximumPressureSettingsId = 13;
        public const int TargetTidalVolumeSettingsId = 14;
        public const int BreathRateParametersSettingsId = 15;
        public const int RampTimeStartDelaySettingsId = 44;
        public const int RampStartPressureSettingsId = 45;
        public const int ComfortSettingsId = 48;
        public const int ComfortFeatureLockSettingsId = 47;
        public const int HeatedTubeTemperatureSettingsId = 49;
        public const int HumidifierControlSettingsId = 50;
        public const int HumidificationModeControlSettingsId = 51;
        public const int HumidifierStatusSettingsId = 53;
        public const int MaskResistanceLockSettingsId = 54;
        public const int MaskResistanceSettingsId = 56;
        public const int TubeTypeLockSettingsId = 57;
        public const int TubeTypeSettingsId = 59;
        public const int ViewOptionalScreensSettingsId = 60;
    }
}
