using System;

namespace CalveLin.TherapyDataContainers.PTD.Events
{
    /// <summary>
    /// A respiratory event detected during therapy; the value is its count where the device gives one.
    /// </summary>
    public class TherapyEvent : DeviceEvent
    {
        public TherapyEvent(TherapyEventType type, TimeSpan eventRelativeTime)
            : this(type, eventRelativeTime, 0)
        {
        }

        public TherapyEvent(TherapyEventType type, TimeSpan eventRelativeTime, float value)
            : base(DeviceEventCategory.TherapyCategory, eventRelativeTime, value)
        {
            this.Type = type;
        }

        public TherapyEventType Type { get; private set; }
    }
}
