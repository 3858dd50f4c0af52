namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// Configuration parameter IDs of the UDF v2 XPAP family, content versions 4 and 5.
    /// </summary>
    public enum XpapFC4ConfigurationParameters
    {
        Prescription,
        MaskReminderMessage,
        TextMessage,
        TherapyStatus
    }
}
