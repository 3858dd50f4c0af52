/*
 * Names where an event lies within a session, as stored in DeviceEvent.LocationLogged.
 */
namespace CalveLin.TherapyDataContainers.PTD
{
    /// <summary>
    /// Where within a session an event was logged.
    /// </summary>
    public enum EventLocationWithinSession
    {
        /// <summary>
        /// Values are implicit, 0 to 38. Names that differ only in spelling, such as Start,
        /// BeginningEvent and BEGINNING_OF_SESSION, are separate values and do not compare equal.
        /// </summary>
        OpenConnectionLog,
        OpenConnectionStatistics,
        NotWithinConnection,
        WithinConnectionDuration,
        /// <summary>
        /// NotSet is 4, not 0, so a default value reads as OpenConnectionLog; code must assign
        /// NotSet explicitly, as DeviceEvent's constructor does.
        /// </summary>
        NotSet,
        None,
        Stop,
        Start,
        MiddleEvent,
        BeginningEvent,
        EndingEvent,
        MIDDLE_OF_SESSION,
        BEGINNING_OF_SESSION,
        END_OF_SESSION,
        ConnectionDisconnection,
        NoConnectionConnection,
        Connection,
        Disconnection,
        Control,
        Extrapolated,
        End,
        Overlapping,
        Excluded,
        Middle,
        Synthentic,
        DeleteMe,
        SecondHalfOfConnection,
        FirstHalfOfConnection,
        OutsideConnection,
        EndOfConnection,
        EntirelyWithin,
        AtBeginning,
        AbsoluteSessionStart,
        Outside,
        Unknown,
        During,
        Intermediate,
        DuringCheck,
        PowerUp
    }
}
