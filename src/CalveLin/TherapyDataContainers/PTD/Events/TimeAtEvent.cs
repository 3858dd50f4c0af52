using System;

namespace CalveLin.TherapyDataContainers.PTD.Events
{
    /// <summary>
    /// Time spent in a condition; the value is the number of seconds.
    /// </summary>
    public class TimeAtEvent : DeviceEvent
    {
        public TimeAtEvent(EventTimeAtTypes type, TimeSpan eventRelativeTime, int seconds)
            : base(DeviceEventCategory.TimeAtCategory, eventRelativeTime, seconds)
        {
            this.Type = type;
        }

        public EventTimeAtTypes Type { get; private set; }

        public TimeSpan TimeAt
        {
            get { return TimeSpan.FromSeconds(this.Value); }
        }
    }
}
