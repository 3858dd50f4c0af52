/*
 * Numbered names for the event codes of a version 2 ventilator super compliance packet, content
 * version 5; each value is the code itself, running 0 to 40 without gaps.
 */
namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// Event codes of a version 2 ventilator super compliance packet, content version 5.
    /// </summary>
    public enum OmnilabComplianceEventCodes
    {
        /// <summary>
        /// Zero is the default of any unset field of this enum, so an unset event reads as invalid.
        /// </summary>
        invalid = 0,
        sessionBegin = 1,
        sessionEnd = 2,
        patientConnect = 3,
        patientDisconnect = 4,
        automaticStart = 5,
        automaticOff = 6,
        expirationLimitLow = 7,
        expirationLimitHigh = 8,
        flowSensorCalibration = 9,
        leakAlarm = 10,
        circuitDisconnect = 11,
        obstructedTubing = 12,
        lowExhaledVolumeAlarm = 13,
        highExhaledVolumeAlarm = 14,
        apneaAlarm = 15,
        backUpBreath = 16,
        obstructiveApneaEvent = 17,
        expiratoryPause = 18,
        /// <summary>
        /// largeLeak (19) and LargeLeak (33) are separate members because C# names are
        /// case-sensitive, and they hold different codes.
        /// </summary>
        largeLeak = 19,
        highRespiratoryRateAlarm = 20,
        lowMinuteVentAlarm = 21,
        mdiChange = 22,
        humidificationChange = 23,
        /// <summary>
        /// Codes 24 to 27 are named after mask kinds, not events like the codes around them.
        /// </summary>
        NasalMouthMask = 24,
        FullFace = 25,
        NasalPillows = 26,
        Nasal = 27,
        FlowTriggerSensitivity = 28,
        SeverePartialObstruction = 29,
        SeverePartialClear = 30,
        SeveralApneaObstruction = 31,
        SeveralApneaClear = 32,
        LargeLeak = 33,
        PeriodicBreathing = 34,
        SevereSnore = 35,
        Rera = 36,
        FlowLimitation = 37,
        TidalVolume = 38,
        NeuralInspirationCount = 39,
        HumidificationSettinsgChanged = 40
    }
}
