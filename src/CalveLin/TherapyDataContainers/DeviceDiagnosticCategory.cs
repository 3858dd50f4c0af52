/*
 * Names the kind of diagnostic stored in DeviceDiagnostic.Category.
 */
namespace CalveLin.TherapyDataContainers
{
    /// <summary>
    /// The kind of a device diagnostic.
    /// </summary>
    public enum DeviceDiagnosticCategory
    {
        /// <summary>
        /// Values are implicit, 0 to 11 in declaration order, so inserting or moving a member
        /// renumbers every member after it.
        /// </summary>
        DeviceSpecific,
        ModemAndSystem,
        PresetChange,
        HardwareFault,
        Error,
        VentilatorError,
        ProcessingGeneratedEvent,
        DeviceGeneratedDiagnostic,
        ParsingDetected,
        XPAPFamilyErrorLog,
        DebugLog,
        Alarm
    }
}
