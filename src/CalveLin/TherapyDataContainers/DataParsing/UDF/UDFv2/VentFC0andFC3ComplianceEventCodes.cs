namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// Event codes of a version 2 ventilator super compliance packet, content versions 0 and 3.
    /// </summary>
    public enum VentFC0andFC3ComplianceEventCodes
    {
        SessionBegin = 0,
        SessionEnd = 1,
        PatientConnect = 2,
        PatientDisconnect = 3
    }
}
