namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3
{
    /// <summary>
    /// Event IDs of a ventilator (FCV 6) super compliance packet; NA marks no event.
    /// </summary>
    public enum VentFC6SuperComplianceEventCodes
    {
        NA = -1,
        SessionBegin = 0,
        PatientPrescription = 1,
        Alarm = 2,
        SessionEnd = 3,
        PatientConnect = 4,
        PatientDisconnect = 5,
        PatientConnectionStatistics = 6,
        PatientConnectionEPAP = 7,
        PatientConnectionIPAP = 8,
        PatientConnectionPDiff = 9,
        PatientConnectionNonPressure = 10,
        ExtendedRollover = 11,
        HumidificationChange = 12
    }
}
