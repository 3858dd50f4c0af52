namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFVent
{
    /// <summary>
    /// Alarm setting identifiers of the ventilator family.
    /// </summary>
    public static class DreamStationAlarm
    {
        /// <summary>
        /// Identifiers of the alarm settings in a set alarm command.
        /// </summary>
        public enum VentSetAlarmCmd
        {
            AlarmAPNEA_ALARM,
            AlarmLOW_MIN_VENT_ALARM,
            AlarmPAT_DISCONNECT_ALARM,
            AlarmLOW_TIDAL_VOL_ALARM
        }
    }
}
