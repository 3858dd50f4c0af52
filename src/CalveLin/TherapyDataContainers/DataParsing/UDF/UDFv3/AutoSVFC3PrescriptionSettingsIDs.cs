/*
 * Numbered names for the setting IDs of an AutoSV (FCV 3) prescription; each value is the ID
 * itself, and many numbers are skipped.
 */
namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3
{
    /// <summary>
    /// Setting IDs of an AutoSV (FCV 3) prescription.
    /// </summary>
    public enum AutoSVFC3PrescriptionSettingsIDs
    {
        SET_THERAPY_MODE = 0,
        SET_THERAPY_MODE_VARIANT = 1,
        SET_PRESSURE_SETTINGS = 2,
        SetBreathRateSetting = 3,
        /// <summary>
        /// IDs jump from 3 to 43. Nothing is named for 4 through 42, 48, 52, 55, 58 or 61, so
        /// casting one of those IDs gives an unnamed value.
        /// </summary>
        SetRampType = 43,
        SetRampDuration = 44,
        SetRampPressure = 45,
        SetComfortFeature = 46,
        SetComfortFeatureLock = 47,
        SetHeatedTubeTempControl = 49,
        SetHumidifierControl = 50,
        SetHumidificationModeControl = 51,
        SetHumidifierStatus = 53,
        SetMaskResistanceLock = 54,
        SetMaskResistanceSetting = 56,
        SetTubeTypeLock = 57,
        SetTubeTypeSetting = 59,
        SetViewOptionalScreens = 60,
        SetAutoOn = 62
    }
}
