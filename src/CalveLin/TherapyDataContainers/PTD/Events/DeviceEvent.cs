using System;

namespace CalveLin.TherapyDataContainers.PTD.Events
{
    /// <summary>
    /// An event logged by a device during a session, timed relative to the session start.
    /// </summary>
    public abstract class DeviceEvent : IComparable<DeviceEvent>
    {
        protected DeviceEvent(DeviceEventCategory eventType, TimeSpan eventRelativeTime, float value)
        {
            this.EventType = eventType;
            this.EventRelativeTime = eventRelativeTime;
            this.Value = value;
            this.LocationLogged = EventLocationWithinSession.NotSet;
        }

        public DeviceEventCategory EventType { get; private set; }

        public TimeSpan EventRelativeTime { get; set; }

        public float Value { get; private set; }

        /// <summary>
        /// How long the event lasted; zero for an event that marks a single moment.
        /// </summary>
        public TimeSpan Duration { get; set; }

        /// <summary>
        /// Where the event lies relative to the patient connections; NotSet until decided.
        /// </summary>
        public EventLocationWithinSession LocationLogged { get; set; }

        /// <summary>
        /// The relative time of an event logged the given number of seconds after the last event.
        /// </summary>
        public static TimeSpan CalcRelativeTime(TimeSpan lastEventRelativeTime, double secondsSinceLastEvent)
        {
            return lastEventRelativeTime + TimeSpan.FromSeconds(secondsSinceLastEvent);
        }

        /// <summary>
        /// The relative time of an event logged at an absolute time.
        /// </summary>
        public static TimeSpan CalcRelativeTime(DateTime sessionStartTime, DateTime eventTime)
        {
            return eventTime - sessionStartTime;
        }

        /// <summary>
        /// Orders events by their relative time.
        /// </summary>
        public int CompareTo(DeviceEvent other)
        {
            return this.EventRelativeTime.CompareTo(other.EventRelativeTime);
        }
    }
}
