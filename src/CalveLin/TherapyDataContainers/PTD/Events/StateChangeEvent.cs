using System;

namespace CalveLin.TherapyDataContainers.PTD.Events
{
    /// <summary>
    /// A change of the device or patient state.
    /// </summary>
    public class StateChangeEvent : DeviceEvent
    {
        public StateChangeEvent(StateChangeEventType type, TimeSpan eventRelativeTime)
            : base(DeviceEventCategory.StateCategory, eventRelativeTime, 0)
        {
            this.Type = type;
        }

        public StateChangeEventType Type { get; private set; }
    }
}
