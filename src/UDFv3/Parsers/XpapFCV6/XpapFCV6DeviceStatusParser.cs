/*
 * Decodes a device status configuration response from a tag-length-value byte stream into a
 * dictionary keyed by DevicePropertyNames, plus a parallel RawEvent holding readable strings. A
 * single static method walks the DataEnumerator. Each record is a tag byte cast to
 * DeviceStatusProperties, then a length byte, then value bytes decoded according to the tag. Bytes
 * beyond a property's expected size are skipped and reported through hasUnParsedData, and unknown
 * tags are skipped whole. Only after the stream is exhausted is the dictionary wrapped in a
 * UDFvNDeviceStatusGetConfigResponse.
 */
namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv3.Parsers.XpapFCV6
{
    using System.Collections.Generic;
    using CalveLin.TherapyDataContainers.Base;
    using CalveLin.TherapyDataContainers.DataParsing.Common;
    using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
    using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3;

    internal static class XpapFCV6DeviceStatusParser
    {
        /// <summary>
        /// Value lengths in bytes for each property. The switch below tests the declared length
        /// against the literals 1 and 4, which equal these sizes.
        /// </summary>
        private const int GPAP_Capable_ExpectedSize = 1;
        private const int AutoTrial_Capable_ExpectedSize = 1;
        private const int CPAPCheck_Capable_ExpectedSize = 1;
        private const int BiLevelTrial_Capable_ExpectedSize = 1;
        private const int Auto_BiLevelTrial_Capable_ExpectedSize = 1;
        private const int Auto_Mode_Capable_ExpectedSize = 1;
        private const int Super_Compliance_Capable_ExpectedSize = 1;
        private const int AutoTrial_Days_ExpectedSize = 4;
        private const int AutoTrial_Status_ExpectedSize = 1;
        private const int BiLevel_Trial_Expiration_ExpectedSize = 4;

        /// <summary>
        /// Tag values are the implicit enum values 0 through 9 in declaration order, because the
        /// tag byte is cast straight to this enum. Inserting or reordering members would change
        /// which tag decodes as which property.
        /// </summary>
        private enum DeviceStatusProperties
        {
            GPAP_Capable,
            AutoTrial_Capable,
            CPAPCheck_Capable,
            BiLevelTrial_Capable,
            Auto_BiLevelTrial_Capable,
            Auto_Mode_Capable,
            Super_Compliance_Capable,
            AutoTrial_Days,
            AutoTrial_Status,
            BiLevel_Trial_Expiration,
        }

        /// <summary>
        /// Consumes the enumerator to its end and assigns all three out parameters. payload
        /// receives the decoded dictionary and rawEvents a string-keyed copy of the same values.
        /// hasUnParsedData reports whether any bytes were skipped or the reserved status bit was
        /// set.
        /// </summary>
        internal static void ParseDeviceStatus(DataEnumerator eventEnumerator, out RawEvent rawEvents, out UDFvNDeviceStatusGetConfigResponse payload, out bool hasUnParsedData)
        {
            hasUnParsedData = false;
            // Records which configuration parameter the entries that follow belong to.
            rawEvents = new RawEvent("Parsed Data");
            rawEvents.Data.Add("Config Param", XpapFC6ConfigurationParameters.DeviceStatus.ToString());

            // Scratch string reused for each decoded value before it is stored in both
            // collections.
            string deviceStatusPropertyValueString = null;
            var deviceStatus = new Dictionary<DevicePropertyNames, string>();

            // One big-endian manipulator serves the multi-byte fields for the whole loop: the
            // two-byte trial day count and the four-byte expiration.
            var byteManipulator = new ByteManipulator(bigendian: true);

            // Each pass handles one record: MoveNext lands on the tag byte, and each case advances
            // past exactly the declared length, so the following MoveNext reaches the next tag.
            while (eventEnumerator.MoveNext())
            {
                // A tag byte outside 0 to 9 still casts without error and is handled by the
                // default case.
                var propertyType = (DeviceStatusProperties)eventEnumerator.CurrentByte;

                // Each case reads its fixed value size first and uses this length only to skip any
                // bytes beyond that size.
                int numberOfBytesLeftForProprty = eventEnumerator.TryGetNext();

                switch (propertyType)
                {
                    // Single-byte flags share one pattern: read the byte and store its decimal
                    // text, so 0x01 becomes "1". When the declared length exceeds 1, the surplus
                    // is skipped and flagged. Dictionary.Add throws ArgumentException if a tag
                    // repeats within one stream.
                    case DeviceStatusProperties.GPAP_Capable:
                        deviceStatusPropertyValueString = eventEnumerator.TryGetNext().ToString();
                        deviceStatus.Add(DevicePropertyNames.Gpap_Capable, deviceStatusPropertyValueString);
                        rawEvents.Data.Add("GPAPCapable", deviceStatusPropertyValueString);

                        // For a declared length of 3, TryMove(2) skips the two surplus bytes after
                        // the one value byte already read.
                        if (numberOfBytesLeftForProprty > 1)
                        {
                            eventEnumerator.TryMove(numberOfBytesLeftForProprty - 1);
                            hasUnParsedData = true;
                            rawEvents.Data.Add("GPAPCapable", "Has Unparsed data");
                        }
                        break;
                    case DeviceStatusProperties.AutoTrial_Capable:
                        deviceStatusPropertyValueString = eventEnumerator.TryGetNext().ToString();
                        deviceStatus.Add(DevicePropertyNames.AutoTrialCapable, deviceStatusPropertyValueString);
                        rawEvents.Data.Add("AutoTrialCapable", deviceStatusPropertyValueString);

                        if (numberOfBytesLeftForProprty > 1)
                        {
                            eventEnumerator.TryMove(numberOfBytesLeftForProprty - 1);
                            hasUnParsedData = true;
                            rawEvents.Data.Add("AutoTrialCapable", "Has Unparsed data");
                        }
                        break;
                    case DeviceStatusProperties.CPAPCheck_Capable:
                        deviceStatusPropertyValueString = eventEnumerator.TryGetNext().ToString();
                        deviceStatus.Add(DevicePropertyNames.CpapCheckCapable, deviceStatusPropertyValueString);
                        rawEvents.Data.Add("CPAPCheckCapable", deviceStatusPropertyValueString);

                        if (numberOfBytesLeftForProprty > 1)
                        {
                            eventEnumerator.TryMove(numberOfBytesLeftForProprty - 1);
                            hasUnParsedData = true;
                            rawEvents.Data.Add("CPAPCheckCapable", "Has Unparsed data");
                        }
                        break;
                    case DeviceStatusProperties.BiLevelTrial_Capable:
                        deviceStatusPropertyValueString = eventEnumerator.TryGetNext().ToString();
                        deviceStatus.Add(DevicePropertyNames.BiLevelTrialCapable, deviceStatusPropertyValueString);
                        rawEvents.Data.Add("BiLevelTrialCapable", deviceStatusPropertyValueString);

                        if (numberOfBytesLeftForProprty > 1)
                        {
                            eventEnumerator.TryMove(numberOfBytesLeftForProprty - 1);
                            hasUnParsedData = true;
                            rawEvents.Data.Add("BiLevelTrialCapable", "Has Unparsed data");
                        }
                        break;
                    case DeviceStatusProperties.Auto_BiLevelTrial_Capable:
                        deviceStatusPropertyValueString = eventEnumerator.TryGetNext().ToString();
                        deviceStatus.Add(DevicePropertyNames.AutoBiLevelTrialCapable, deviceStatusPropertyValueString);
                        rawEvents.Data.Add("AutoBiLevelTrialCapable", deviceStatusPropertyValueString);

                        if (numberOfBytesLeftForProprty > 1)
                        {
                            eventEnumerator.TryMove(numberOfBytesLeftForProprty - 1);
                            hasUnParsedData = true;
                            rawEvents.Data.Add("AutoBiLevelTrialCapable", "Has Unparsed data");
                        }
                        break;
                    case DeviceStatusProperties.Auto_Mode_Capable:
                        deviceStatusPropertyValueString = eventEnumerator.TryGetNext().ToString();
                        deviceStatus.Add(DevicePropertyNames.AutoModeCapable, deviceStatusPropertyValueString);
                        rawEvents.Data.Add("AutoModeCapable", deviceStatusPropertyValueString);

                        if (numberOfBytesLeftForProprty > 1)
                        {
                            eventEnumerator.TryMove(numberOfBytesLeftForProprty - 1);
                            hasUnParsedData = true;
                            rawEvents.Data.Add("AutoModeCapable", "Has Unparsed data");
                        }
                        break;
                    case DeviceStatusProperties.Super_Compliance_Capable:
                        deviceStatusPropertyValueString = eventEnumerator.TryGetNext().ToString();
                        deviceStatus.Add(DevicePropertyNames.SuperComplianceCapable, deviceStatusPropertyValueString);
                        rawEvents.Data.Add("SuperComplianceCapable", deviceStatusPropertyValueString);

                        if (numberOfBytesLeftForProprty > 1)
                        {
                            eventEnumerator.TryMove(numberOfBytesLeftForProprty - 1);
                            hasUnParsedData = true;
                            rawEvents.Data.Add("SuperComplianceCapable", "Has Unparsed data");
                        }
                        break;
                    // Four value bytes: a two-byte total day count followed by two single-byte
                    // counts, the days issued and the days used.
                    case DeviceStatusProperties.AutoTrial_Days:
                        // Steps from the length byte onto the first value byte so TryTwoByte
                        // starts at the count. In big-endian order the bytes 0x00 0x1E give 30.
                        eventEnumerator.TryMoveNext();
                        uint totalAutoTrialDays = byteManipulator.TryTwoByte(eventEnumerator);
                        deviceStatusPropertyValueString = totalAutoTrialDays.ToString();
                        deviceStatus.Add(DevicePropertyNames.TotalAutoTrialDays, deviceStatusPropertyValueString);
                        rawEvents.Data.Add("TotalAutoTrialDays", deviceStatusPropertyValueString);

                        deviceStatusPropertyValueString = eventEnumerator.TryGetNext().ToString();
                        deviceStatus.Add(DevicePropertyNames.AutoTrialRxDaysIssued, deviceStatusPropertyValueString);
                        rawEvents.Data.Add("AutoTrialRxDaysIssued", deviceStatusPropertyValueString);

                        deviceStatusPropertyValueString = eventEnumerator.TryGetNext().ToString();
                        deviceStatus.Add(DevicePropertyNames.AutoTrialRxDaysUsed, deviceStatusPropertyValueString);
                        rawEvents.Data.Add("AutoTrialRxDaysUsed", deviceStatusPropertyValueString);

                        // Surplus beyond the four bytes read is skipped, so a declared length of 6
                        // skips 2.
                        if (numberOfBytesLeftForProprty > 4)
                        {
                            eventEnumerator.TryMove(numberOfBytesLeftForProprty - 4);
                            hasUnParsedData = true;
                            rawEvents.Data.Add("AutoTrialDays", "Has Unparsed data");
                        }

                        break;
                    // One bit-field byte. Bit 7 (128) is trial mode, bit 6 (64) continuous hours,
                    // bit 5 (32) minimum hours, bit 4 (16) is treated as unparsed, and bits 0 to 3
                    // are not inspected. For 0xA0 (160), trial mode and minimum hours are set and
                    // continuous hours is clear.
                    case DeviceStatusProperties.AutoTrial_Status:
                        byte autoTrialStatus = eventEnumerator.TryGetNext();

                        bool isInAutoTrialMode = (autoTrialStatus & 128) != 0;
                        // The dictionary gets "1" or "0", while the raw event gets the bool text
                        // "True" or "False", so the two collections differ in format for these
                        // three flags.
                        deviceStatus.Add(DevicePropertyNames.IsInAutoTrialMode, isInAutoTrialMode ? "1" : "0");
                        rawEvents.Data.Add("IsInAutoTrialMode", isInAutoTrialMode.ToString());

                        bool continuousTherapyHoursAchieved = (autoTrialStatus & 64) != 0;
                        deviceStatus.Add(DevicePropertyNames.ContinuousTherapyHoursAchieved, continuousTherapyHoursAchieved ? "1" : "0");
                        rawEvents.Data.Add("ContinuousTherapyHoursAchieved", continuousTherapyHoursAchieved.ToString());

                        bool minimumTherapyHoursAchieved = (autoTrialStatus & 32) != 0;
                        deviceStatus.Add(DevicePropertyNames.MinimumTherapyHoursAchieved, minimumTherapyHoursAchieved ? "1" : "0");
                        rawEvents.Data.Add("MinimumTherapyHoursAchieved", minimumTherapyHoursAchieved.ToString());

                        // A set bit 4 only flags unparsed data; it neither stops decoding nor
                        // moves the enumerator.
                        bool autoTrialStatusRfu = (autoTrialStatus & 16) != 0;
                        if (autoTrialStatusRfu == true)
                        {
                            hasUnParsedData = true;
                            rawEvents.Data.Add("AutoTrialStatus", "Has Uparsed Data");
                        }

                        // This surplus check is separate from the bit test above, so both can set
                        // the flag and add their own raw event entries.
                        if (numberOfBytesLeftForProprty > 1)
                        {
                            eventEnumerator.TryMove(numberOfBytesLeftForProprty - 1);
                            hasUnParsedData = true;
                            rawEvents.Data.Add("AutoTrial_Status", "Has Unparsed data");
                        }
                        break;
                    // Four-byte unsigned value, reached by stepping onto the first value byte as
                    // in the trial days case. The raw number is stored as decimal text with no
                    // further conversion.
                    case DeviceStatusProperties.BiLevel_Trial_Expiration:
                        eventEnumerator.TryMoveNext();

                        uint bileveltrialexpiration = byteManipulator.TryFourByte(eventEnumerator);
                        deviceStatusPropertyValueString = bileveltrialexpiration.ToString();
                        deviceStatus.Add(DevicePropertyNames.BiLevelTrialExpiration, deviceStatusPropertyValueString);
                        rawEvents.Data.Add("BiLevelTrialExpiration", deviceStatusPropertyValueString);

                        // Any bytes beyond the four read are skipped, so a declared length of 5
                        // skips 1.
                        if (numberOfBytesLeftForProprty > 4)
                        {
                            eventEnumerator.TryMove(numberOfBytesLeftForProprty - 4);
                            hasUnParsedData = true;
                            rawEvents.Data.Add("BiLevelTrialExpiration", "Has Unparsed data");
                        }
                        break;
                    // Unknown tags are skipped whole by their declared length. They add nothing to
                    // either collection and only set the unparsed flag.
                    default:
                        hasUnParsedData = true;
                        eventEnumerator.TryMove(numberOfBytesLeftForProprty);
                        break;
                }
            }

            // The payload is built only after the loop, so it holds every decoded property. An
            // empty stream yields an empty dictionary, and hasUnParsedData stays false.
            payload = new UDFvNDeviceStatusGetConfigResponse();
            payload.DeviceStatus = deviceStatus;
        }
    }
}
