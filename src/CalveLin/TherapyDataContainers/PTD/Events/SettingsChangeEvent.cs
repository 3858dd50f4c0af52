/*
 * Records one device setting change, with its SettingsChangeEventType and new value, and always
 * uses SettingsCategory as its category.
 */
using System;

namespace CalveLin.TherapyDataContainers.PTD.Events
{
    /// <summary>
    /// A change of a device setting; the value is the new setting.
    /// </summary>
    public class SettingsChangeEvent : DeviceEvent
    {
        public SettingsChangeEvent(SettingsChangeEventType type, TimeSpan eventRelativeTime, float value)
            : base(DeviceEventCategory.SettingsCategory, eventRelativeTime, value)
        {
            this.Type = type;
        }

        /// <summary>
        /// Chains to the three-argument constructor first, whose base call sets LocationLogged to
        /// NotSet; the assignment that follows then replaces it with the given location.
        /// </summary>
        public SettingsChangeEvent(SettingsChangeEventType type, TimeSpan eventRelativeTime, float value, EventLocationWithinSession locationLogged)
            : this(type, eventRelativeTime, value)
        {
            this.LocationLogged = locationLogged;
        }

        /// <summary>
        /// The constructor fixes Type; only LocationLogged, EventRelativeTime and Duration stay
        /// settable afterward.
        /// </summary>
        public SettingsChangeEventType Type { get; private set; }
    }
}
