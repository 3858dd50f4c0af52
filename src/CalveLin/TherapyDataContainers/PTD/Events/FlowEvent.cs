/*
 * Holds one flow or leak reading: its FlowEventType, its time from the session start and its
 * value.
 */
using System;

namespace CalveLin.TherapyDataContainers.PTD.Events
{
    /// <summary>
    /// A flow or leak reading.
    /// </summary>
    public class FlowEvent : DeviceEvent
    {
        /// <summary>
        /// Every flow event gets LeakCategory, whatever its Type.
        /// </summary>
        public FlowEvent(FlowEventType type, TimeSpan eventRelativeTime, float value)
            : base(DeviceEventCategory.LeakCategory, eventRelativeTime, value)
        {
            this.Type = type;
        }

        public FlowEventType Type { get; private set; }

        /// <summary>
        /// The constructor does not set the leak range bounds, so they stay 0 until they are
        /// assigned.
        /// </summary>
        public float UDFLeakRangeMin { get; set; }

        public float UDFLeakRangeMax { get; set; }
    }
}
