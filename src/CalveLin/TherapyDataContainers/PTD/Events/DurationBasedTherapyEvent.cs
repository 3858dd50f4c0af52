using System;

namespace CalveLin.TherapyDataContainers.PTD.Events
{
    /// <summary>
    /// A therapy event that starts at its relative time and lasts for its duration.
    /// </summary>
    public class DurationBasedTherapyEvent : DeviceEvent
    {
        public DurationBasedTherapyEvent(DurationBasedTherapyEventType type, TimeSpan eventRelativeTime, TimeSpan duration)
            : base(DeviceEventCategory.DurationCategory, eventRelativeTime, 0)
        {
            this.Type = type;
            this.Duration = duration;
        }

        public DurationBasedTherapyEventType Type { get; private set; }
    }
}
