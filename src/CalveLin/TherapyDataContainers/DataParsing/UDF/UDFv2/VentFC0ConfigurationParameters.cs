namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// Configuration parameters of a version 2 ventilator set config request, content versions 0 and 3.
    /// </summary>
    public enum VentFC0ConfigurationParameters
    {
        Prescription = 0,
        Ramp = 1,
        Humidifier = 2,
        Alarm = 3,
        TempMonitorAlarm = 4
    }
}
