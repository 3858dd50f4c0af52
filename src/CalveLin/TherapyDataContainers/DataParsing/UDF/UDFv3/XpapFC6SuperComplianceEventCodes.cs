/*
 * Names the event IDs of a super compliance packet; IDs 0 to 6 have the same names and values as
 * XpapFC6ComplianceEventCodes.
 */
namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3
{
    /// <summary>
    /// Event IDs of an XPAP (FCV 6) super compliance packet.
    /// </summary>
    public enum XpapFC6SuperComplianceEventCodes
    {
        SessionBegin = 0,
        Prescription = 1,
        SessionEnd = 2,
        PatientConnect = 3,
        PatientDisconnect = 4,
        Rollover = 5,
        HumidificationChange = 6,
        /// <summary>
        /// From 7 on the two enums differ: here 7 to 12 name statistics variants, while the
        /// compliance enum has only CommonStatistics at 7.
        /// </summary>
        ConnectionStatisticsAutoCpap = 7,
        ConnectionStatisticsAutoEZstartCpap = 8,
        ConnectionStatisticsCpap = 9,
        ConnectionStatisticsAutoBilevel = 10,
        StatisticsCpapCheck = 11,
        ConnectionStatisticsNonPressures = 12
    }
}
