namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3
{
    /// <summary>
    /// Configuration parameter IDs of XPAP (FCV 6) config packets.
    /// </summary>
    public enum XpapFC6ConfigurationParameters
    {
        Prescription = 0,
        CannedMessageSettings = 1,
        DeviceStatus = 2,
        PerformanceCheck = 3,
        BoundsMax = 4,
        BoundsMin = 5,
        CachedCommandCount = 6,
        CachedCommand = 7,
        ComponentSerialNumbers = 8,
        ComponentVersions = 9
    }
}
