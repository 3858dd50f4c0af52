/*
 * Names the event code byte of version 1 XPAP compliance records, as held in
 * XpapEventHeader.EventCode.
 */
namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv1
{
    /// <summary>
    /// Event codes of UDF v1 XPAP compliance records.
    /// </summary>
    public enum EventCodes
    {
        /// <summary>
        /// Values are implicit positions from zero: InternalTimestamp is 0 and ComfortType is 26,
        /// so inserting or reordering members changes which byte each name matches.
        /// </summary>
        InternalTimestamp,
        SurveyResponse,
        TimeUpdatePeriodic,
        StateTransition,
        ErrorTransition,
        StartTransition,
        CheckStartTransition,
        ConnectTransition,
        ConnectedTransition,
        Humidifier,
        FlexSetting,
        Cmode,
        TherapyMode,
        Cpap,
        Ipap,
        Epap,
        MinAutoCpap,
        MaxAutoCpap,
        MinAutoEpap,
        MaxAutoIpap,
        IPressureAssistMax,
        IPressureAssistMin,
        VpapStPressureAssistMaxLegacy,
        VpapStPressureAssistMinLegacy,
        ComplianceToggle,
        ApneaTimeOverThreshold,
        ComfortType
    }
}
