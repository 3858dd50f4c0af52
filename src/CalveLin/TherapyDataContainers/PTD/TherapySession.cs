using System;
using System.Collections.Generic;
using CalveLin.TherapyDataContainers.Base;
using CalveLin.TherapyDataContainers.DataParsing.Common;
using CalveLin.TherapyDataContainers.PTD.DeviseSpecificTherapySession;
using CalveLin.TherapyDataContainers.PTD.Events;
using CalveLin.TherapyDataContainers.PTD.Statistics;
using CalveLin.TherapyDataContainers.PTD.Statistics.Histogram;
using CalveLin.TherapyDataContainers.PTD.Statistics.SessionSummary;

namespace CalveLin.TherapyDataContainers.PTD
{
    /// <summary>
    /// One therapy session with its events, patient connections and statistics.
    /// </summary>
    /// <remarks>
    /// Devices log each event as an offset from the event before it. The session keeps the
    /// relative time of the last event as its clock: AddEvent moves the clock to the event's
    /// time, and the Adjust methods move it by a delta when the log advances time without an
    /// event of its own.
    /// </remarks>
    public class TherapySession
    {
        public TherapySession(DateTime sessionStartTime)
        {
            this.SessionStartTime = sessionStartTime;
            this.TherapyMode = TherapyModes.Unknown;
            this.StartCondition = SessionStartConditions.Unknown;
            this.StopCondition = SessionStopConditions.Unknown;
            this.Prescription = new Dictionary<string, string>();
            this.EventLog = new List<DeviceEvent>();
            this.PatientConnections = new List<PatientConnection>();
        }

        public uint SessionID { get; set; }

        public DateTime SessionStartTime { get; private set; }

        public TimeSpan Duration { get; set; }

        public TherapyModes TherapyMode { get; set; }

        public TherapyModeVariantFlags TherapyModeVariant { get; set; }

        public SessionStartConditions StartCondition { get; set; }

        public SessionStopConditions StopCondition { get; set; }

        public DeviceDataSource DataSource { get; set; }

        public Dictionary<string, string> Prescription { get; set; }

        public DeviceSpecificTherapySessionData DeviceSpecificTherapySessionData { get; set; }

        public TherapyDeviceSummary TherapyDeviceSummary { get; private set; }

        public PressureHistogram PressureHistogram { get; private set; }

        public bool HasPeriodicData { get; set; }

        public List<DeviceEvent> EventLog { get; private set; }

        public List<PatientConnection> PatientConnections { get; private set; }

        /// <summary>
        /// The session clock: the relative time of the last event logged.
        /// </summary>
        public TimeSpan LastEventRelativeTime { get; private set; }

        public bool IsSessionAutoMode
        {
            get
            {
                return TherapyModeUtilities.IsAutoMode(this.TherapyMode, this.TherapyModeVariant);
            }
        }

        public bool IsSessionCPaPMode
        {
            get
            {
                return TherapyModeUtilities.IsSinglePressureMode(this.TherapyMode);
            }
        }

        public bool IsSessionBiLevelMode
        {
            get
            {
                return TherapyModeUtilities.IsBiLevelMode(this.TherapyMode);
            }
        }

        public bool IsSessionASVMode
        {
            get
            {
                return TherapyModeUtilities.IsASVMode(this.TherapyMode);
            }
        }

        /// <summary>
        /// Logs the event and moves the session clock to its time.
        /// </summary>
        public void AddEvent(DeviceEvent deviceEvent)
        {
            this.EventLog.Add(deviceEvent);
            this.LastEventRelativeTime = deviceEvent.EventRelativeTime;
        }

        /// <summary>
        /// Logs the event without moving the session clock, as for events back-filled or placed
        /// out of time order; the log then needs sorting.
        /// </summary>
        public void AddWithoutAdjustingRelativeTime(DeviceEvent deviceEvent)
        {
            this.EventLog.Add(deviceEvent);
        }

        /// <summary>
        /// Moves the session clock by the given time.
        /// </summary>
        public void AdjustLastEventTime(TimeSpan delta)
        {
            this.LastEventRelativeTime += delta;
        }

        public void AdjustLastEventTimeBySeconds(double seconds)
        {
            this.AdjustLastEventTime(TimeSpan.FromSeconds(seconds));
        }

        public void AdjustLastEventTimeByMinutes(double minutes)
        {
            this.AdjustLastEventTime(TimeSpan.FromMinutes(minutes));
        }

        /// <summary>
        /// Opens a patient connection at the given absolute time.
        /// </summary>
        public void StartConnection(DateTime connectionStart)
        {
            this.PatientConnections.Add(new PatientConnection(connectionStart));
        }

        /// <summary>
        /// Closes the last connection opened, giving it the measured duration.
        /// </summary>
        public void EndConnection(TimeSpan connectionDuration)
        {
            this.PatientConnections[this.PatientConnections.Count - 1].ConnectionDuration = connectionDuration;
        }

        /// <summary>
        /// The connection that contains the given absolute time, from its start up to but not
        /// including its end, or null.
        /// </summary>
        public PatientConnection FindConnection(DateTime time)
        {
            return this.PatientConnections.Find(
                c => time >= c.ConnectionStart && time < c.ConnectionStart + c.ConnectionDuration);
        }

        /// <summary>
        /// Attaches statistics to the session: a pressure histogram or a device summary.
        /// </summary>
        public void AddStatistics(SessionStatisticData statistics)
        {
            if (statistics is PressureHistogram)
            {
                this.PressureHistogram = (PressureHistogram)statistics;
            }
            else if (statistics is TherapyDeviceSummary)
            {
                this.TherapyDeviceSummary = (TherapyDeviceSummary)statistics;
            }
        }
    }
}
