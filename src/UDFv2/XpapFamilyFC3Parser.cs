/*
 * Decodes the payloads of UDFv2 SetConfig request, GetConfig request and GetConfig response
 * packets for one device family into name/value strings, which are attached to the packet as
 * RawEvent entries. Each public entry point builds a DataEnumerator over the packet's payload and
 * reads bytes strictly in sequence. The private helpers all share that one enumerator, so the
 * order in which they are called is the byte layout, and each helper must consume exactly the
 * bytes of its own field. Prescription fields are checked against range constants and rejected
 * with a UdfException that carries a field-specific error type. The GetConfig response path also
 * fills a DevicePropertyNames dictionary and adds it, or a NAK payload, to the caller's
 * UDFDownload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CalveLin.TherapyDataContainers.DataParsing.UDF;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2;
using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
using CalveLin.TherapyDataContainers.DataParsing.Common;
using CalveLin.TherapyDataContainers.Base;
using CalveLin.TherapyParsing.UDF;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv2
{
    /// <summary>
    /// Holds no state besides constants; all decoding position lives in the DataEnumerator that
    /// each entry point creates.
    /// </summary>
    public static class XpapFamilyFC3Parser
    {
        /// <summary>
        /// Pressures travel as one unsigned byte in tenths of cmH2O, so code 125 × 0.1 gives 12.5.
        /// The range constants below are compared with the raw code, not with the scaled value.
        /// </summary>
        private const Single PRESSURE_SCALE = 0.1f;

        private const Int32 MIN_CPAP_PRESSURE = 40;  // 4.0 cmH2O
        private const Int32 MAX_CPAP_PRESSURE = 200; // 20.0 cmH2O

        private const Int32 MIN_BIPAP_PRESSURE = 40;  // 4.0 cmH2O
        private const Int32 MAX_BIPAP_PRESSURE = 250; // 25.0 cmH2O

        private const Int32 MIN_PRESSURE_SUPPORT = 30; // 3.0 cmH2O
        private const Int32 MAX_PRESSURE_SUPPORT = 80; // 8.0 cmH2O

        /// <summary>
        /// Reads the parameter id byte first and then decodes the rest of the payload only for
        /// PrescriptionSettings. Five other ids are accepted without reading their payload and
        /// without producing an event. Any other id reaches the default branch and throws.
        /// </summary>
        public static void ParseSetConfigRequestPacket(UDFPacket udfPacket)
        {
            UDFv2SetConfigRequestPacket packet = udfPacket as UDFv2SetConfigRequestPacket;

            var dataEnum = new DataEnumerator(packet.RawUDFData,
                                               UDFv2SetConfigRequestPacket.PayloadStart,
                                               packet.PayloadLength);

            // The raw byte is stored on the packet before it is converted, so the packet holds it
            // whatever the conversion yields.
            packet.ConfigurationParameter = dataEnum.TryGetNext();

            XpapFC3ConfigurationParameters configParam = XpapFC3ConfigurationParameters.InvalidParameterNumber;
            ParsingSupport.ConvertIntToEnum(packet.ConfigurationParameter, "Invalid config parameter number",
                                                UDFParserErrorType.UDFParserErrorInvalidConfigParamId, out configParam);

            switch (configParam)
            {
                // The helpers below run in payload order and all write into the same Data
                // dictionary. Reordering them makes each one read another field's bytes. Because
                // Dictionary.Add throws on a repeated key, every helper must also use keys that no
                // other helper uses. For the five modes handled in ParsePressureSettings, the
                // block after the parameter id is 15 bytes: mode 1, pressures 3, ramp 2, seven
                // single-byte fields, and trial duration 2.
                case XpapFC3ConfigurationParameters.PrescriptionSettings:
                    {
                        var rawUDFParsedEvent = new RawEvent("PrescriptionSettings");
                        XpapFC3TherapyModeCodes therapyMode = ParseTherapyMode(dataEnum, rawUDFParsedEvent.Data);

                        ParsePressureSettings(therapyMode, dataEnum, rawUDFParsedEvent.Data);

                        ParseRampSettings(dataEnum, rawUDFParsedEvent.Data);

                        ParseComfortFeatureSettings(dataEnum, rawUDFParsedEvent.Data);

                        ParseHumidifierSetting(dataEnum, rawUDFParsedEvent.Data);

                        ParseResistanceSettings(dataEnum, rawUDFParsedEvent.Data);

                        ParseAltitudeSetting(dataEnum, rawUDFParsedEvent.Data);

                        ParseMiscEnableSettings(dataEnum, rawUDFParsedEvent.Data);

                        ParseTimeZoneOffsetSettings(dataEnum, rawUDFParsedEvent.Data);

                        ParseAutoIQDurationSettings(dataEnum, rawUDFParsedEvent.Data);

                        ParseBiLevelTrialDurationSettings(dataEnum, rawUDFParsedEvent.Data);

                        // The event is added only after every helper has returned, so a rejected
                        // field leaves no partial PrescriptionSettings event on the packet.
                        packet.RawEvents.Add(rawUDFParsedEvent);
                    }
                    break;
                // These ids are accepted here, but their payload bytes are not read and no
                // RawEvent is added.
                case XpapFC3ConfigurationParameters.RxReminderDays:
                case XpapFC3ConfigurationParameters.AlarmClockEnables:
                case XpapFC3ConfigurationParameters.PreTherapyScreenEnables:
                case XpapFC3ConfigurationParameters.PostTherapyScreenEnables:
                case XpapFC3ConfigurationParameters.UserCheckListEnables:
                    break;
                // Any other converted value ends here, including ids that are valid elsewhere such
                // as DeviceUsageParameters, which only the GetConfig response path decodes.
                default:
                    throw new UdfException("Invalid config parameter number",
                                              UDFParserErrorType.UDFParserErrorInvalidConfigParamId,
                                              configParam);
            }
        }

        #region Helper methods for UDF configuration parameters

        /// <summary>
        /// Reads the single mode byte and records the mode's enum name. It returns the mode so
        /// ParsePressureSettings knows which pressure fields, and how many bytes, follow.
        /// </summary>
        private static XpapFC3TherapyModeCodes ParseTherapyMode(DataEnumerator eventEnumerator, Dictionary<String, String> settings)
        {
            Byte therapyModeCode = eventEnumerator.TryGetNext();

            XpapFC3TherapyModeCodes therapyMode = XpapFC3TherapyModeCodes.InvalidTherapyModeCode;
            ParsingSupport.ConvertIntToEnum(therapyModeCode, "Bad Therapy Mode Rx value",
                                                UDFParserErrorType.UDFParserErrorBadTherapyModeRx, out therapyMode);

            settings.Add("TherapyMode", therapyMode.ToString());

            return therapyMode;       // UDF_PRDEVICECONFIG_THERAPY_MODE
        }


        /// <summary>
        /// Each handled mode consumes three bytes in total, padding included. CPAP reads one
        /// pressure and skips two, BiLevel and APAP read two and skip one, and AutoBiLevel and
        /// AutoIQ read three. Modes that reach default consume no bytes. Values are formatted with
        /// the invariant culture, so the decimal separator is always a dot, as in 12.5.
        /// </summary>
        private static void ParsePressureSettings(XpapFC3TherapyModeCodes therapyMode, DataEnumerator eventEnumerator, Dictionary<String, String> settings)
        {
            switch (therapyMode)
            {
                case XpapFC3TherapyModeCodes.CPAP:
                    settings.Add("CPAP Pressure",
                                    ParseSinglePressureSetting(eventEnumerator, XpapFC3RxPressureType.CPAP).ToString(CultureInfo.InvariantCulture));
                    // skip over padding for APAP- go to next setting
                    eventEnumerator.TryMove(2);
                    break;

                case XpapFC3TherapyModeCodes.BiLevel:
                    settings.Add("EPAP Pressure",
                                    ParseSinglePressureSetting(eventEnumerator, XpapFC3RxPressureType.EPAP).ToString(CultureInfo.InvariantCulture));
                    settings.Add("IPAP Pressure",
                                    ParseSinglePressureSetting(eventEnumerator, XpapFC3RxPressureType.IPAP).ToString(CultureInfo.InvariantCulture));
                    // skip over padding for APAP- go to next setting
                    eventEnumerator.TryMove(1);
                    break;

                case XpapFC3TherapyModeCodes.APAP:
                    // Both APAP bounds are validated with the CPAP range of codes 40 to 200, for
                    // example 60 and 150, which give 6.0 and 15.0.
                    settings.Add("Minimum Pressure",
                                    ParseSinglePressureSetting(eventEnumerator, XpapFC3RxPressureType.CPAP).ToString(CultureInfo.InvariantCulture));
                    settings.Add("Maximum Pressure",
                                    ParseSinglePressureSetting(eventEnumerator, XpapFC3RxPressureType.CPAP).ToString(CultureInfo.InvariantCulture));
                    // skip over padding before next setting
                    eventEnumerator.TryMove(1);
                    break;

                case XpapFC3TherapyModeCodes.AutoBiLevel:
                    settings.Add("Minimum EPAP Pressure",
                                    ParseSinglePressureSetting(eventEnumerator, XpapFC3RxPressureType.EPAP).ToString(CultureInfo.InvariantCulture));
                    settings.Add("Maximum IPAP Pressure",
                                    ParseSinglePressureSetting(eventEnumerator, XpapFC3RxPressureType.IPAP).ToString(CultureInfo.InvariantCulture));
                    // Maximum pressure support goes through the PSV case. That case accepts only
                    // code 30, which scales to 3.0, so a byte of 29 or 31 throws.
                    settings.Add("Maximum Pressure Support",
                                    ParseSinglePressureSetting(eventEnumerator, XpapFC3RxPressureType.PSV).ToString(CultureInfo.InvariantCulture));
                    break;

                case XpapFC3TherapyModeCodes.AutoIQ:
                    settings.Add("Auto-Trial Minimum Pressure",
                                    ParseSinglePressureSetting(eventEnumerator, XpapFC3RxPressureType.CPAP).ToString(CultureInfo.InvariantCulture));
                    settings.Add("Auto-Trial Maximum Pressure",
                                    ParseSinglePressureSetting(eventEnumerator, XpapFC3RxPressureType.CPAP).ToString(CultureInfo.InvariantCulture));
                    settings.Add("Auto-Check Pressure",
                                    ParseSinglePressureSetting(eventEnumerator, XpapFC3RxPressureType.AutoCheck).ToString(CultureInfo.InvariantCulture));
                    break;
                default:
                    // no settings related to therapy pressure
                    break;
            }
        }

        /// <summary>
        /// Reads one byte, scales it to cmH2O and validates the raw code according to the pressure
        /// type. The scaled value is returned and is also the value carried by any exception. For
        /// example, code 210 gives 21.0, which EPAP and IPAP accept (40 to 250) but CPAP rejects
        /// (40 to 200).
        /// </summary>
        private static Single ParseSinglePressureSetting(DataEnumerator eventEnumerator, XpapFC3RxPressureType pressureType)
        {
            Byte pressureCode = eventEnumerator.TryGetNext();
            // Rounding to one decimal absorbs the float error of multiplying by 0.1f, so a code
            // such as 3 formats as 0.3 rather than as a long fraction.
            Single pressure = (Single)Math.Round(pressureCode * PRESSURE_SCALE, 1);

            switch (pressureType)
            {
                case XpapFC3RxPressureType.CPAP:
                    if ((pressureCode < MIN_CPAP_PRESSURE) || (pressureCode > MAX_CPAP_PRESSURE))
                    { throw new UdfException("Bad CPAP Pressure Rx value", UDFParserErrorType.UDFParserErrorBadCpapPressureRx, pressure); }
                    break;
                case XpapFC3RxPressureType.IPAP:
                case XpapFC3RxPressureType.EPAP:
                    if ((pressureCode < MIN_BIPAP_PRESSURE) || (pressureCode > MAX_BIPAP_PRESSURE))
                    { throw new UdfException("Bad BiPAP Pressure Rx value", UDFParserErrorType.UDFParserErrorBadBiPressureRx, pressure); }
                    break;
                // Lower and upper bound are the same constant here, which is what limits the
                // accepted codes to exactly one.
                case XpapFC3RxPressureType.PSV:
                    // Only this particular value is supported. All other values are disabled.
                    if ((pressureCode < MIN_PRESSURE_SUPPORT) || (pressureCode > MIN_PRESSURE_SUPPORT))
                    { throw new UdfException("Bad Max Pressure Support Rx value", UDFParserErrorType.UDFParserErrorBadMpsRx, pressure); }
                    break;

                // A code of 0 skips the range check and is returned as 0. Any other code must lie
                // in the CPAP range, so 35 throws and 80 returns 8.0.
                case XpapFC3RxPressureType.AutoCheck:
                    if (pressureCode != 0) // code for Disable
                    {
                        // Only CPAP values are supported for now.
                        if ((pressureCode < MIN_CPAP_PRESSURE) || (pressureCode > MAX_CPAP_PRESSURE))
                        { throw new UdfException("Bad Auto-Check Pressure Rx value", UDFParserErrorType.UDFParserErrorBadCpapPressureRx, pressure); }
                    }
                    break;
            }
            return pressure;
        }

        /// <summary>
        /// Ramp always consumes two bytes: the ramp time, then either the start pressure or one
        /// skipped byte when the time is 0. The time is added to settings before it is validated.
        /// Integer division truncates, so (t / 5) * 5 equals t only for multiples of 5. For
        /// example, 15 passes, 17 gives 15 ≠ 17 and throws, and 50 exceeds 45 and throws.
        /// </summary>
        private static void ParseRampSettings(DataEnumerator eventEnumerator, Dictionary<String, String> settings)
        {
            UInt32 rampTime = eventEnumerator.TryGetNext();
            settings.Add("Ramp Time", (rampTime == 0) ? "Disabled" : rampTime.ToString(CultureInfo.InvariantCulture));
            // Only values between 0 and 45 minutes, in 5 minute increments, are allowed.
            if ((rampTime > 45) || ((rampTime / 5) * 5 != rampTime))
            { throw new UdfException("Bad Ramp Time Rx value", UDFParserErrorType.UDFParserErrorBadRampTimeRx, rampTime); }

            if (rampTime != 0)
            {
                // The start pressure has no range check. A code of 0 is stored as "Disabled", and
                // 50 is stored as "5" because a whole Single formats without a decimal part.
                UInt32 rampStartPressure = eventEnumerator.TryGetNext();
                Single pressure = (Single)Math.Round(rampStartPressure * PRESSURE_SCALE, 1);
                settings.Add("Ramp Start Pressure",
                                (rampStartPressure == 0) ? "Disabled" : pressure.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                // Skipping the unused pressure byte keeps the comfort byte at the same offset
                // whether ramp is enabled or not.
                eventEnumerator.TryMove(1);
            }
        }

        /// <summary>
        /// Unpacks one byte: bit 7 enabled, bit 6 locked, bits 5 to 3 type, and bits 2 to 0
        /// setting. When bit 7 is clear, only the enabled entry is added and the other bits are
        /// ignored. For example, 0xCA (1100 1010) gives enabled True, locked True, type 1 and
        /// setting 2.
        /// </summary>
        private static void ParseComfortFeatureSettings(DataEnumerator eventEnumerator, Dictionary<String, String> settings)
        {
            Byte comfortSettings = eventEnumerator.TryGetNext();

            bool comfortFeatureEnabled = ((comfortSettings & 0x80) != 0);
            settings.Add("Comfort Feature Enabled", comfortFeatureEnabled.ToString(CultureInfo.InvariantCulture));

            // only get these if the comfort feature is enabled
            if (comfortFeatureEnabled)
            {
                bool comfortFeatureLocked = ((comfortSettings & 0x40) != 0);
                settings.Add("Comfort Feature Locked", comfortFeatureLocked.ToString(CultureInfo.InvariantCulture));

                // Three bits give 0 to 7. Which of those map to a comfort type depends on the
                // XpapFC3ComfortTypeCodes members that the conversion accepts.
                Int32 comfortType = ((comfortSettings >> 3) & 0x07);
                XpapFC3ComfortTypeCodes comfortTypeCode = XpapFC3ComfortTypeCodes.InvalidComfortType;
                ParsingSupport.ConvertIntToEnum(comfortType, "Bad Comfort Type Rx value",
                                                    UDFParserErrorType.UDFParserErrorBadComfortTypeRx, out comfortTypeCode);
                settings.Add("Comfort Type", comfortTypeCode.ToString());

                var comfortSetting = (byte)((comfortSettings) & 0x07);
                // A setting of 0 is stored as "No Change". Values 1 to 3 are stored as numbers,
                // and 4 to 7 are added and then rejected.
                if (comfortSetting == 0)
                {
                    settings.Add("Comfort Setting", "No Change");
                }
                else
                {
                    settings.Add("Comfort Setting", comfortSetting.ToString(CultureInfo.InvariantCulture));
                    if (comfortSetting > 3) // max valid value
                    { throw new UdfException("Bad Comfort Setting Rx value", UDFParserErrorType.UDFParserErrorBadComfortSettingRx, comfortSetting); }
                }
            }
        }

        /// <summary>
        /// Bit 6 is the no-change flag and bits 5 to 0 are the level; bit 7 is not read. Levels 0
        /// to 5 pass and 6 to 63 throw after being added. For example, 0x43 gives no change True
        /// and setting 3.
        /// </summary>
        private static void ParseHumidifierSetting(DataEnumerator eventEnumerator, Dictionary<String, String> settings)
        {
            Byte humidifierSettings = eventEnumerator.TryGetNext();
            bool humidifierNoChange = ((humidifierSettings & 0x40) != 0);
            settings.Add("Humidifier No Change", humidifierNoChange.ToString(CultureInfo.InvariantCulture));

            Int32 humidifierSetting = humidifierSettings & 0x3F;
            settings.Add("Humidifier Setting", humidifierSetting.ToString(CultureInfo.InvariantCulture));
            if (humidifierSetting > 5) // Max valid
            { throw new UdfException("Bad Humidifier Setting Rx value", UDFParserErrorType.UDFParserErrorBadHumiditySettingRx, humidifierSetting); }
        }

        /// <summary>
        /// Bits 7, 6 and 5 are the locked, user-view and no-change flags, and bits 2 to 0 are the
        /// setting; bits 4 and 3 are not read. A setting of 6 or 7 throws. For example, 0xA4 (1010
        /// 0100) gives locked True, view False, no change True and setting 4.
        /// </summary>
        private static void ParseResistanceSettings(DataEnumerator eventEnumerator, Dictionary<String, String> settings)
        {
            Byte resistanceSettings = eventEnumerator.TryGetNext();
            bool resistanLocked = ((resistanceSettings & 0x80) != 0);
            settings.Add("Resistance Feature Locked", resistanLocked.ToString(CultureInfo.InvariantCulture));
            bool userViewResistance = ((resistanceSettings & 0x40) != 0);
            settings.Add("Allow User View Resistance Setting Screen", userViewResistance.ToString(CultureInfo.InvariantCulture));
            bool resistanNoChange = ((resistanceSettings & 0x20) != 0);
            settings.Add("Resistance Setting No Change", resistanNoChange.ToString(CultureInfo.InvariantCulture));

            Int32 resistanSetting = resistanceSettings & 0x07;
            settings.Add("Resistance Setting", resistanSetting.ToString(CultureInfo.InvariantCulture));
            if (resistanSetting > 5)
            {
                throw new UdfException("Bad Resistance Setting Rx value", UDFParserErrorType.UDFParserErrorBadResistanceSettingRx, resistanSetting);
            }
        }

        /// <summary>
        /// Uses the whole byte: 0 becomes "No Change", 1 to 3 are kept as numbers, and 4 to 255
        /// throw after being added.
        /// </summary>
        private static void ParseAltitudeSetting(DataEnumerator eventEnumerator, Dictionary<String, String> settings)
        {
            UInt32 altitudeRx = eventEnumerator.TryGetNext();
            settings.Add("Altitude", (altitudeRx == 0) ? "No Change" : altitudeRx.ToString(CultureInfo.InvariantCulture));

            // Only values < 4 are accepted
            if (altitudeRx > 3)
            { throw new UdfException("Bad Altitude Setting Rx value", UDFParserErrorType.UDFParserErrorBadAltitudeSettingRx, altitudeRx); }
        }

        /// <summary>
        /// One byte packs three 2-bit fields in bits 7–6, 5–4 and 3–2. In each field 0 means
        /// Disable, 1 Enable, 2 No Change, and 3 throws. Bit 1 is the optional-screens flag and bit
        /// 0 is not read. Fields are decoded in order, so a 3 in a later field throws after the
        /// earlier entries were added. For example, 0x96 (1001 0110) gives Auto On No Change, Auto
        /// Off Enable, Mask Alert Enable and optional screens True.
        /// </summary>
        private static void ParseMiscEnableSettings(DataEnumerator eventEnumerator, Dictionary<String, String> settings)
        {
            Byte autoOnOffSettings = eventEnumerator.TryGetNext();

            Int32 autoOnOff = ((autoOnOffSettings >> 6) & 0x03);
            switch (autoOnOff)
            {
                case 0:
                    settings.Add("Auto On", "Disable");
                    break;
                case 1:
                    settings.Add("Auto On", "Enable");
                    break;
                case 2:
                    settings.Add("Auto On", "No Change");
                    break;
                default:
                    throw new UdfException("Bad Auto On Rx value", UDFParserErrorType.UDFParserErrorBadAutoOnRx, autoOnOff);
            }

            autoOnOff = ((autoOnOffSettings >> 4) & 0x03);
            switch (autoOnOff)
            {
                case 0:
                    settings.Add("Auto Off", "Disable");
                    break;
                case 1:
                    settings.Add("Auto Off", "Enable");
                    break;
                case 2:
                    settings.Add("Auto Off", "No Change");
                    break;
                default:
                    throw new UdfException("Bad Auto Off Rx value", UDFParserErrorType.UDFParserErrorBadAutoOffRx, autoOnOff);
            }

            autoOnOff = ((autoOnOffSettings >> 2) & 0x03);
            switch (autoOnOff)
            {
                case 0:
                    settings.Add("Mask Alert", "Disable");
                    break;
                case 1:
                    settings.Add("Mask Alert", "Enable");
                    break;
                case 2:
                    settings.Add("Mask Alert", "No Change");
                    break;
                default:
                    throw new UdfException("Bad Mask Alert Rx value", UDFParserErrorType.UDFParserErrorBadMaskAlertRx, autoOnOff);
            }

            bool userViewOptionalScreens = ((autoOnOffSettings & 0x02) != 0);
            settings.Add("Allow User View Optional Screens", userViewOptionalScreens.ToString(CultureInfo.InvariantCulture));
        }


        /// <summary>
        /// The SByte cast reads the byte as two's complement. 0x18 gives 24 and 0xE8 gives -24,
        /// both accepted, while 0xE7 gives -25 and 0x19 gives 25, both of which throw after being
        /// added.
        /// </summary>
        private static void ParseTimeZoneOffsetSettings(DataEnumerator eventEnumerator, Dictionary<String, String> settings)
        {
            // Get time zone offset. Range is -24 hours to 24 hours
            var timeZoneOffset = (SByte)eventEnumerator.TryGetNext();
            settings.Add("Time Zone Offset", timeZoneOffset.ToString(CultureInfo.InvariantCulture));
            if ((timeZoneOffset < -24) || (timeZoneOffset > 24))
            { throw new UdfException("Bad Time Zone Rx value", UDFParserErrorType.UDFParserErrorBadTimeZoneRx, timeZoneOffset); }
        }

        /// <summary>
        /// Bit 7 is the no-change flag and bits 6 to 0 are the duration, 0 to 127. There is no
        /// range check, so every byte value is accepted. For example, 0x8E gives no change True and
        /// duration 14.
        /// </summary>
        private static void ParseAutoIQDurationSettings(DataEnumerator eventEnumerator, Dictionary<String, String> settings)
        {
            // Get AutoIQ Duration.
            Byte autoDurationSettings = eventEnumerator.TryGetNext();

            bool autoDurationNoChange = ((autoDurationSettings & 0x80) != 0);
            settings.Add("AutoIQ Duration No Change", autoDurationNoChange.ToString(CultureInfo.InvariantCulture));
            Int32 autoDuration = autoDurationSettings & 0x7F;
            settings.Add("AutoIQ Duration", autoDuration.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Consumes two bytes. The first holds bit 7 as the no-change flag and bit 6 as the trial
        /// type; bits 5 to 0 are not read. The second byte is the duration, stored unchecked under
        /// a key chosen by bit 6. For example, 0x40 then 0x0C gives no change False,
        /// AutoBiLevelTrial, and "Auto BiLevel Trial Duration" 12.
        /// </summary>
        private static void ParseBiLevelTrialDurationSettings(DataEnumerator eventEnumerator, Dictionary<String, String> settings)
        {
            // Get Trial Duration.
            Byte trialDurationSettings = eventEnumerator.TryGetNext();

            bool trialDurationNoChange = ((trialDurationSettings & 0x80) != 0);
            settings.Add("BiLevel Trial Duration No Change", trialDurationNoChange.ToString(CultureInfo.InvariantCulture));

            bool isAutoBiLevelTrial = ((trialDurationSettings & 0x40) != 0);
            settings.Add("BiLevel Trial Type", isAutoBiLevelTrial ?
                                                                        "AutoBiLevelTrial" :
                                                                        "BiLevelTrial");
            // Second duration is encoded as a byte which will contain the maximum weeks, hours, minuts depending of trial type.
            Byte secondDurationValue = eventEnumerator.TryGetNext();

            // The two keys differ, so exactly one duration entry is added per packet, and the type
            // entry tells which key to look for.
            if (isAutoBiLevelTrial)
            {
                settings.Add("Auto BiLevel Trial Duration", secondDurationValue.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                settings.Add("BiLevel Trial Duration", secondDurationValue.ToString(CultureInfo.InvariantCulture));
            }
        }


        #endregion Helper methods for UDF configuration parameters

        /// <summary>
        /// Parse a GetConfig Request packet.
        /// </summary>
        /// <param name="packet">Packet to be parsed.</param>
        public static void ParseGetConfigRequestPacket(UDFv2GetConfigRequestPacket packet)
        {
            // Reads only the parameter id byte, converts it and records its name in one RawEvent.
            // No switch restricts which parameter may be named, and the raw byte is not stored on
            // the packet.
            var dataEnum = new DataEnumerator(packet.RawUDFData,
                                                UDFv2GetConfigRequestPacket.PayloadStart,
                                                packet.PayloadLength);

            XpapFC3ConfigurationParameters configParam = XpapFC3ConfigurationParameters.InvalidParameterNumber;
            ParsingSupport.ConvertIntToEnum(dataEnum.TryGetNext(), "Invalid config parameter number",
                                                UDFParserErrorType.UDFParserErrorInvalidConfigParamId, out configParam);
            var rawUDFParsedEvent = new RawEvent("Parsed Data");
            rawUDFParsedEvent.Data.Add("Config Param", configParam.ToString());

            packet.RawEvents.Add(rawUDFParsedEvent);
        }

        /// <summary>
        /// Parse a UDFv2 GetConfig Response packet.
        /// </summary>
        /// <param name="packet">Packet to be parsed.</param>
        /// <param name="udfDownload">UDFDownload response wrapper to which the 
        /// UDFConfigPayloads should be added.</param>
        public static void ParseGetConfigResponsePacket(UDFv2GetConfigResponsePacket packet, UDFDownload udfDownload)
        {
            // Only an Ack response carries a payload to decode; every other status takes the NAK
            // branch, which reads no payload bytes.
            if (packet.ConfigStatus == ConfigStatusType.Ack)
            {
                var dataEnum = new DataEnumerator(packet.RawUDFData,
                                                    UDFv2GetConfigResponsePacket.PayloadStart,
                                                    packet.PayloadLength);
                int configParamId = dataEnum.TryGetNext();

                XpapFC3ConfigurationParameters configParam = XpapFC3ConfigurationParameters.InvalidParameterNumber;
                ParsingSupport.ConvertIntToEnum(configParamId, "Invalid config parameter number",
                                                    UDFParserErrorType.UDFParserErrorInvalidConfigParamId, out configParam);

                switch (configParam)
                {
                    // Layout after the id: TryMoveNext, two-byte total trial days, issued byte,
                    // used byte, status byte, TryMoveNext, four-byte expiration, then capability
                    // byte. Each value is written twice. The first copy goes to deviceStatusDict,
                    // keyed by DevicePropertyNames with flags as "1"/"0". The second goes to the
                    // RawEvent, with string keys and flags as "True"/"False". Consumers of either
                    // must expect that copy's own format.
                    case XpapFC3ConfigurationParameters.DeviceUsageParameters:
                        RawEvent rawUDFParsedEvent = new RawEvent("Parsed Data");
                        rawUDFParsedEvent.Data.Add("Config Param", configParam.ToString());

                        var byteManip = new ByteManipulator(true);

                        string value = null;
                        Dictionary<DevicePropertyNames, string> deviceStatusDict = new Dictionary<DevicePropertyNames, string>();

                        // Keep each TryMoveNext paired with the multi-byte read that follows it.
                        // Both use the shared enumerator position, so moving or removing one
                        // shifts every later field.
                        dataEnum.TryMoveNext();
                        value = byteManip.TryTwoByte(dataEnum).ToString();
                        deviceStatusDict.Add(DevicePropertyNames.NumAutoTrialDays, value);
                        rawUDFParsedEvent.Data.Add("TotalAutoTrialDays", value);

                        value = dataEnum.TryGetNext().ToString();
                        deviceStatusDict.Add(DevicePropertyNames.NumAutoTrialDaysIssued, value);
                        rawUDFParsedEvent.Data.Add("AutoTrialRxDaysIssued", value);

                        value = dataEnum.TryGetNext().ToString();
                        deviceStatusDict.Add(DevicePropertyNames.NumAutoTrialDaysUsed, value);
                        rawUDFParsedEvent.Data.Add("AutoTrialRxDaysUsed", value);

                        // Only the low four bits are read: bit 3 AutoCheck mode, bit 2 AutoTrial
                        // mode, bit 1 continuous hours and bit 0 minimum hours. For example, 0x0A
                        // gives AutoCheck "1", AutoTrial "0", continuous "1" and minimum "0".
                        byte statusByte = dataEnum.TryGetNext();
                        bool isInAutoCheckMode = (statusByte & 0x08) != 0;
                        deviceStatusDict.Add(DevicePropertyNames.IsInAutoCheckMode, isInAutoCheckMode ? "1" : "0");
                        rawUDFParsedEvent.Data.Add("IsInAutoCheckMode", isInAutoCheckMode.ToString());

                        bool isInAutoTrialMode = (statusByte & 0x04) != 0;
                        deviceStatusDict.Add(DevicePropertyNames.IsInAutoTrialMode, isInAutoTrialMode ? "1" : "0");
                        rawUDFParsedEvent.Data.Add("IsInAutoTrialMode", isInAutoTrialMode.ToString());

                        bool continuousHoursAchieved = (statusByte & 0x02) != 0;
                        deviceStatusDict.Add(DevicePropertyNames.IsContinuousTherapyHoursAchieved, continuousHoursAchieved ? "1" : "0");
                        rawUDFParsedEvent.Data.Add("ContinuousTherapyHoursAchieved", continuousHoursAchieved.ToString());

                        bool minTherapyHoursAchieved = (statusByte & 0x01) != 0;
                        deviceStatusDict.Add(DevicePropertyNames.IsMinimumTherapyHoursAchieved, minTherapyHoursAchieved ? "1" : "0");
                        rawUDFParsedEvent.Data.Add("MinimumTherapyHoursAchieved", minTherapyHoursAchieved.ToString());

                        dataEnum.TryMoveNext();
                        value = byteManip.TryFourByte(dataEnum).ToString();
                        deviceStatusDict.Add(DevicePropertyNames.BiLevelTrialExpiration, value);
                        rawUDFParsedEvent.Data.Add("BiLevelTrialExpiration", value);

                        // The capability byte uses the same low four bit positions as the status
                        // byte: bit 3 AutoBiLevel, bit 2 BiLevel, bit 1 AutoTrial and bit 0
                        // AutoCheck.
                        statusByte = dataEnum.TryGetNext();

                        bool isAutoBiLevelCapable = (statusByte & 0x08) != 0;
                        deviceStatusDict.Add(DevicePropertyNames.IsAutoBiLevelCapable, isAutoBiLevelCapable ? "1" : "0");
                        rawUDFParsedEvent.Data.Add("AutoBiLevelTrialCapable", isAutoBiLevelCapable.ToString());

                        bool isBiLevelCapable = (statusByte & 0x04) != 0;
                        deviceStatusDict.Add(DevicePropertyNames.IsBiLevelCapable, isBiLevelCapable ? "1" : "0");
                        rawUDFParsedEvent.Data.Add("BiLevelTrialCapable", isBiLevelCapable.ToString());

                        bool isAutoTrialCapable = (statusByte & 0x02) != 0;
                        deviceStatusDict.Add(DevicePropertyNames.IsAutoTrialCapable, isAutoTrialCapable ? "1" : "0");
                        rawUDFParsedEvent.Data.Add("AutoTrialCapable", isAutoTrialCapable.ToString());

                        bool isAutoCheckCapable = (statusByte & 0x01) != 0;
                        deviceStatusDict.Add(DevicePropertyNames.IsAutoCheckCapable, isAutoCheckCapable ? "1" : "0");
                        rawUDFParsedEvent.Data.Add("AutoCheckCapable", isAutoCheckCapable.ToString());

                        // None of these values are range-checked. The dictionary is handed to
                        // udfDownload and the RawEvent to the packet, both only after every read
                        // above has finished.
                        var therapyStatus = new UDFvNDeviceStatusGetConfigResponse();
                        therapyStatus.DeviceStatus = deviceStatusDict;
                        udfDownload.ConfigPayloads.Add(therapyStatus);

                        packet.RawEvents.Add(rawUDFParsedEvent);
                        break;

                    // Any other parameter in an Ack response throws, so neither a config payload
                    // nor an event is added for it.
                    default:
                        throw new UdfException("Unexpected Config Param ID",
                                                UDFParserErrorType.UDFParserErrorInvalidConfigParamId,
                                                configParam);
                }
            }
            else
            {
                // Otherwise we have a standard NAK response packet.
                var udfNAK = new UDFGetConfigResponseNAK();
                // The packet's non-Ack status is copied so the download carries it. Nothing from
                // the payload is decoded in this case.
                udfNAK.ConfigStatus = packet.ConfigStatus;
                udfDownload.ConfigPayloads.Add(udfNAK);
            }
        }

    } // End class XpapFamilyFC3Parser

} // End namespace
