namespace CalveLin.TherapyDataContainers.DataParsing.UDF
{
    /// <summary>
    /// The log ID of an event or periodic packet.
    /// </summary>
    public enum SessionPacketLogs
    {
        // Version 1 and versions 2 and 3 name the shared logs differently; such names are aliases.
        // Logs that open sessions come before the logs that add to them, which is the sort order.
        ComplianceLog = 0,
        UdfLogTypeCompliance = ComplianceLog,

        UdfLogTypeSuperCompliance = 1,
        UdfLogTypeSuperComplianceDetails = 2,
        UdfLogTypePeriodicWaveform = 3,
        UdfLogTypeSensor = 4,

        ErrorLog = 5,
        UdfLogTypeErrors = ErrorLog,

        DeviceLog = 6,
        UdfLogTypeDevice = DeviceLog,

        MemorylessComplianceLog = 7,
        DetailedLog = 8,
        SummaryRun = 9,

        // What the decoders set for a byte no other member names, so no byte value is its own.
        Unknown = -1,
        UNKNOWN = Unknown,
    }
}
