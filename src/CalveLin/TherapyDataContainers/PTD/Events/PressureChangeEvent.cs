using System;

namespace CalveLin.TherapyDataContainers.PTD.Events
{
    /// <summary>
    /// A change of the delivered pressure; the value is the new pressure.
    /// </summary>
    public class PressureChangeEvent : DeviceEvent
    {
        public PressureChangeEvent(PressureChangeEventType type, TimeSpan eventRelativeTime, float value)
            : base(DeviceEventCategory.PressureCategory, eventRelativeTime, value)
        {
            this.Type = type;
        }

        public PressureChangeEventType Type { get; private set; }
    }
}
