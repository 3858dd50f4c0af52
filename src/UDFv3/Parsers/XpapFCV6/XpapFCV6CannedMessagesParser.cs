using System;
using System.Collections;
using System.Collections.Generic;
using CalveLin.TherapyDataContainers.DataParsing.Common;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
using Encore.Utilities;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv3.Parsers.XpapFCV6
{

    /// <summary>
    /// The class is used to parse device command parameter packets and its garbage check
    /// </summary>
    internal class XpapFCV6CannedMessagesParser
    {
        /// <summary>
        /// Instance for ByteManipulator
        /// </summary>
        private static readonly ByteManipulator byteManipulator = new ByteManipulator(true);

        /// <summary>
        /// Parses the specified UDF v3 set config request packet.
        /// </summary>
        /// <param name="udfPacket">The UDF v3 set config request packet.</param>
        /// <param name="eventEnumerator">The event enumerator.</param>
        public static void ParseCannedMessagePacket(UDFv3SetConfigRequestPacket udfPacket,
            DataEnumerator eventEnumerator)
        {
            // Each pass reads one setting; a sub-parser advances the enumerator past that
            // setting's bytes, so the next MoveNext lands on the following setting ID.
            while (eventEnumerator.MoveNext())
            {
                // identify what format is being attempted to parse
                int argumentSizeIndex = eventEnumerator.CurrentByte;
                // Each case adds the event to the packet before filling it, so a sub-parser that
                // stops partway leaves a partly filled event in the packet.
                RawEvent currentEvent;// this is the object that gets appended to udfPacket

                // go ahead and parse it
                switch (argumentSizeIndex)
                {
                    case (int)XpapFC06CannedMsgArgumentSize.GCS: // 0x00
                        currentEvent = new RawEvent("Global Control Setting");
                        udfPacket.RawEvents.Add(currentEvent);
                        ParseGlobalControlSetting(eventEnumerator, argumentSizeIndex, currentEvent.Data);
                        break;

                    case (int)XpapFC06CannedMsgArgumentSize.EFEMS: // 0x01
                        currentEvent = new RawEvent("Erase Factory Enabled Messages Setting");
                        udfPacket.RawEvents.Add(currentEvent);
                        ParseEraseFactoryEnabledMessagesSetting(eventEnumerator, argumentSizeIndex, currentEvent.Data);
                        break;

                    case (int)XpapFC06CannedMsgArgumentSize.CMTIDS: // 0x14
                        currentEvent = new RawEvent("Canned Message Template ID Setting");
                        udfPacket.RawEvents.Add(currentEvent);
                        ParseCannedMessageTemplateIDSetting(eventEnumerator, argumentSizeIndex, currentEvent.Data);
                        break;

                    case (int)XpapFC06CannedMsgArgumentSize.CONS: // 0x15
                        currentEvent = new RawEvent("Control Setting");
                        udfPacket.RawEvents.Add(currentEvent);
                        ParseControlSetting(eventEnumerator, argumentSizeIndex, currentEvent.Data);
                        break;

                    case (int)XpapFC06CannedMsgArgumentSize.DTS: // 0x17
                        currentEvent = new RawEvent("Date Time Setting");
                        udfPacket.RawEvents.Add(currentEvent);
                        ParseDateTimeSetting(eventEnumerator, argumentSizeIndex, currentEvent.Data);
                        break;

                    case (int)XpapFC06CannedMsgArgumentSize.RS: // 0x18
                        currentEvent = new RawEvent("Repetition Setting");
                        udfPacket.RawEvents.Add(currentEvent);
                        ParseRepetitionSetting(eventEnumerator, argumentSizeIndex, currentEvent.Data);
                        break;

                    // A 0x16 setting is not decoded; its size byte and value bytes are stepped over.
                    case (int)XpapFC06CannedMsgArgumentSize.CMS: // 0x16
                        int cmsArgSize = eventEnumerator.TryGetNext();
                        eventEnumerator.TryMove(cmsArgSize);
                        break;
                }
            }//end of while loop
        }

        /// <summary>
        /// Adds the ID and arg size.
        /// </summary>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <param name="settings">The settings.</param>
        private static void AddIdAndArgSize(DataEnumerator eventEnumerator, int settingID, Dictionary<string, string> settings)
        {
            // add the id we are on
            settings.Add("Setting ID", settingID.ToString());
            // add the next usigned byte to the raw event's data as "Argument Size"
            int argSize = eventEnumerator.TryGetNext();
            // The argument size is recorded but never used to skip bytes; each sub-parser reads a
            // fixed number of bytes of its own.
            settings.Add("Argument Size", argSize.ToString());
        }

        /// <summary>
        /// Parses the global control setting.
        /// </summary>
        /// <param name="eventEnumerator">The event enumerator.</param>
        private static void ParseGlobalControlSetting(DataEnumerator eventEnumerator, int settingID, Dictionary<string, string> settings)
        {
            AddIdAndArgSize(eventEnumerator, settingID, settings);
            byte cmParam = eventEnumerator.TryGetNext();
            // ExtractBits takes a list of bytes, so the single parameter byte is wrapped in an
            // ArrayList.
            ArrayList cmParamArray = new ArrayList {cmParam};

            // get the GBF for "dateTimeFormat"
            ulong dateTimeFormatValue = BitManipulator.GetBitField(cmParam, (byte) 6, (byte) 2);
            DateTimeFormat dateTimeFormat;
            if (dateTimeFormatValue <= 2)
            {
                // hook the dateTimeFormatValue up to its respective DateTimeFormat Enum
                dateTimeFormat = (DateTimeFormat) dateTimeFormatValue;
            }
            else
            {
                // value is unknown
                dateTimeFormat = DateTimeFormat.MonthDayYearTime;
            }
            // add this field
            settings.Add("DateTime Display Format", dateTimeFormat.ToString());

            // get the BF for "Number of Canned Messages"
            uint numOfCannedMessages = ByteManipulator.ExtractBits(cmParamArray, 0, 2, 4);
            // add this field
            settings.Add("Number of Canned Messages", numOfCannedMessages.ToString());
        }

        /// <summary>
        /// Parses the erase factory enabled messages setting.
        /// </summary>
        /// <param name="eventEnumerator">The event enumerator.</param>
        private static void ParseEraseFactoryEnabledMessagesSetting(DataEnumerator eventEnumerator, int settingID, Dictionary<string, string> settings)
        {
            // No value follows; only the ID and argument size are stored for this setting.
            AddIdAndArgSize(eventEnumerator, settingID, settings);
        }

        /// <summary>
        /// Parses the canned message template ID setting.
        /// </summary>
        /// <param name="eventEnumerator">The event enumerator.</param>
        private static void ParseCannedMessageTemplateIDSetting(DataEnumerator eventEnumerator, int settingID, Dictionary<string, string> settings)
        {
            AddIdAndArgSize(eventEnumerator, settingID, settings);
            int value = eventEnumerator.TryGetNext();
            // add this field
            settings.Add("Message Identifier", value.ToString());
        }

        /// <summary>
        /// Parses the control setting.
        /// </summary>
        /// <param name="eventEnumerator">The event enumerator.</param>
        private static void ParseControlSetting(DataEnumerator eventEnumerator, int settingID, Dictionary<string, string> settings)
        {
            AddIdAndArgSize(eventEnumerator, settingID, settings);
            byte cmParam = eventEnumerator.TryGetNext();
            ArrayList cmParamArray = new ArrayList { cmParam };
            
            // get the BF for "Date Preempt"
            bool isDatePreemptEnabled = Convert.ToBoolean(ByteManipulator.ExtractBits(cmParamArray, 0, 6, 1));
            // add this field
            settings.Add("Date Preempt", isDatePreemptEnabled.ToString());
        }

        /// <summary>
        /// Parses the repetition setting.
        /// </summary>
        /// <param name="eventEnumerator">The event enumerator.</param>
        private static void ParseRepetitionSetting(DataEnumerator eventEnumerator, int settingID, Dictionary<string, string> settings)
        {
            AddIdAndArgSize(eventEnumerator, settingID, settings);

            // get the Period two bytes after the argSize
            eventEnumerator.TryMoveNext();
            uint valueFirstOperand = byteManipulator.TryTwoByte(eventEnumerator);
            // add this field
            settings.Add("Period", valueFirstOperand.ToString());

            // get the Iteration Count after the period
            eventEnumerator.TryMoveNext();
            uint valueSecondOperand = byteManipulator.TryTwoByte(eventEnumerator);
            // add this field
            settings.Add("Iteration Count", valueSecondOperand.ToString());
        }

        /// <summary>
        /// Parses the Date Time Setting.
        /// </summary>
        /// <param name="eventEnumerator">The event enumerator.</param>
        /// <param name="settingID">The setting ID.</param>
        /// <param name="settings">The settings dictionary.</param>
        private static void ParseDateTimeSetting(DataEnumerator eventEnumerator, int settingID, Dictionary<string, string> settings)
        {
            AddIdAndArgSize(eventEnumerator, settingID, settings);
            // Step onto the first of the four timestamp bytes; the ByteManipulator was built with
            // true, which sets its byte order for this read.
            eventEnumerator.TryMoveNext();
            uint value = byteManipulator.TryFourByte(eventEnumerator);
            // The four bytes are turned into a DateTime and stored as text, so the format depends
            // on the current culture.
            settings.Add("Date Time", Conversions.CtimeStructureToDateTime(value).ToString());
        }
    }
}
