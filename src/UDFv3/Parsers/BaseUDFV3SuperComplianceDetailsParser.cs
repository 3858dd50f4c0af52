using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Encore.Exception;
using CalveLin.TherapyDataContainers;
using CalveLin.TherapyDataContainers.DataParsing.Common;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3;
using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyDataContainers.PTD.Events;
using CalveLin.TherapyParsing.Common;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv3.Parsers
{
    /// <summary>
    /// Shared decoders for detailed UDFv3 event records. Each parser reads a relative timestamp
    /// first and adds it to the running session time, so the records must be parsed in file order.
    /// </summary>
    internal abstract class BaseUDFV3SuperComplianceDetailsParser
    {
        /// <summary>
        /// The flag passed to ByteManipulator sets how two-byte values are assembled. Every
        /// timestamp and duration in this class depends on it.
        /// </summary>
        private ByteManipulator byteManipulator = new ByteManipulator(true);

        internal abstract void ParseSuperComplianceDetailsEventPacket(UDFv3EventPacket eventPacket, TherapySession session);

        /// <summary>
        /// Rollover
        /// </summary>
        /// <param name="eventEnumerator">Data enumerator pre-loaded with UDF event data</param>
        /// <param name="bytesRead">Number of bytes required to parse the event</param>
        /// <param name="eventTimeRelativeToSessionStart">Time relative to capture event start</param>
        /// <returns></returns>
        protected virtual RawEvent ParseRollover(DataEnumerator eventEnumerator, out uint bytesRead, ref TimeSpan eventTimeRelativeToSessionStart)
        {
            //Set an initial value of 0 - that way if we throw an exception this value isn't incorrect (0 means nothing was read, so don't attempt to read any more)
            bytesRead = 0;

            RawEvent udfEvent = new RawEvent("Rollover");

            //We read 2 bytes - see UDF.xml for more details
            bytesRead += 2;

            // The timestamp is a delta from the previous record, in seconds, not an absolute time.
            // Example: deltas 30 and 45 give cumulative times of 30 s and 75 s.
            TimeSpan time = TimeSpan.FromSeconds(byteManipulator.TryTwoByte(eventEnumerator));
            udfEvent.Data.Add("Relative Timestamp", time.ToString());
            //Keep track of the current time (as a function of the beginning of the capture)
            eventTimeRelativeToSessionStart = eventTimeRelativeToSessionStart.Add(time);
            udfEvent.Data.Add("Cumulative Relative Timestamp", eventTimeRelativeToSessionStart.ToString());

            return udfEvent;
        }

        /// <summary>
        /// Large Leak Apnea Or Hypopnea
        /// </summary>
        /// <param name="eventEnumerator">Data enumerator pre-loaded with UDF event data</param>
        /// <param name="bytesRead">Number of bytes required to parse the event</param>
        /// <param name="eventTimeRelativeToSessionStart">Time relative to capture event start</param>
        /// <param name="eventLog">A list of parsed device events (which can be updated with new events)</param>
        /// <returns></returns>
        protected virtual RawEvent ParseLargeLeakAH(DataEnumerator eventEnumerator, out uint bytesRead, ref TimeSpan eventTimeRelativeToSessionStart, IList<DeviceEvent> eventLog)
        {
            //Set an initial value of 0 - that way if we throw an exception this value isn't incorrect (0 means nothing was read, so don't attempt to read any more)
            bytesRead = 0;

            RawEvent udfEvent = new RawEvent("Large Leak Apnea Or Hypopnea");

            //We read 2 bytes - see UDF.xml for more details
            bytesRead += 2;

            TimeSpan time = TimeSpan.FromSeconds(byteManipulator.TryTwoByte(eventEnumerator));
            udfEvent.Data.Add("Relative Timestamp", time.ToString());
            //Keep track of the current time (as a function of the beginning of the capture)
            eventTimeRelativeToSessionStart = eventTimeRelativeToSessionStart.Add(time);
            udfEvent.Data.Add("Cumulative Relative Timestamp", eventTimeRelativeToSessionStart.ToString());

            bytesRead += 1;
            // This is a single byte, so the duration is limited to 0 to 255 seconds.
            TimeSpan duration = TimeSpan.FromSeconds(eventEnumerator.TryGetNext());
            udfEvent.Data.Add("Duration", duration.ToString());

            bytesRead += 1;
            TimeSpan secondsSinceEventBegan = TimeSpan.FromSeconds(eventEnumerator.TryGetNext());
            udfEvent.Data.Add("Seconds Since Event Began", secondsSinceEventBegan.ToString());

            //This indicates when the event changed
            //It scales in both directions
            //Add a downward event right at the calculated start
            eventLog.Add(new DurationBasedTherapyEvent(DurationBasedTherapyEventType.AHLargeLeak, eventTimeRelativeToSessionStart - secondsSinceEventBegan, duration));

            return udfEvent;
        }

        /// <summary>
        /// Flow Limitation
        /// </summary>
        /// <param name="eventEnumerator">Data enumerator pre-loaded with UDF event data</param>
        /// <param name="bytesRead">Number of bytes required to parse the event</param>
        /// <param name="eventTimeRelativeToSessionStart">Time relative to capture event start</param>
        /// <param name="eventLog">A list of parsed device events (which can be updated with new events)</param>
        /// <returns></returns>
        protected virtual RawEvent ParseFlowLimitation(DataEnumerator eventEnumerator, out uint bytesRead, ref TimeSpan eventTimeRelativeToSessionStart, IList<DeviceEvent> eventLog)
        {
            //Set an initial value of 0 - that way if we throw an exception this value isn't incorrect (0 means nothing was read, so don't attempt to read any more)
            bytesRead = 0;

            RawEvent udfEvent = new RawEvent("Flow Limitation");

            //We read 2 bytes - see UDF.xml for more details
            bytesRead += 2;

            TimeSpan time = TimeSpan.FromSeconds(byteManipulator.TryTwoByte(eventEnumerator));
            udfEvent.Data.Add("Relative Timestamp", time.ToString());
            //Keep track of the current time (as a function of the beginning of the capture)
            eventTimeRelativeToSessionStart = eventTimeRelativeToSessionStart.Add(time);
            udfEvent.Data.Add("Cumulative Relative Timestamp", eventTimeRelativeToSessionStart.ToString());

            bytesRead += 1;
            TimeSpan secondsSinceEventBegan = TimeSpan.FromSeconds(eventEnumerator.TryGetNext());
            udfEvent.Data.Add("Seconds Since Event Began", secondsSinceEventBegan.ToString());

            // Flow limitation is a point event placed at its computed start, not at the record
            // time.
            eventLog.Add(new TherapyEvent(TherapyEventType.FlowLimitation, eventTimeRelativeToSessionStart - secondsSinceEventBegan));

            return udfEvent;
        }


        /// <summary>
        /// Periodic Breathing
        /// </summary>
        /// <param name="eventEnumerator">Data enumerator pre-loaded with UDF event data</param>
        /// <param name="bytesRead">Number of bytes required to parse the event</param>
        /// <param name="eventTimeRelativeToSessionStart">Time relative to capture event start</param>
        /// <param name="eventLog">A list of parsed device events (which can be updated with new events)</param>
        /// <param name="pbScale"></param>
        /// <returns></returns>
        protected virtual RawEvent ParsePeriodicBreathing(DataEnumerator eventEnumerator, out uint bytesRead, ref TimeSpan eventTimeRelativeToSessionStart, IList<DeviceEvent> eventLog, int pbScale)
        {
            //Set an initial value of 0 - that way if we throw an exception this value isn't incorrect (0 means nothing was read, so don't attempt to read any more)
            bytesRead = 0;

            RawEvent udfEvent = new RawEvent("Periodic Breathing");

            //We read 2 bytes - see UDF.xml for more details
            bytesRead += 2;

            TimeSpan time = TimeSpan.FromSeconds(byteManipulator.TryTwoByte(eventEnumerator));
            udfEvent.Data.Add("Relative Timestamp", time.ToString());
            //Keep track of the current time (as a function of the beginning of the capture)
            eventTimeRelativeToSessionStart = eventTimeRelativeToSessionStart.Add(time);
            udfEvent.Data.Add("Cumulative Relative Timestamp", eventTimeRelativeToSessionStart.ToString());

            //The duration should be multiplied by the global Scale spoken of at the beginning of this decoder (should be defined in child class' constructor)
            bytesRead += 2;
            // This advances past the byte just read so that TryTwoByte starts on the first
            // duration byte. Changing this step misaligns every field after it.
            eventEnumerator.TryMoveNext();
            // Raw two-byte value times the scale, in seconds. Example: raw 40 with scale 3 gives
            // 120 s. Since the range is 0 to 65535 times the scale, a large scale can give long
            // durations.
            float rawDuration = byteManipulator.TryTwoByte(eventEnumerator) * pbScale;
            TimeSpan duration = TimeSpan.FromSeconds(rawDuration);
            udfEvent.Data.Add("Duration", duration.ToString());

            //Since data is logged by the STOP time stamp for all events, have to back-calc the Begin prop since
            //no one else knows what a PB actually is
            //So, the "Seconds since" is used to calc the downward transitions
            bytesRead += 1;
            // This is seconds since the event ended, unlike the leak apnea and flow limitation
            // records, which give seconds since it began.
            TimeSpan secondsSinceEventEnded = TimeSpan.FromSeconds(eventEnumerator.TryGetNext());
            udfEvent.Data.Add("Seconds Since Event Ended", secondsSinceEventEnded.ToString());

            //Add a downward event right at the calculated start
            eventLog.Add(new DurationBasedTherapyEvent(DurationBasedTherapyEventType.PeriodicBreathing, eventTimeRelativeToSessionStart - duration - secondsSinceEventEnded, duration));

            return udfEvent;
        }

        /// <summary>
        /// Large Leak.
        /// </summary>
        /// <param name="eventEnumerator">Data enumerator pre-loaded with UDF event data</param>
        /// <param name="bytesRead">Number of bytes required to parse the event</param>
        /// <param name="eventTimeRelativeToSessionStart">Time relative to capture event start</param>
        /// <param name="eventLog">A list of parsed device events (which can be updated with new events)</param>
        /// <param name="durationScale"></param>
        /// <returns></returns>
        protected virtual RawEvent ParseLargeLeak(DataEnumerator eventEnumerator, out uint bytesRead, ref TimeSpan eventTimeRelativeToSessionStart, IList<DeviceEvent> eventLog, int durationScale)
        {
            //Set an initial value of 0 - that way if we throw an exception this value isn't incorrect (0 means nothing was read, so don't attempt to read any more)
            bytesRead = 0;

            RawEvent udfEvent = new RawEvent("Large Leak");

            //We read 2 bytes - see UDF.xml for more details
            bytesRead += 2;

            TimeSpan time = TimeSpan.FromSeconds(byteManipulator.TryTwoByte(eventEnumerator));
            udfEvent.Data.Add("Relative Timestamp", time.ToString());
            //Keep track of the current time (as a function of the beginning of the capture)
            eventTimeRelativeToSessionStart = eventTimeRelativeToSessionStart.Add(time);
            udfEvent.Data.Add("Cumulative Relative Timestamp", eventTimeRelativeToSessionStart.ToString());

            //The duration should be multiplied by the global Scale spoken of at the beginning of this decoder (should be defined in child class' constructor)
            bytesRead += 2;
            eventEnumerator.TryMoveNext();
            float rawDuration = byteManipulator.TryTwoByte(eventEnumerator) * durationScale;
            TimeSpan duration = TimeSpan.FromSeconds(rawDuration);
            udfEvent.Data.Add("Duration", duration.ToString());

            bytesRead += 1;
            TimeSpan secondsSinceEventEnded = TimeSpan.FromSeconds(eventEnumerator.TryGetNext());
            udfEvent.Data.Add("Seconds Since Event Ended", secondsSinceEventEnded.ToString());

            //Add a downward event right at the calculated start
            eventLog.Add(new DurationBasedTherapyEvent(DurationBasedTherapyEventType.LargeLeak, eventTimeRelativeToSessionStart - duration - secondsSinceEventEnded, duration));

            return udfEvent;
        }


        /// <summary>
        /// Parse a generic event that has no data but where he event itself is important.
        /// </summary>
        /// <param name="eventEnumerator">The current data position that goes to the next timestamp after this event.</param>
        /// <param name="bytesRead">The total number of bytes read after this call.</param>
        /// <param name="eventTimeRelativeToSessionStart">The amount of time between when this event occured and the session start.</param>
        /// <param name="eventLog">The list of event log entries to add new events to after this call.</param>
        /// <param name="eventDesc">The UDF event description of this event.</param>
        /// <param name="eventType">The PTD event type this event maps to.</param>
        /// <returns>The raw data found for this event.</returns>
        protected virtual RawEvent ParseTimestampEvent(DataEnumerator eventEnumerator, out uint bytesRead,
            ref TimeSpan eventTimeRelativeToSessionStart, IList<DeviceEvent> eventLog, string eventDesc, TherapyEventType eventType)
        {
            //Set an initial value of 0 - that way if we throw an exception this value isn't incorrect (0 means nothing was read, so don't attempt to read any more)
            bytesRead = 0;

            RawEvent udfEvent = new RawEvent(eventDesc);

            //We read 2 bytes - see UDF.xml for more details
            bytesRead += 2;
            TimeSpan time = TimeSpan.FromSeconds(byteManipulator.TryTwoByte(eventEnumerator));
            udfEvent.Data.Add("Relative Timestamp", time.ToString());
            //Keep track of the current time (as a function of the beginning of the capture)
            eventTimeRelativeToSessionStart = eventTimeRelativeToSessionStart.Add(time);
            udfEvent.Data.Add("Cumulative Relative Timestamp", eventTimeRelativeToSessionStart.ToString());

            // The event is placed exactly at the cumulative time, since the record carries no
            // offset.
            eventLog.Add(new TherapyEvent(eventType, eventTimeRelativeToSessionStart));

            return udfEvent;
        }

        /// <summary>
        /// Parse a generic event whose only data is the number of seconds since the event began.
        /// </summary>
        /// <param name="eventEnumerator">The current data position that goes to the next timestamp after this event.</param>
        /// <param name="bytesRead">The total number of bytes read after this call.</param>
        /// <param name="eventTimeRelativeToSessionStart">The amount of time between when this event occured and the session start.</param>
        /// <param name="eventLog">The list of event log entries to add new events to after this call.</param>
        /// <param name="eventDesc">The UDF event description of this event.</param>
        /// <param name="eventType">The PTD event type this event maps to.</param>
        /// <returns>The raw data found for this event.</returns>
        protected virtual RawEvent ParseTimestampSecondsSinceStartEvent(DataEnumerator eventEnumerator, out uint bytesRead,
            ref TimeSpan eventTimeRelativeToSessionStart, IList<DeviceEvent> eventLog, string eventDesc, TherapyEventType eventType)
        {
            //Set an initial value of 0 - that way if we throw an exception this value isn't incorrect (0 means nothing was read, so don't attempt to read any more)
            bytesRead = 0;

            RawEvent udfEvent = new RawEvent(eventDesc);

            //We read 2 bytes - see UDF.xml for more details
            bytesRead += 2;
            TimeSpan time = TimeSpan.FromSeconds(byteManipulator.TryTwoByte(eventEnumerator));
            udfEvent.Data.Add("Relative Timestamp", time.ToString());
            //Keep track of the current time (as a function of the beginning of the capture)
            eventTimeRelativeToSessionStart = eventTimeRelativeToSessionStart.Add(time);
            udfEvent.Data.Add("Cumulative Relative Timestamp", eventTimeRelativeToSessionStart.ToString());

            bytesRead += 1;
            TimeSpan secondsSinceEventBegan = TimeSpan.FromSeconds(eventEnumerator.TryGetNext());
            udfEvent.Data.Add("Seconds Since Event Began", secondsSinceEventBegan.ToString());

            // The start is moved back by a single byte, up to 255 s before the record time.
            eventLog.Add(new TherapyEvent(eventType, eventTimeRelativeToSessionStart - secondsSinceEventBegan));

            return udfEvent;
        }

        /// <summary>
        /// Parse a generic event that has a data value of some interaction to take place, such as a pressure pulse event.
        /// </summary>
        /// <param name="eventEnumerator">The current data position that goes to the next timestamp after this event.</param>
        /// <param name="bytesRead">The total number of bytes read after this call.</param>
        /// <param name="eventTimeRelativeToSessionStart">The amount of time between when this event occured and the session start.</param>
        /// <param name="eventLog">The list of event log entries to add new events to after this call.</param>
        /// <param name="eventDesc">The UDF event description of this event.</param>
        /// <param name="pressurePulseDurationScale">The constant value defining the duration of a pressure pulse event.</param>
        /// <param name="eventType">The PTD event type this event maps to.</param>
        /// <returns>The raw data found for this event.</returns>
        protected virtual RawEvent ParseTimestampDurationEvent(DataEnumerator eventEnumerator, out uint bytesRead,
            ref TimeSpan eventTimeRelativeToSessionStart, IList<DeviceEvent> eventLog, string eventDesc,
            DurationBasedTherapyEventType eventType, float pressurePulseDurationScale)
        {
            //Set an initial value of 0 - that way if we throw an exception this value isn't incorrect (0 means nothing was read, so don't attempt to read any more)
            bytesRead = 0;

            RawEvent udfEvent = new RawEvent(eventDesc);

            //We read 2 bytes - see UDF.xml for more details
            bytesRead += 2;
            TimeSpan time = TimeSpan.FromSeconds(byteManipulator.TryTwoByte(eventEnumerator));
            udfEvent.Data.Add("Relative Timestamp", time.ToString());
            //Keep track of the current time (as a function of the beginning of the capture)
            eventTimeRelativeToSessionStart = eventTimeRelativeToSessionStart.Add(time);
            udfEvent.Data.Add("Cumulative Relative Timestamp", eventTimeRelativeToSessionStart.ToString());

            bytesRead += 1;
            byte rawDuration = eventEnumerator.TryGetNext();
            // The scaled value is rounded and then cast to byte, so results above 255 wrap instead
            // of clamping. Example: raw 10 × 1.5 = 15 s.
            TimeSpan duration = TimeSpan.FromSeconds((byte)Math.Round(rawDuration * pressurePulseDurationScale));
            udfEvent.Data.Add("Duration", duration.ToString());

            // The duration byte is treated as ending at the timestamp, so the start is cumulative
            // time minus duration.
            eventLog.Add(new DurationBasedTherapyEvent(eventType, eventTimeRelativeToSessionStart - duration, duration));

            return udfEvent;
        }

        /// <summary>
        /// Parse the Micro PI State event.
        /// </summary>
        /// <param name="eventEnumerator">The current data position that goes to the next timestamp after this event.</param>
        /// <param name="bytesRead">The total number of bytes read after this call.</param>
        /// <param name="eventTimeRelativeToSessionStart">The amount of time between when this event occured and the session start.</param>
        /// <param name="hasPossiblyValidUnparsableData">Indicates whether we found valid unparsable data after parsing this event.</param>
        /// <param name="microPIStatMax"></param>
        /// <returns>The raw data found for this event.</returns>
        protected virtual RawEvent ParseMicroPIState(DataEnumerator eventEnumerator, out uint bytesRead, ref TimeSpan eventTimeRelativeToSessionStart, out bool hasPossiblyValidUnparsableData, int microPIStatMax)
        {
            // This is set before any read, so it is defined even if the parse throws.
            hasPossiblyValidUnparsableData = false;

            //Set an initial value of 0 - that way if we throw an exception this value isn't incorrect (0 means nothing was read, so don't attempt to read any more)
            bytesRead = 0;

            RawEvent udfEvent = new RawEvent("Micro PI State");

            //We read 2 bytes - see UDF.xml for more details
            bytesRead += 2;
            TimeSpan time = TimeSpan.FromSeconds(byteManipulator.TryTwoByte(eventEnumerator));
            udfEvent.Data.Add("Relative Timestamp", time.ToString());
            //Keep track of the current time (as a function of the beginning of the capture)
            eventTimeRelativeToSessionStart = eventTimeRelativeToSessionStart.Add(time);
            udfEvent.Data.Add("Cumulative Relative Timestamp", eventTimeRelativeToSessionStart.ToString());

            bytesRead += 1;
            byte rawValue = eventEnumerator.TryGetNext();
            // The top two bits hold the state, giving a range of 0 to 3. Example: 0xC0 gives 3,
            // and 0x40 gives 1.
            int microPIState = (rawValue >> 6) & 3;//2-bit mask, shifted by 6
            udfEvent.Data.Add("Micro PI State", microPIState.ToString());
            // A state above the limit the caller passes in stops parsing with an exception. At
            // that point bytesRead is already 3 and the cumulative time has already been advanced.
            if(microPIState > microPIStatMax)
            {
                throw new UdfException("Bad Micro PI state", UDFParserErrorType.InvalidMicroPIState);
            }

            //Log unknown values for more UDF analysis
            bool bit5Set = ((rawValue & 32) >> 5) != 0;
            // Bit 5 (mask 32) is reserved. When it is set, the event is kept and flagged instead
            // of rejected, so the caller can tell that the byte held data this parser does not
            // decode.
            if (bit5Set)
            {
                hasPossiblyValidUnparsableData = true;
                udfEvent.Data.Add("Reserved Bit 5 Set", bit5Set.ToString());
                Encore.Logger.Log.LogWarn(String.Format("Reserved bit 5 is set.  More data we don't know how to parse for event ID 12, Micro PI State, with a byte value of {0}", rawValue), typeof(BaseUDFV3SuperComplianceDetailsParser));
            }

            return udfEvent;
        }

        protected virtual float ParseSinglePressureValue(DataEnumerator eventEnumerator, float min, float max, float scalingFactor)
        {
            // This reads the current byte without advancing. The caller must position the
            // enumerator on the pressure byte first.
            byte rawPressure = eventEnumerator.CurrentByte;
            // Rounded to one decimal after scaling. Example: raw 97 × 0.1 = 9.7. The range check
            // uses the rounded value, so a value just outside a limit can round into the range.
            float pressure = (float)Math.Round(rawPressure * scalingFactor, 1);

            if (pressure < min || pressure > max)
            {
                throw new UdfException("Bad Pressure value", UDFParserErrorType.InvalidPressure, pressure);
            }

            return pressure;
        }

        protected virtual void ParseUnknownArguments(DataEnumerator eventEnumerator, RawEvent rawEvent, uint cnt)
        {
            uint i;
            byte byteHolder;

            // Each byte is read with TryGetNext, so the enumerator moves before every read. Keys
            // run extra0 through extra(cnt-1), and when cnt is 0 nothing is read.
            for (i = 0; i < cnt; i++)
            {
                byteHolder = eventEnumerator.TryGetNext();
                rawEvent.Data.Add(String.Format("extra{0}", i), "0x" + byteHolder.ToString("X2"));
            }
        }

        /// <summary>
        /// Parse generically unparseable data so that we just save the data and move on.
        /// </summary>
        /// <param name="eventEnumerator">The enumerator containing the data found in the UDF file for this event.</param>
        /// <param name="eventID">The UDF event ID of this event.</param>
        /// <param name="bytesRead">The number of bytes found in this UDF file.</param>
        /// <param name="eventSize">The number of bytes this event is expected to be in this version of the UDF.</param>
        /// <returns>The raw data found for this event.</returns>
        protected virtual RawEvent ParseUnknownEvent(DataEnumerator eventEnumerator, byte eventID, out uint bytesRead, uint eventSize)
        {
            //Set an initial value of 0 - that way if we throw an exception this value isn't incorrect (0 means nothing was read, so don't attempt to read any more)
            bytesRead = 0;

            RawEvent rawEvent = new RawEvent(eventID.ToString());

            //This event will always have some data, no matter what's supposed to be there, because...it's a new event we need to handle and we don't know what we're getting yet
            if (eventSize > 0)
            {
                // The first byte is taken from the current position without advancing, and the
                // later bytes advance first. This means the enumerator must already sit on the
                // event's first data byte.
                byte byteHolder = eventEnumerator.CurrentByte;
                rawEvent.Data.Add("arg0", "0x" + byteHolder.ToString("X2"));
                //Up the number of bytes we've read
                bytesRead++;
                // bytesRead is counted one at a time here, so if TryGetNext throws partway
                // through, it still reflects the bytes consumed so far.
                for (int i = 1; i < eventSize; i++)
                {
                    byteHolder = eventEnumerator.TryGetNext();
                    rawEvent.Data.Add(String.Format("arg{0}", i), "0x" + byteHolder.ToString("X2"));
                    bytesRead++;
                }
            }

            return rawEvent;
        }
    }
}
