/*
 * Decodes a prescription packet from a byte stream into a set of named string settings.
 * ParsePrescriptionPacket loops over the enumerator, treats each byte it lands on as a setting ID,
 * and hands that ID to the abstract ParseSetting. The per-setting readers in this class each
 * consume a size byte and then their payload, and record decoded values through AddSetting.
 * Leftover flag bits and surplus bytes go to two helpers that store hex text under "Unparsed Data"
 * keys and log a warning. Once the loop ends, the settings become the session's prescription, the
 * summary builder gets the session's mode and variant, and the subclass's ValidateSettings runs
 * last.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Encore.Logger;
using CalveLin.TherapyDataContainers;
using CalveLin.TherapyDataContainers.DataParsing.Common;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyDataContainers.PTD.Events;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv3.Parsers
{
    /// <summary>
    /// Holds the parsing shared by the UDFv3 prescription parsers; subclasses supply setting
    /// dispatch, mode mapping, the variant and pressure readers, and validation.
    /// </summary>
    abstract class BaseUDFV3PrescriptionParser
    {
        /// <summary>
        /// Called once, at the very end of ParsePrescriptionPacket, with the completed event.
        /// </summary>
        internal abstract void ValidateSettings(RawEvent rawEvent);

        /// <summary>
        /// Builds a "Prescription" event from the bytes left in the enumerator.
        /// RxMayHaveUnparsedUDF is reset to false and then passed by ref into each ParseSetting
        /// call, so its final value is whatever those calls left in it.
        /// </summary>
        internal virtual RawEvent ParsePrescriptionPacket(TherapySession session, DataEnumerator eventEnumerator,
            BaseUDFV3SummaryBuilder summaryBuilder, out bool RxMayHaveUnparsedUDF)
        {
            RawEvent rxEvent = new RawEvent("Prescription");

            // Both IDs start at -1 so the first ParseSetting call sees no previous setting; each
            // call's return value becomes the lastSettingID for the next call.
            int lastSettingID = -1;
            int currentSettingID = -1;
            RxMayHaveUnparsedUDF = false;
            // Each MoveNext must land on a setting ID, so the setting's handler has to consume
            // exactly its size byte and payload; otherwise the next iteration reads a payload byte
            // as an ID.
            while (eventEnumerator.MoveNext())
            {
                currentSettingID = eventEnumerator.CurrentByte;
                // isSetConfig is passed as false here, so ramp time is range-checked and the
                // write-only settings log their "reported back" warnings.
                lastSettingID = ParseSetting(session, eventEnumerator, summaryBuilder, ref RxMayHaveUnparsedUDF,
                    rxEvent, currentSettingID, false, lastSettingID);
            }

            // Stored as "True" or "False" through the culture-invariant bool formatting, and added
            // after the loop so it reflects every setting parsed.
            rxEvent.Data.Add("RxHasUnParsedData", RxMayHaveUnparsedUDF.ToString(CultureInfo.InvariantCulture));

            // The summary builder is optional; when present it reads the mode and variant from the
            // session, which ParseSetting is expected to have set during the loop.
            if (summaryBuilder != null)
            {
                summaryBuilder.SetMode(session.TherapyMode);
                summaryBuilder.SetVariant(session.TherapyModeVariant);
            }

            if (session != null)
            {
                session.Prescription = rxEvent.Data;
            }

            // Validation runs after the session already holds the prescription, so a throw here
            // leaves the parsed settings attached to the session.
            this.ValidateSettings(rxEvent);
            return rxEvent;
        }

        internal abstract int ParseSetting(TherapySession session, DataEnumerator eventEnumerator,
            BaseUDFV3SummaryBuilder summaryBuilder,
            ref bool RxMayHaveUnparsedUDF, RawEvent ev, int settingID, bool isSetConfig, int lastSettingID);

        /// <summary>
        /// Reads a size byte and one mode byte, maps the mode through the subclass's MapTherapyMode
        /// and stores the enum name under "Therapy Mode". A size of 0 still consumes one mode byte.
        /// </summary>
        internal virtual void ParseTherapyModeSetting(DataEnumerator eventEnumerator, int settingID,
            Dictionary<string, string> settings,
            out TherapyModes therapyMode, out bool hasPossiblyValidUnparsableData)
        {
            therapyMode = TherapyModes.Unknown;
            hasPossiblyValidUnparsableData = false;

            byte dataSize = eventEnumerator.TryGetNext();
            byte therapyModeRaw = eventEnumerator.TryGetNext();
            therapyMode = MapTherapyMode(therapyModeRaw);
            AddSetting(settings, "Therapy Mode", therapyMode.ToString());

            // Example: a size of 3 means two bytes follow the mode byte; they are read, stored as
            // hex and the out flag is set.
            if (dataSize > 1)
            {
                HandleUnparsedExtraBytesInSetting(eventEnumerator, settingID, settings, "Therapy Mode", dataSize, 1);
                hasPossiblyValidUnparsableData = true;
            }
        }

        internal abstract TherapyModes MapTherapyMode(byte therapyModeRaw);

        internal abstract void ParseTherapyModeVariant(DataEnumerator eventEnumerator, int settingID,
            Dictionary<string, string> settings,
            out TherapyModeVariantFlags variant, out bool hasUnparsedData);

        /// <summary>
        /// Reads a size byte and two payload bytes. The top three bits of the first byte select the
        /// humidification method, and the method decides which level bits are read. Bit 1 of either
        /// byte marks that byte as holding data that is stored raw.
        /// </summary>
        internal virtual void ParseHumidifierStatus(DataEnumerator eventEnumerator, int settingID,
            Dictionary<string, string> settings,
            bool isSetConfig, List<SettingsChangeEvent> settingChangeEvents, out bool hasPossiblyValidUnparsableData)
        {
            hasPossiblyValidUnparsableData = false;

            byte dataSize = eventEnumerator.TryGetNext();

            // Only logs; parsing continues so the read stays aligned with the payload.
            if (isSetConfig)
            {
                Log.LogWarn("Humidifier Status SettingID should be read only.", this.GetType());
            }

            byte b1 = eventEnumerator.TryGetNext();
            byte b2 = eventEnumerator.TryGetNext();
            // Shifting the byte right by 5 gives 0–7. Example: b1 = 0x6C gives 3.
            int humidifierStatus = b1 >> 5;

            HumidificationMethod humidificationStatus = HumidificationMethod.Undefined;
            // Any value not defined in HumidificationMethod stays Undefined, and the branches
            // below then add no level keys.
            if (Enum.IsDefined(typeof(HumidificationMethod), humidifierStatus))
            {
                humidificationStatus = (HumidificationMethod) Enum.ToObject(typeof(HumidificationMethod), humidifierStatus);
            }
            AddSetting(settings, "Humidification Status", humidificationStatus.ToString());

            int setting;
            // Classic and None read a 3-bit level from bits 2–4 of b1. Example: 0x6C >> 2 = 27, 27
            // & 7 = 3. AdvancedHeated reads both levels from b2 instead.
            if (humidificationStatus == HumidificationMethod.Classic ||
                humidificationStatus == HumidificationMethod.None)
            {
                setting = (b1 >> 2) & 7;
                AddSetting(settings, "HumidifierSetting", setting.ToString(CultureInfo.InvariantCulture));
            }
            else if (humidificationStatus == HumidificationMethod.AdvancedHeated)
            {
                // Example: b2 = 0xB4 gives 180 >> 5 = 5 for the heated tube, and 180 >> 2 = 45, 45
                // & 7 = 5 for humidity. This key is also written by ParseHeatedTubeTempControl, so
                // both in one dictionary throw a duplicate.
                int heatedTube = (b2 >> 5) & 7;
                AddSetting(settings, "HeatedTubeSetting", heatedTube.ToString(CultureInfo.InvariantCulture));
                int humidityLevel = (b2 >> 2) & 7;
                AddSetting(settings, "HumidityLevelSetting", humidityLevel.ToString(CultureInfo.InvariantCulture));
            }

            bool humidifierError = Convert.ToBoolean(b1 & 0x2);
            if (humidifierError)
            {
                hasPossiblyValidUnparsableData = true;
                // The whole first byte is recorded under byte index 0, so this key cannot collide
                // with the b2 entry below.
                HandleUnparsedDataInByte(b1, settingID, settings, "HumidifierStatus", 0);
            }

            bool iTubeOvertempError = Convert.ToBoolean(b2 & 0x2);
            if (iTubeOvertempError)
            {
                hasPossiblyValidUnparsableData = true;
                HandleUnparsedDataInByte(b2, settingID, settings, "HumidifierStatus", 1);
            }

            // Any size other than 2 goes to the helper. For a size of 1 the count is -1, no byte
            // is read, and an empty value is stored, although both payload bytes were already
            // consumed.
            if (dataSize != 2)
            {
                HandleUnparsedExtraBytesInSetting(eventEnumerator, settingID, settings, "HumidifierStatus", dataSize, 2);
                hasPossiblyValidUnparsableData = true;
            }
        }

        /// <summary>
        /// Bit 7 picks Auto or Fixed ramp; bit 6, when set, causes the whole byte to be stored raw
        /// as unparsed data.
        /// </summary>
        internal virtual void ParseRampType(DataEnumerator eventEnumerator, int settingID,
            Dictionary<string, string> settings,
            bool isSetConfig, List<SettingsChangeEvent> settingChangeEvents, out bool hasPossiblyValidUnparsableData)
        {
            hasPossiblyValidUnparsableData = false;

            byte dataSize = eventEnumerator.TryGetNext();

            byte b = eventEnumerator.TryGetNext();
            // b >> 7 is 0 or 1, and Convert.ToBoolean treats any non-zero int as true.
            bool isAutoRampEnabled = Convert.ToBoolean(b >> 7);
            if (isAutoRampEnabled)
            {
                AddSetting(settings, "RampType", "Auto Ramp");
            }
            else
            {
                AddSetting(settings, "RampType", "Fixed Ramp");
            }

            bool bypassRampAlgo = Convert.ToBoolean((b & 0x40) >> 6);
            if (bypassRampAlgo)
            {
                hasPossiblyValidUnparsableData = true;
                HandleUnparsedDataInByte(b, settingID, settings, "RampType", 0);
            }

            if (dataSize != 1)
            {
                HandleUnparsedExtraBytesInSetting(eventEnumerator, settingID, settings, "RampType", dataSize, 1);
                hasPossiblyValidUnparsableData = true;
            }
        }

        /// <summary>
        /// Stores the ramp time, with 0 shown as "Disabled". On the prescription path, values above
        /// 45 or not a multiple of 5 throw after the value has already been added.
        /// </summary>
        internal virtual void ParseRampDuration(DataEnumerator eventEnumerator, int settingID,
            Dictionary<string, string> settings,
            bool isSetConfig, List<SettingsChangeEvent> settingChangeEvents, out bool hasPossiblyValidUnparsableData)
        {
            hasPossiblyValidUnparsableData = false;

            byte dataSize = eventEnumerator.TryGetNext();
            uint b = eventEnumerator.TryGetNext();
            AddSetting(settings, "Ramp Time", b == 0 ? "Disabled" : b.ToString(CultureInfo.InvariantCulture));

            if (!isSetConfig)
            {
                // Integer division checks the multiple of 5. Example: 22 / 5 * 5 = 20, which
                // differs from 22, so it throws; 20 passes; 50 fails the upper bound.
                if ((b > 45) || (b/5)*5 != b)
                {
                    throw new UdfException("Bad Ramp Time Rx value", UDFParserErrorType.BadRampRxValue, b);
                }
            }

            if (dataSize != 1)
            {
                HandleUnparsedExtraBytesInSetting(eventEnumerator, settingID, settings, "Ramp Time", dataSize, 1);
                hasPossiblyValidUnparsableData = true;
            }
        }

        /// <summary>
        /// The raw byte counts eighths and is rounded to one decimal. Example: 36 gives 4.5 and 33
        /// gives 4.125, which rounds to 4.1. A raw 0 is stored as "Disabled".
        /// </summary>
        internal virtual void ParseRampPressure(DataEnumerator eventEnumerator, int settingID,
            Dictionary<string, string> settings,
            bool isSetConfig, List<SettingsChangeEvent> settingChangeEvents, out bool hasPossiblyValidUnparsableData)
        {
            hasPossiblyValidUnparsableData = false;

            byte dataSize = eventEnumerator.TryGetNext();

            byte b = eventEnumerator.TryGetNext();
            float pressure = (float) Math.Round(b*0.125f, 1);
            AddSetting(settings, "Ramp Start Pressure",
                pressure == 0 ? "Disabled" : pressure.ToString(CultureInfo.InvariantCulture));

            if (dataSize != 1)
            {
                HandleUnparsedExtraBytesInSetting(eventEnumerator, settingID, settings, "Ramp Start Pressure", dataSize,
                    1);
                hasPossiblyValidUnparsableData = true;
            }
        }

        /// <summary>
        /// Bit 7 gives the lock state as "True" or "False"; bit 6 marks the byte as holding data
        /// that is stored raw.
        /// </summary>
        internal virtual void ParseComfortFeatureLock(DataEnumerator eventEnumerator, int settingID,
            Dictionary<string, string> settings,
            bool isSetConfig, List<SettingsChangeEvent> settingChangeEvents, out bool hasPossiblyValidUnparsableData)
        {
            hasPossiblyValidUnparsableData = false;

            byte dataSize = eventEnumerator.TryGetNext();

            byte b = eventEnumerator.TryGetNext();
            bool locked = !((b & 0x80) == 0);
            if (locked)
            {
                AddSetting(settings, "Comfort Feature Locked", "True");
            }
            else
            {
                AddSetting(settings, "Comfort Feature Locked", "False");
            }

            bool unparsedData = Convert.ToBoolean((b & 0x40) >> 6);
            if (unparsedData)
            {
                hasPossiblyValidUnparsableData = true;
                HandleUnparsedDataInByte(b, settingID, settings, "Comfort Feature Locked", 0);
            }

            if (dataSize != 1)
            {
                HandleUnparsedExtraBytesInSetting(eventEnumerator, settingID, settings, "Comfort Feature Locked", dataSize,
                    1);
                hasPossiblyValidUnparsableData = true;
            }
        }

        /// <summary>
        /// Accepted on both paths, but logs a warning when seen outside a set-config, that is, in a
        /// reported prescription.
        /// </summary>
        internal virtual void ParseHeatedTubeTempControl(DataEnumerator eventEnumerator, int settingID,
            Dictionary<string, string> settings,
            bool isSetConfig, List<SettingsChangeEvent> settingChangeEvents, out bool hasPossiblyValidUnparsableData)
        {
            hasPossiblyValidUnparsableData = false;

            byte dataSize = eventEnumerator.TryGetNext();

            if (!isSetConfig)
            {
                Log.LogWarn("Heated Tube Temp Control SettingID reported back and should be write only.", this.GetType());
            }

            byte b = eventEnumerator.TryGetNext();
            // The top three bits give a level of 0–7. Bit 4 (0x10), not bit 6, is the flag here.
            int htControl = b >> 5;
            AddSetting(settings, "HeatedTubeSetting", htControl.ToString(CultureInfo.InvariantCulture));

            bool htError = Convert.ToBoolean(b & 0x10);
            if (htError)
            {
                hasPossiblyValidUnparsableData = true;
                HandleUnparsedDataInByte(b, settingID, settings, "HeatedTubeTempControl", 0);
            }

            if (dataSize != 1)
            {
                HandleUnparsedExtraBytesInSetting(eventEnumerator, settingID, settings, "HeatedTubeTempControl",
                    dataSize, 1);
                hasPossiblyValidUnparsableData = true;
            }
        }

        /// <summary>
        /// Same layout as the heated tube control: a 3-bit level in bits 5–7 and the raw-data flag
        /// in bit 4, stored under "Humidifier Control".
        /// </summary>
        internal virtual void ParseHumidifierControl(DataEnumerator eventEnumerator, int settingID,
            Dictionary<string, string> settings,
            bool isSetConfig, List<SettingsChangeEvent> settingChangeEvents, out bool hasPossiblyValidUnparsableData)
        {
            hasPossiblyValidUnparsableData = false;

            byte dataSize = eventEnumerator.TryGetNext();

            if (!isSetConfig)
            {
                Log.LogWarn("Heated Tube humidity level Control SettingID reported back and should be write only.",
                    this.GetType());
            }

            byte b = eventEnumerator.TryGetNext();
            int humLevel = b >> 5;
            AddSetting(settings, "Humidifier Control", humLevel.ToString(CultureInfo.InvariantCulture));

            bool htError = Convert.ToBoolean(b & 0x10);
            if (htError)
            {
                hasPossiblyValidUnparsableData = true;
                HandleUnparsedDataInByte(b, settingID, settings, "HumidifierControl", 0);
            }

            if (dataSize != 1)
            {
                hasPossiblyValidUnparsableData = true;
                HandleUnparsedExtraBytesInSetting(eventEnumerator, settingID, settings, "HumidifierControl", dataSize, 1);
            }
        }

        /// <summary>
        /// Bit 7 chooses between the two mode names written below: 0 gives "Classic" and 1 gives
        /// the other. Bit 6 flags the byte for raw storage.
        /// </summary>
        internal virtual void ParseHumidificationModeControl(DataEnumerator eventEnumerator, int settingID,
            Dictionary<string, string> settings,
            bool isSetConfig, List<SettingsChangeEvent> settingChangeEvents, out bool hasPossiblyValidUnparsableData)
        {
            hasPossiblyValidUnparsableData = false;

            byte dataSize = eventEnumerator.TryGetNext();

            if (!isSetConfig)
            {
                Log.LogWarn(
                    "Adaptive / Fixed Humidification Mode Control SettingID reported back and should be write only.",
                    this.GetType());
            }

            byte b = eventEnumerator.TryGetNext();
            int humMode = b >> 7;
            AddSetting(settings, "HumidifierMode", humMode == 0 ? "Classic" : "SystemOne");

            bool unparsedData = Convert.ToBoolean((b & 0x40) >> 6);
            if (unparsedData)
            {
                hasPossiblyValidUnparsableData = true;
                HandleUnparsedDataInByte(b, settingID, settings, "HumidificationModeControl", 0);
            }

            if (dataSize != 1)
            {
                hasPossiblyValidUnparsableData = true;
                HandleUnparsedExtraBytesInSetting(eventEnumerator, settingID, settings, "HumidificationModeControl",
                    dataSize, 1);
            }
        }

        /// <summary>
        /// Bit 7 is stored as "True" or "False" through bool.ToString; bit 6 flags the byte for raw
        /// storage.
        /// </summary>
        internal virtual void ParseViewOptionalScreens(DataEnumerator eventEnumerator, int settingID,
            Dictionary<string, string> settings,
            bool isSetConfig, List<SettingsChangeEvent> settingChangeEvents, out bool hasPossiblyValidUnparsableData)
        {
            hasPossiblyValidUnparsableData = false;

            byte dataSize = eventEnumerator.TryGetNext();

            byte b = eventEnumerator.TryGetNext();
            bool userViewOptionalScreens = Convert.ToBoolean((b) >> 7);
            AddSetting(settings, "Allow User View Optional Screens", userViewOptionalScreens.ToString());

            bool unparsedData = Convert.ToBoolean((b & 0x40) >> 6);
            if (unparsedData)
            {
                hasPossiblyValidUnparsableData = true;
                HandleUnparsedDataInByte(b, settingID, settings, "Allow User View Optional Screens", 0);
            }

            if (dataSize != 1)
            {
                hasPossiblyValidUnparsableData = true;
                HandleUnparsedExtraBytesInSetting(eventEnumerator, settingID, settings, "Allow User View Optional Screens",
                    dataSize, 1);
            }
        }

        /// <summary>
        /// Bit 7 is stored as "Enable" or "Disable"; bit 6 flags the byte for raw storage.
        /// </summary>
        internal virtual void ParseAutoOn(DataEnumerator eventEnumerator, int settingID,
            Dictionary<string, string> settings,
            bool isSetConfig, List<SettingsChangeEvent> settingChangeEvents, out bool hasPossiblyValidUnparsableData)
        {
            hasPossiblyValidUnparsableData = false;

            byte dataSize = eventEnumerator.TryGetNext();

            byte b = eventEnumerator.TryGetNext();
            bool autoOn = Convert.ToBoolean((b) >> 7);
            AddSetting(settings, "Auto On", autoOn ? "Enable" : "Disable");

            bool unparsedData = Convert.ToBoolean((b & 0x40) >> 6);
            if (unparsedData)
            {
                hasPossiblyValidUnparsableData = true;
                HandleUnparsedDataInByte(b, settingID, settings, "Auto On", 0);
            }

            if (dataSize != 1)
            {
                hasPossiblyValidUnparsableData = true;
                HandleUnparsedExtraBytesInSetting(eventEnumerator, settingID, settings, "Auto On", dataSize, 1);
            }
        }

        /// <summary>
        /// Unlike the other readers, settingChangeEvents is an out parameter here; it is given a
        /// new empty list and nothing is added to it.
        /// </summary>
        internal virtual void ParseAutoOff(DataEnumerator eventEnumerator, int settingID,
            Dictionary<string, string> settings, bool isSetConfig, out List<SettingsChangeEvent> settingChangeEvents,
            out bool hasPossiblyValidUnparsableData)
        {
            hasPossiblyValidUnparsableData = false;
            settingChangeEvents = new List<SettingsChangeEvent>();

            byte dataSize = eventEnumerator.TryGetNext();

            byte b = eventEnumerator.TryGetNext();
            bool autoOff = Convert.ToBoolean((b) >> 7);
            AddSetting(settings, "Auto Off", autoOff ? "Enable" : "Disable");

            bool unparsedData = Convert.ToBoolean((b & 0x40) >> 6);
            if (unparsedData)
            {
                hasPossiblyValidUnparsableData = true;
                HandleUnparsedDataInByte(b, settingID, settings, "Auto Off", 0);
            }

            if (dataSize != 1)
            {
                hasPossiblyValidUnparsableData = true;
                HandleUnparsedExtraBytesInSetting(eventEnumerator, settingID, settings, "Auto Off", dataSize, 1);
            }
        }

        /// <summary>
        /// Subclasses decode one pressure value into a change event of the given type.
        /// </summary>
        internal abstract SettingsChangeEvent ParseSinglePressureSetting(DataEnumerator eventEnumerator,
            SettingsChangeEventType pressureType, bool isSetConfig);

        /// <summary>
        /// Bit 7 is stored as "True" or "False"; bit 6 flags the byte for raw storage.
        /// </summary>
        internal virtual void ParseMaskResistanceLock(DataEnumerator eventEnumerator, int settingID,
            Dictionary<string, string> settings,
            bool isSetConfig, List<SettingsChangeEvent> settingChangeEvents, out bool hasPossiblyValidUnparsableData)
        {
            hasPossiblyValidUnparsableData = false;

            byte dataSize = eventEnumerator.TryGetNext();
            byte b = eventEnumerator.TryGetNext();
            bool setting = Convert.ToBoolean((b) >> 7);
            AddSetting(settings, "Lock Mask Resistance Setting", setting.ToString());

            bool unparsedData = Convert.ToBoolean((b & 0x40) >> 6);
            if (unparsedData)
            {
                hasPossiblyValidUnparsableData = true;
                HandleUnparsedDataInByte(b, settingID, settings, "Lock Mask Resistance Setting", 0);
            }

            if (dataSize != 1)
            {
                HandleUnparsedExtraBytesInSetting(eventEnumerator, settingID, settings, "Lock Mask Resistance Setting", dataSize, 1);
                hasPossiblyValidUnparsableData = true;
            }
        }

        /// <summary>
        /// The low six bits hold the value, and the top bit, not bit 6, flags raw data. Example:
        /// 0x83 gives setting 3 and a raw entry of "0x83". Bit 6 is ignored.
        /// </summary>
        internal virtual void ParseMaskResistanceSetting(DataEnumerator eventEnumerator, int settingID,
            Dictionary<string, string> settings,
            bool isSetConfig, List<SettingsChangeEvent> settingChangeEvents, out bool hasPossiblyValidUnparsableData)
        {
            hasPossiblyValidUnparsableData = false;

            byte dataSize = eventEnumerator.TryGetNext();
            byte b = eventEnumerator.TryGetNext();
            int setting = b & 63;
            AddSetting(settings, "Mask Resistance Setting", setting.ToString(CultureInfo.InvariantCulture));

            // This check runs on both the set-config and prescription paths, after the value was
            // already added.
            if (setting > 5)
            {
                throw new UdfException("Bad Mask Resistance Setting in Rx", UDFParserErrorType.BadMaskResistanceValue,
                    setting);
            }

            bool unparsedData = Convert.ToBoolean((b & 0x80) >> 7);
            if (unparsedData)
            {
                hasPossiblyValidUnparsableData = true;
                HandleUnparsedDataInByte(b, settingID, settings, "Mask Resistance Setting", 0);
            }

            if (dataSize != 1)
            {
                HandleUnparsedExtraBytesInSetting(eventEnumerator, settingID, settings, "Mask Resistance Setting", dataSize, 1);
                hasPossiblyValidUnparsableData = true;
            }
        }

        /// <summary>
        /// Bit 7 is stored as "True" or "False"; bit 6 flags the byte for raw storage.
        /// </summary>
        internal virtual void ParseTubeTypeLock(DataEnumerator eventEnumerator, int settingID,
            Dictionary<string, string> settings,
            bool isSetConfig, List<SettingsChangeEvent> settingChangeEvents, out bool hasPossiblyValidUnparsableData)
        {
            hasPossiblyValidUnparsableData = false;

            byte dataSize = eventEnumerator.TryGetNext();
            byte b = eventEnumerator.TryGetNext();
            bool setting = Convert.ToBoolean((b) >> 7);
            AddSetting(settings, "Lock Tubing Type", setting.ToString());

            bool unparsedData = Convert.ToBoolean((b & 0x40) >> 6);
            if (unparsedData)
            {
                hasPossiblyValidUnparsableData = true;
                HandleUnparsedDataInByte(b, settingID, settings, "Lock Tubing Type", 0);
            }

            if (dataSize != 1)
            {
                hasPossiblyValidUnparsableData = true;
                HandleUnparsedExtraBytesInSetting(eventEnumerator, settingID, settings, "Lock Tubing Type", dataSize, 1);
            }
        }

        /// <summary>
        /// The low six bits select 0, 1 or 2; any other value becomes "Undefined" rather than
        /// throwing. The top bit flags raw data.
        /// </summary>
        internal virtual void ParseTubeTypeSetting(DataEnumerator eventEnumerator, int settingID,
            Dictionary<string, string> settings,
            bool isSetConfig, List<SettingsChangeEvent> settingChangeEvents, out bool hasPossiblyValidUnparsableData)
        {
            hasPossiblyValidUnparsableData = false;

            byte dataSize = eventEnumerator.TryGetNext();
            byte b = eventEnumerator.TryGetNext();
            int setting = b & 63;
            switch (setting)
            {
                case 0:
                    AddSetting(settings, "Tube Type Setting", "22mm");
                    break;
                case 1:
                    AddSetting(settings, "Tube Type Setting", "15mm");
                    break;
                case 2:
                    AddSetting(settings, "Tube Type Setting", "15mm HT");
                    break;
                default:
                    AddSetting(settings, "Tube Type Setting", "Undefined");
                    break;
            }

            bool unparsedData = Convert.ToBoolean((b & 0x80) >> 7);
            if (unparsedData)
            {
                hasPossiblyValidUnparsableData = true;
                HandleUnparsedDataInByte(b, settingID, settings, "Tube Type Setting", 0);
            }

            if (dataSize != 1)
            {
                HandleUnparsedExtraBytesInSetting(eventEnumerator, settingID, settings, "Tube Type Setting", dataSize, 1);
                hasPossiblyValidUnparsableData = true;
            }
        }

        /// <summary>
        /// Reads settingSize minus expectedSettingSize more bytes and concatenates them as "0xNN"
        /// with no separator. Example: size 3, expected 1, bytes 0x0A and 0xFF give "0x0A0xFF". The
        /// key uses rxDesc, so a second call with the same description throws a duplicate.
        /// </summary>
        protected static void HandleUnparsedExtraBytesInSetting(DataEnumerator eventEnumerator, int settingID,
            Dictionary<string, string> settings,
            string rxDesc,
            int settingSize, int expectedSettingSize)
        {
            int unParsedBytes = settingSize - expectedSettingSize;
            StringBuilder sb = new StringBuilder();
            // A zero or negative count reads nothing and stores an empty string.
            for (int i = 0; i < unParsedBytes; ++i)
            {
                byte unparsedByte = eventEnumerator.TryGetNext();
                sb.Append("0x" + unparsedByte.ToString("X2"));
            }
            AddSetting(settings, string.Format("Unparsed Data For {0}", rxDesc), sb.ToString());
            Log.LogWarn(
                string.Format("Unparsed Data for {0} ID {1} size. Expected {2} Actual {3}", rxDesc, settingID,
                    expectedSettingSize, settingSize.ToString(CultureInfo.InvariantCulture)),
                typeof(BaseUDFV3PrescriptionParser));
        }

        /// <summary>
        /// Stores the whole byte as hex under a key built from the setting ID and byte index;
        /// rxDesc appears only in the log. Example: ID 12, index 1, data 0x42 gives the key
        /// "Unparsed Data for 12 in byte 1" with the value "0x42".
        /// </summary>
        protected static void HandleUnparsedDataInByte(byte data, int settingID, Dictionary<string, string> settings,
            string rxDesc,
            int bytenum)
        {
            AddSetting(settings, string.Format("Unparsed Data for {0} in byte {1}", settingID, bytenum),
                "0x" + data.ToString("X2"));
            Log.LogWarn(
                string.Format("{0} SettingID {1} has more data than we can parse.", rxDesc,
                    settingID.ToString(CultureInfo.InvariantCulture)),
                typeof(BaseUDFV3PrescriptionParser));
        }

        /// <summary>
        /// Every reader writes through here, so a repeated key throws a MalformedPrescriptionData
        /// UdfException and the first value is kept.
        /// </summary>
        protected static void AddSetting(Dictionary<string, string> settings, string settingKey, string settingValue)
        {
            if (settings.ContainsKey(settingKey))
            {
                throw new UdfException(
                    string.Format("Malformed Prescription Duplicate Setting: {0}, Value: {1}", settingKey, settingValue),
                    UDFParserErrorType.MalformedPrescriptionData);
            }
            else
            {
                settings.Add(settingKey, settingValue);
            }
        }
    }
}
