/*
 * Numbered names for the therapy setting IDs of a ventilator (FCV 6) prescription; each value is
 * the ID itself, running 0 to 14.
 */
namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3
{
    /// <summary>
    /// Therapy setting IDs of a ventilator (FCV 6) prescription.
    /// </summary>
    public enum VentFC6PrescriptionSettingsIDs
    {
        ThearpyMode = 0,
        ModeAttribute = 1,
        AutomatedAirwayManagement = 2,
        /// <summary>
        /// No member holds ID 3, so casting that ID gives an unnamed value.
        /// </summary>
        EPAPPressure = 4,
        MinimumEPAPPressure = 5,
        MaximumEPAPPressure = 6,
        IPAPPressure = 7,
        MinimumIPAPPressure = 8,
        MaximumIPAPPressure = 9,
        PSPressure = 10,
        MinimumPSPressure = 11,
        MaximumPSPressure = 12,
        MaximumPressure = 13,
        TargetTidalVolume = 14
    }
}
