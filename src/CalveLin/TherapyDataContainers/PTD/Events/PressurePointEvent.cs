using System;

namespace CalveLin.TherapyDataContainers.PTD.Events
{
    /// <summary>
    /// A pressure reading at a point in the session.
    /// </summary>
    public class PressurePointEvent : DeviceEvent
    {
        public PressurePointEvent(PressurePointEventType type, TimeSpan eventRelativeTime, float pressure, EventLocationWithinSession locationLogged)
            : base(DeviceEventCategory.PressurePointCategory, eventRelativeTime, pressure)
        {
            this.Type = type;
            this.LocationLogged = locationLogged;
        }

        /// <param name="sequenceNumber">Order in which the device logged the point, for points logged at the same time.</param>
        public PressurePointEvent(PressurePointEventType type, TimeSpan eventRelativeTime, float pressure, EventLocationWithinSession locationLogged, int sequenceNumber)
            : this(type, eventRelativeTime, pressure, locationLogged)
        {
            this.SequenceNumber = sequenceNumber;
        }

        public PressurePointEventType Type { get; private set; }

        public float Pressure
        {
            get
            {
                return this.Value;
            }
        }

        public int SequenceNumber { get; private set; }
    }
}
