namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3
{
    /// <summary>
    /// Configuration parameter IDs of ventilator (FCV 6) config packets.
    /// </summary>
    public enum VentFC6ConfigurationParameters
    {
        Prescriptions = 0,
        Alarms = 1,
        Options = 2,
        T1Option = 3,
        CSVLogging = 4,
        Timeshift = 5,
        DisplayBrightness = 6,
        DisplayContrast = 7,
        DisplayLanguage = 8,
        PerformanceCheckResult = 9
    }
}
