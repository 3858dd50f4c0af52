using System;

using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyDataContainers.DataParsing.Common;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;




namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv3.Parsers
{
    abstract class BaseUDFV3SuperComplianceParser
    {
        #region Non-public Members
        private ByteManipulator byteManipulator = new ByteManipulator(true);
        #endregion

        #region Internal members

        internal abstract TherapySession ParseSuperComplianceEventPacket(UDFv3EventPacket sessionPacket);

        #endregion

        #region Protected members

        /// <summary>
        /// If the event doesn't define all of its contents, this can be used to parse it.
        /// This method will save the byte specified and add it to the rawEvent until the size of the event is reached.  
        /// </summary>
        /// <param name="eventEnumerator"></param>
        /// <param name="rawEventCode"></param>
        /// <param name="bytesRead"></param>
        /// <param name="eventSize"></param>
        protected virtual RawEvent ParseUnknownEvent(DataEnumerator eventEnumerator, byte rawEventCode, out uint bytesRead, uint eventSize)
        {
            uint bREif = 0;
            RawEvent eventObject = new RawEvent(rawEventCode.ToString());

            // An event size of zero yields an event with no arguments and reports zero bytes read.
            if (eventSize > 0)
            {
                // The first byte is taken from the current position without advancing, and is
                // stored in decimal while later bytes are stored as hex.
                byte recordedData = eventEnumerator.CurrentByte;

                // Add (first byte read) to RE.
                eventObject.Data.Add("arg0", recordedData.ToString());
                ++bREif;

                // Add the rest of them to the rawEvent
                for (int i = 1; i < eventSize; ++i)
                {
                    recordedData = eventEnumerator.TryGetNext();
                    eventObject.Data.Add(string.Format("arg{0}", i), "0x" + recordedData.ToString("X2"));
                    ++bREif;
                }

            }

            bytesRead = bREif;
            return eventObject;
        }

        /// <summary>
        /// Parses applicable arguments prepended to standard rollover events, which are 
        /// typically included in super-compliance events to account for missing data.
        /// </summary>
        /// <param name="eventEnumerator"></param>
        /// <param name="rawEvent"></param>
        /// <param name="cnt"></param>
        protected virtual void ParseUnknownArguments(DataEnumerator eventEnumerator, RawEvent rawEvent, uint cnt)
        {
            byte recordedData;
            // Extra arguments start at the next byte, not the current one, and are stored as
            // extra0, extra1, ...
            for (int i = 0; i < cnt; ++i)
            {
                recordedData = eventEnumerator.TryGetNext();

                rawEvent.Data.Add(string.Format("extra{0}", i), "0x" + recordedData.ToString("X2"));


            }
        }

        protected virtual RawEvent ParseRollover(TherapySession session, DataEnumerator eventEnumerator, bool isSuper, string eventDescription, 
            out uint bytesRead)
        {
            bytesRead = 0;
            RawEvent rt = new RawEvent(eventDescription);

            // The rollover payload is a two-byte relative timestamp, so the count is fixed at 2.
            bytesRead = bytesRead + 2;

            uint relTS = byteManipulator.TryTwoByte(eventEnumerator);
            // The timestamp is a delta in seconds from the previous event; the cumulative value is
            // computed from the session clock before it is advanced, e.g. last 00:10:00 plus 90
            // gives 00:11:30.
            rt.Data.Add("Relative Timestamp", TimeSpan.FromSeconds(relTS).ToString());
            rt.Data.Add("Cumulative Relative Timestamp", session.LastEventRelativeTime.Add(TimeSpan.FromSeconds(relTS)).ToString());
            // Advancing the session clock here is what lets the next event's delta build on this
            // one, so it must run after the cumulative value is recorded.
            session.AdjustLastEventTimeBySeconds(relTS);

            return rt;
        }

        protected virtual float ParseSinglePressureSetting(DataEnumerator eventEnumerator, float min, float max, float scalingFactor)
        {
            byte v = eventEnumerator.CurrentByte;
            // Rounding to one decimal happens before the range check, so a raw byte of 25 with
            // factor 0.4 gives 10.0 and is compared as 10.0.
            float pressureValue = (float)Math.Round(v * scalingFactor, 1);
            if ((pressureValue < min) || (pressureValue > max))
            {
                throw new UdfException("Bad Pressure value", UDFParserErrorType.BadPressureValueError, pressureValue);
            }
            return pressureValue;
        }

        #endregion //Protected members

    }
}
