/*
 * Names the state changes that device event logs report, with no two names sharing a value, so
 * Connect, PatientConnect and PatientConnected never compare equal.
 */
namespace CalveLin.TherapyDataContainers.PTD
{
    /// <summary>
    /// Kinds of state change events.
    /// </summary>
    public enum StateChangeEventType
    {
        /// <summary>
        /// Values run from 0 in declaration order, making Disconnect the default of an unset field.
        /// </summary>
        Disconnect,
        Connect,
        Connected,
        Ramp,
        BriefInitial,
        Disconnected,
        SessionBegin,
        SessionEnd,
        PatientConnect,
        PatientDisconnect,
        TherapySessionStarted,
        TherapySessionEnded,
        PatientConnected,
        PatientDisconnected,
        EnteringTherapy,
        ExitingTherapy,
        DeliveringTherapy,
        NotDeliveringTherapy,
        Power_Up,
        End_Session,
        Mask_On,
        Mask_Off,
        StartInspiratoryPositiveAirwayPressureSinglePressureTherapy,
        InspiratoryPositiveAirwayPressureSuspended,
        TherapyOn,
        TherapyOff,
        TreatmentBegin,
        TreatmentEnd,
        Start,
        Stop,
        ClockStart,
        ClockEnd,
        PositiveAirwayPressure
    }
}
