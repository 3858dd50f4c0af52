/*
 * Decodes one Omnilab compliance record's therapy events and prescription block, reading bytes
 * from a shared DataEnumerator whose position each step advances. Each event becomes a RawEvent of
 * name/value strings, and may also add a typed event to the TherapySession and update counters or
 * durations on the summary builder. Prescription parsing reads the therapy mode first, stores it
 * on the session and builder, and passes the decoded mode to later sub-parsers. Those sub-parsers
 * read from the same enumerator in a fixed order, so each must leave the position where the next
 * one expects it.
 */
namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv2
{
    using CalveLin.TherapyDataContainers;
    using CalveLin.TherapyDataContainers.DataParsing.Common;
    using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2;
    using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
    using CalveLin.TherapyDataContainers.Exception;
    using CalveLin.TherapyDataContainers.PTD;
    using CalveLin.TherapyDataContainers.PTD.Events;
    using CalveLin.TherapyDataContainers.Utilities;
    using System.Collections.Generic;
    using System.Globalization;

    /// <summary>
    /// Parser for Vent Family Omnilab compliance
    /// </summary>
    public partial class VentFamilyOmnilabParser
    {
        #region Therapy Event Parsing

        /// <summary>
        /// Parse an event
        /// </summary>
        private RawEvent ParseTherapyEvent(OmnilabComplianceEventCodes eventCode, TherapySession session, DataEnumerator eventEnumerator, VentFamilyOmnilabSummaryBuilder summaryBuilder, System.TimeSpan timeSinceSessionStart)
        {
            // The raw record's name is the enum member name, and its timestamp is the offset from
            // session start that the caller supplies.
            var rawEvent = new RawEvent(eventCode.ToString());
            rawEvent.Data.Add("Relative Timestamp", timeSinceSessionStart.ToString());

            // Parse the duration
            eventEnumerator.TryMoveNext();
            // The enumerator moves one step first so TryFourByte starts on the duration field. The
            // value is read as whole seconds, so 90 gives a TimeSpan stored as "00:01:30". Every
            // code that reaches this method reads these bytes, including mask codes that make no
            // use of the duration.
            var duration = System.TimeSpan.FromSeconds(this.byteManipulator.TryFourByte(eventEnumerator));

            rawEvent.Data.Add("Duration", duration.ToString());

            // Populate the session event collection
            switch (eventCode)
            {
                // The four mask codes and FlowTriggerSensitivity only add a typed event at the
                // event's offset and change no summary counter.
                case OmnilabComplianceEventCodes.NasalMouthMask:
                    session.AddEvent(new TherapyEvent(TherapyEventType.MaskTypeNasalMouth, timeSinceSessionStart));
                    break;

                case OmnilabComplianceEventCodes.FullFace:
                    session.AddEvent(new TherapyEvent(TherapyEventType.MaskTypeFullFace, timeSinceSessionStart));
                    break;

                case OmnilabComplianceEventCodes.NasalPillows:
                    session.AddEvent(new TherapyEvent(TherapyEventType.MaskTypeNasalPillows, timeSinceSessionStart));
                    break;

                case OmnilabComplianceEventCodes.Nasal:
                    session.AddEvent(new TherapyEvent(TherapyEventType.MaskTypeNasal, timeSinceSessionStart));
                    break;

                case OmnilabComplianceEventCodes.FlowTriggerSensitivity:
                    session.AddEvent(new TherapyEvent(TherapyEventType.FlowTriggerSensitivityDividedByTen, timeSinceSessionStart));
                    break;

                // The four apnea and hypopnea codes each add one typed event and raise the
                // matching summary count by one, so one record adds exactly one to the count.
                case OmnilabComplianceEventCodes.SeverePartialObstruction:
                    session.AddEvent(new TherapyEvent(TherapyEventType.SuspectedPartialAirwayObstruction, timeSinceSessionStart));
                    summaryBuilder.ObstructedAirwayHypopneaCount += 1;
                    break;

                case OmnilabComplianceEventCodes.SeverePartialClear:
                    session.AddEvent(new TherapyEvent(TherapyEventType.SuspectedPartialClearAirway, timeSinceSessionStart));
                    summaryBuilder.ClearAirwayHypopneaCount += 1;
                    break;

                case OmnilabComplianceEventCodes.SeveralApneaObstruction:
                    session.AddEvent(new TherapyEvent(TherapyEventType.SuspectedAirwayObstruction, timeSinceSessionStart));
                    summaryBuilder.ObstructedAirwayApneaCount += 1;
                    break;

                case OmnilabComplianceEventCodes.SeveralApneaClear:
                    session.AddEvent(new TherapyEvent(TherapyEventType.SuspectedClearAirway, timeSinceSessionStart));
                    summaryBuilder.ClearAirwayApneaCount += 1;
                    break;

                // Leak and periodic breathing keep their duration in the event and add it to the
                // builder's running total time, rather than to a count.
                case OmnilabComplianceEventCodes.LargeLeak:
                    session.AddEvent(new DurationBasedTherapyEvent(DurationBasedTherapyEventType.Leak, timeSinceSessionStart, duration));
                    summaryBuilder.IncrementTimeOfLargeLeak(duration);
                    break;

                case OmnilabComplianceEventCodes.PeriodicBreathing:
                    session.AddEvent(new DurationBasedTherapyEvent(DurationBasedTherapyEventType.PeriodicBreathing, timeSinceSessionStart, duration));
                    summaryBuilder.IncrementTimeOfPeriodicBreathing(duration);
                    break;

                // A severe snore is stored as a SnoreIndex event and also raises SevereSnoreCount
                // by one.
                case OmnilabComplianceEventCodes.SevereSnore:
                    session.AddEvent(new TherapyEvent(TherapyEventType.SnoreIndex, timeSinceSessionStart));
                    summaryBuilder.SevereSnoreCount += 1;
                    break;

                case OmnilabComplianceEventCodes.Rera:
                    // A RERA is accepted only when the builder's current therapy mode is a sleep
                    // mode or a vent bi-level mode, so the mode must already be set on the builder
                    // before events are parsed.
                    if (TherapyModeUtilities.IsSleepMode(summaryBuilder.TherapyMode) || TherapyModeUtilities.IsVentBiLevelMode(summaryBuilder.TherapyMode))
                    {
                        session.AddEvent(new TherapyEvent(TherapyEventType.RespiratoryEffortRelatedArousal, timeSinceSessionStart));
                        summaryBuilder.RERACount += 1;
                    }
                    else
                    {
                        // In any other mode the whole parse stops with a TherapyNotAllowedForMode
                        // error, and no event or count is added.
                        throw new UdfException(string.Format(CultureInfo.InvariantCulture, "Unexpected RERA event in {0} mode.", summaryBuilder.TherapyMode), UDFParserErrorType.TherapyNotAllowedForMode);
                    }

                    break;

                // Codes not listed here still return a raw record with timestamp and duration, but
                // add nothing to the session or summary.
                default:
                    // No default
                    break;
            }

            // The caller gets the raw record whether or not a typed event was added.
            return rawEvent;
        }

        /// <summary>
        /// Parse an event that doesn't take a duration
        /// </summary>
        private static RawEvent ParseTherapyEventWithoutDuration(OmnilabComplianceEventCodes eventCode, TherapySession session, DataEnumerator eventEnumerator, VentFamilyOmnilabSummaryBuilder summaryBuilder, System.TimeSpan timeSinceSessionStart)
        {
            // Unlike ParseTherapyEvent, the raw record gets no Duration entry, and the enumerator
            // position is not changed here.
            var rawEvent = new RawEvent(eventCode.ToString());
            rawEvent.Data.Add("Relative Timestamp", timeSinceSessionStart.ToString());

            switch (eventCode)
            {
                case OmnilabComplianceEventCodes.FlowLimitation:
                    // Flow limitation is accepted only in sleep or ASV modes. In those modes it
                    // adds an event and raises FlowLimitationObservedCount; in any other mode it
                    // throws TherapyNotAllowedForMode.
                    if (TherapyModeUtilities.IsSleepMode(summaryBuilder.TherapyMode) || TherapyModeUtilities.IsASVMode(summaryBuilder.TherapyMode))
                    {
                        session.AddEvent(new TherapyEvent(TherapyEventType.FlowLimitationType, timeSinceSessionStart));
                        summaryBuilder.FlowLimitationObservedCount += 1;
                    }
                    else
                    {
                        throw new UdfException(string.Format(CultureInfo.InvariantCulture, "Unexpected Flow Limitation event in {0} mode.", summaryBuilder.TherapyMode), UDFParserErrorType.TherapyNotAllowedForMode);
                    }

                    break;
                // Tidal volume and neural inspiration count add only a typed event at the offset,
                // with no summary update.
                case OmnilabComplianceEventCodes.TidalVolume:
                    session.AddEvent(new TherapyEvent(TherapyEventType.TidalVolume, timeSinceSessionStart));
                    break;

                case OmnilabComplianceEventCodes.NeuralInspirationCount:
                    session.AddEvent(new TherapyEvent(TherapyEventType.NeuralInspirationCount, timeSinceSessionStart));
                    break;

                // Any other code yields only the raw record with its timestamp.
                default:
                    // No default
                    break;
            }

            return rawEvent;
        }
        #endregion

        #region Prescription Parsing
        /// <summary>
        /// Parse prescription information
        /// </summary>
        private Dictionary<string, string> ParsePrescriptionBlock(TherapySession session, DataEnumerator eventEnumerator, VentFamilyOmnilabSummaryBuilder summaryBuilder)
        {
            // All sub-parser results are merged into this one dictionary, so the keys from the
            // different sections share a single namespace.
            var data = new Dictionary<string, string>();

            OmnilabTherapyModeCodes therapyModeCode = OmnilabTherapyModeCodes.Unknown;
            TherapyModes therapyMode = TherapyModes.Invalid;
            // Mode settings must be parsed first. They set the out values for mode and device mode
            // code that the ramp, alarm and mask resistance parsers below depend on, and they
            // consume the leading bytes of the block.
            Merge(ParseModeSettings(eventEnumerator, session, summaryBuilder, out therapyMode, out therapyModeCode), data);
            // The calls below read the same enumerator one after another, so their order matches
            // the layout of the block. Reordering them would make each parser read the wrong
            // bytes.
            Merge(ParseRampSettings(eventEnumerator, therapyModeCode), data);
            Merge(ParseHeatedTubeHumidificationField(session, eventEnumerator, summaryBuilder), data);
            Merge(ParseAlarmSettings(eventEnumerator, therapyMode), data);
            Merge(ParseMaskResistanceSettings(eventEnumerator, therapyMode), data);
            Merge(ParseTubingTypeSettings(eventEnumerator), data);

            return data;
        }

        /// <summary>
        /// Reads the mode byte at the current position, then dispatches on it to read the mode
        /// attribute and the mode-specific settings. The session and builder may be null; in that
        /// case the mode is not stored on them but the settings are still parsed and returned.
        /// </summary>
        private Dictionary<string, string> ParseModeSettings(DataEnumerator eventEnumerator, TherapySession session, VentFamilyOmnilabSummaryBuilder summaryBuilder, out TherapyModes therapyMode, out OmnilabTherapyModeCodes therapyModeCode)
        {
            var data = new Dictionary<string, string>();

            therapyMode = TherapyModes.Invalid;
            therapyModeCode = OmnilabTherapyModeCodes.Unknown;

            // Therapy Mode (byte 0)
            ParsingSupport.ConvertIntToEnum(eventEnumerator.CurrentByte, "Bad Therapy Mode Rx value", UDFParserErrorType.TherapyModeOutOfRange, out therapyModeCode);
            // The device mode code is read from the current byte without advancing, and is stored
            // under its enum member name.
            data.Add("DeviceTherapyMode", therapyModeCode.ToString());

            // For every mode except AVAPS_AE, the code combined with a mode attribute byte gives
            // the therapy mode. AVAPS_AE maps to one fixed mode. Any other code value is rejected
            // by the default case.
            switch (therapyModeCode)
            {
                case OmnilabTherapyModeCodes.CPAP:
                    // Skip byte 1 since it doesn't apply.
                    // Byte 2 is always Mode Attribute
                    eventEnumerator.TryMove(3);

                    OmnilabModeAttributeCodes modeAttributeCPAP = OmnilabModeAttributeCodes.Unknown;
                    // The enumerator moves three steps and TryGetNext then returns the attribute
                    // byte. The skip count and the read must stay paired, or the attribute and all
                    // later CPAP settings come from the wrong bytes.
                    ParsingSupport.ConvertIntToEnum(eventEnumerator.TryGetNext(), "Bad Mode Attribute Rx value", UDFParserErrorType.ParsingModeAttributeError, out modeAttributeCPAP);

                    data.Add("ModeAttribute", modeAttributeCPAP.ToString());

                    // Leak compensation is used for Autoset for Her (in Non-RT mode). Expected to observe "Leakage Compensation" falling to zero. 
                    // If this is observed during a session where the mode attribute is "Leakage Compensation", then the session is a "Treatment mode Change" session (STHER-14).
                    therapyMode = ComposeEncoreTherapyMode(therapyModeCode, modeAttributeCPAP);
                    // The mode is written to the session and the builder only when both are
                    // present. It is set before the CPAP settings are parsed, and those settings
                    // receive the same session and builder.
                    if (session != null && summaryBuilder != null)
                    {
                        session.TherapyMode = therapyMode;
                        summaryBuilder.SetMode(session);
                    }

                    // The CPAP sub-parser continues from the byte after the attribute and gets the
                    // attribute, which can change how the following bytes are read.
                    Dictionary<string, string> cpapModeSettings = this.ParseCpapModeSettings(eventEnumerator, summaryBuilder, session, modeAttributeCPAP);
                    Merge(cpapModeSettings, data);
                    break;
                case OmnilabTherapyModeCodes.BiLevel:
                case OmnilabTherapyModeCodes.PC_AC:
                case OmnilabTherapyModeCodes.VC_AC:
                case OmnilabTherapyModeCodes.VC_Assured:
                    // VC_Assured skips a fixed three bytes. The other three modes in this group
                    // read trigger type and sensitivity instead, so the enumerator must end just
                    // before the attribute byte either way.
                    if (therapyModeCode == OmnilabTherapyModeCodes.VC_Assured)
                    {
                        // Skip Byte 1, Commanded Mode, and Byte 2 always Mode Attribute.
                        eventEnumerator.TryMove(3);

                    }
                    else
                    {
                        // Parse Trigger Type and Sensitivity
                        Merge(ParseTriggerTypeAndFriends(eventEnumerator, summaryBuilder, therapyModeCode), data);

                        // Byte 2 - Mode Attribute
                        // See above for details on mode attribute
                    }
                    
                    OmnilabModeAttributeCodes modeAttributeBiLevel = OmnilabModeAttributeCodes.Unknown;
                    // The attribute read here is shared by all four modes in this group and is
                    // passed on to the bi-level settings parser together with the device mode
                    // code.
                    ParsingSupport.ConvertIntToEnum(eventEnumerator.TryGetNext(), "Bad Mode Attribute Rx value", UDFParserErrorType.ParsingModeAttributeError, out modeAttributeBiLevel);

                    data.Add("ModeAttribute", modeAttributeBiLevel.ToString());

                    // Leak compensation is used for Autoset for Her (in Non-RT mode). Expected to observe "Leakage Compensation" falling to zero. 
                    // If this is observed during a session where the mode attribute is "Leakage Compensation", then the session is a "Treatment mode Change" session (STHER-14).
                    therapyMode = ComposeEncoreTherapyMode(therapyModeCode, modeAttributeBiLevel);
                    // As with CPAP, session mode and builder mode are updated together, and only
                    // when both objects exist.
                    if (session != null && summaryBuilder != null)
                    {
                        session.TherapyMode = therapyMode;
                        summaryBuilder.SetMode(session);
                    }

                    Dictionary<string, string> biLevelModeSettings = this.ParseBiLevelModeSettings(eventEnumerator, therapyModeCode, modeAttributeBiLevel, session, summaryBuilder);
                    Merge(biLevelModeSettings, data);
                    break;
                case OmnilabTherapyModeCodes.AVAPS_AE:
                    // AVAPS_AE needs no attribute lookup for its mode. No ModeAttribute key is
                    // added to the data for this mode, and its attribute byte is left to
                    // ParseAvapsAeModeSettings.
                    therapyMode = TherapyModes.Ventilator_AVAPSAE;
                    if (session != null && summaryBuilder != null)
                    {
                        session.TherapyMode = therapyMode;
                        summaryBuilder.SetMode(session);
                    }

                    // Byte 2 is Trigger Type (and other bits) and Sensitivity
                    Merge(ParseTriggerTypeAndFriends(eventEnumerator, summaryBuilder, therapyModeCode), data);

                    // Byte 3 is Mode Attribute. Use IPAP low/high (see other modes for detail)

                    Dictionary<string, string> avapsModeSettings = this.ParseAvapsAeModeSettings(eventEnumerator, session, summaryBuilder);
                    // Trigger data and AVAPS settings are read in that order from consecutive
                    // bytes after the mode has been recorded.
                    Merge(avapsModeSettings, data);
                    break;
                case OmnilabTherapyModeCodes.AutoCPAP:
                    // Skip byte 1 since it doesn't apply.
                    eventEnumerator.TryMove(3);

                    // AutoCPAP uses the same skip-then-read sequence as CPAP to get its attribute
                    // byte. That attribute decides whether byte 7 is read as a flex level.
                    OmnilabModeAttributeCodes modeAttributeAutoCPAP = OmnilabModeAttributeCodes.Unknown;
                    ParsingSupport.ConvertIntToEnum(eventEnumerator.TryGetNext(), "Bad Mode Attribute Rx value", UDFParserErrorType.ParsingModeAttributeError, out modeAttributeAutoCPAP);

                    data.Add("ModeAttribute", modeAttributeAutoCPAP.ToString());

                    // Leak compensation is used for Autoset for Her (in Non-RT mode). Expected to observe "Leakage Compensation" falling to zero. 
                    // If this is observed during a session where the mode attribute is "Leakage Compensation", then the session is a "Treatment mode Change" session (STHER-14).
                    therapyMode = ComposeEncoreTherapyMode(therapyModeCode, modeAttributeAutoCPAP);
                    if (session != null && summaryBuilder != null)
                    {
                        session.TherapyMode = therapyMode;
                        summaryBuilder.SetMode(session);
                    }

                    Dictionary<string, string> autoCPAPModeSettings = this.ParseAutoCPAPModeSettings(eventEnumerator, session, summaryBuilder, modeAttributeAutoCPAP);
                    Merge(autoCPAPModeSettings, data);
                    break;
                case OmnilabTherapyModeCodes.AutoBiLevelST:
                    // Byte 1 is unused
                    // Skip byte 1 since it doesn't apply.
                    eventEnumerator.TryMove(3);

                    // Byte 2 is Mode Attribute
                    OmnilabModeAttributeCodes modeAttributeAutoBiLevel = OmnilabModeAttributeCodes.Unknown;
                    // The attribute chooses between reading a flex level and reading a rise time
                    // in ParseAutoBiLevelModeSettings, so a wrong value here shifts how later
                    // bytes are read.
                    ParsingSupport.ConvertIntToEnum(eventEnumerator.TryGetNext(), "Bad Mode Attribute Rx value", UDFParserErrorType.ParsingModeAttributeError, out modeAttributeAutoBiLevel);

                    data.Add("ModeAttribute", modeAttributeAutoBiLevel.ToString());

                    // Leak compensation is used for Autoset for Her (in Non-RT mode). Expected to observe "Leakage Compensation" falling to zero. 
                    // If this is observed during a session where the mode attribute is "Leakage Compensation", then the session is a "Treatment mode Change" session (STHER-14).
                    therapyMode = ComposeEncoreTherapyMode(therapyModeCode, modeAttributeAutoBiLevel);
                    if (session != null && summaryBuilder != null)
                    {
                        session.TherapyMode = therapyMode;
                        summaryBuilder.SetMode(session);
                    }

                    Dictionary<string, string> autoBiLevelSTModeSettings = this.ParseAutoBiLevelModeSettings(eventEnumerator, session, summaryBuilder, modeAttributeAutoBiLevel);
                    Merge(autoBiLevelSTModeSettings, data);
                    break;
                case OmnilabTherapyModeCodes.AutoSV:
                    // Skip byte 1 since it doesn't apply.
                    // Byte 2 is always Mode Attribute
                    eventEnumerator.TryMove(3);

                    OmnilabModeAttributeCodes modeAttributeAutoSV = OmnilabModeAttributeCodes.Unknown;
                    // AutoSV follows the same attribute pattern, and the composed mode is stored
                    // before ParseAutoSVModeSettings reads the rest.
                    ParsingSupport.ConvertIntToEnum(eventEnumerator.TryGetNext(), "Bad Mode Attribute Rx value", UDFParserErrorType.ParsingModeAttributeError, out modeAttributeAutoSV);

                    data.Add("ModeAttribute", modeAttributeAutoSV.ToString());

                    // Leak compensation is used for Autoset for Her (in Non-RT mode). Expected to observe "Leakage Compensation" falling to zero. 
                    // If this is observed during a session where the mode attribute is "Leakage Compensation", then the session is a "Treatment mode Change" session (STHER-14).
                    therapyMode = ComposeEncoreTherapyMode(therapyModeCode, modeAttributeAutoSV);
                    if (session != null && summaryBuilder != null)
                    {
                        session.TherapyMode = therapyMode;
                        summaryBuilder.SetMode(session);
                    }

                    Dictionary<string, string> autoSVModeSettings = this.ParseAutoSVModeSettings(eventEnumerator, session, summaryBuilder, modeAttributeAutoSV);
                    Merge(autoSVModeSettings, data);
                    break;
                default:
                    // Unknown and any other code with no case above stop parsing with
                    // TherapyModeOutOfRange, and the bad code is passed with the error.
                    throw new UdfException("Bad Therapy Mode Rx value", UDFParserErrorType.TherapyModeOutOfRange, therapyModeCode);
            }

            // Holds the device mode, the attribute when one was read, and the mode-specific
            // settings. The out values were already set by the matching case.
            return data;
        }

        /// <summary>
        /// Reads four pressure settings, then a two-byte slot holding either flex comfort or rise
        /// time, then skips eight bytes. Each limit comes from GetModeSetting for AutoBiLevelST and
        /// the given attribute, so the same byte can have different valid ranges per attribute.
        /// </summary>
        private Dictionary<string, string> ParseAutoBiLevelModeSettings(DataEnumerator eventEnumerator, TherapySession session, VentFamilyOmnilabSummaryBuilder summaryBuilder, OmnilabModeAttributeCodes modeAttribute)
        {
            var data = new Dictionary<string, string>();

            // Bytes 3 and 4 are EPAP Min
            OmniLabModeSetting epapMinSetting = GetModeSetting(OmnilabTherapyModeCodes.AutoBiLevelST, modeAttribute, "EPAP Min");
            // The setting's minimum, maximum and resolution are passed together with the data
            // dictionary and the EPAPMin key. Every pressure in this method reports failures as
            // ParsingCPAPError.
            float epapMin = ParseSinglePressureValue(eventEnumerator, data, "EPAPMin", epapMinSetting.MinValue, epapMinSetting.MaxValue, epapMinSetting.Resolution, UDFParserErrorType.ParsingCPAPError);

            // Each value is recorded on the builder only when one was given, so parsing without a
            // builder still fills the returned dictionary.
            if (summaryBuilder != null)
            {
                summaryBuilder.RecordSetting(MMAPTypes.EPAPMin, epapMin);
            }

            // Bytes 5 and 6 are IPAP Max
            OmniLabModeSetting ipapMaxSetting = GetModeSetting(OmnilabTherapyModeCodes.AutoBiLevelST, modeAttribute, "IPAP Max");
            // IPAP Max is read next, immediately after the EPAP Min bytes, using its own limits.
            float ipapMax = ParseSinglePressureValue(eventEnumerator, data, "IPAPMaxPressure", ipapMaxSetting.MinValue, ipapMaxSetting.MaxValue, ipapMaxSetting.Resolution, UDFParserErrorType.ParsingCPAPError);

            if (summaryBuilder != null)
            {
                summaryBuilder.RecordSetting(MMAPTypes.IPAPMax, ipapMax);
            }

            // Bytes 7 and 8 are PS Min
            OmniLabModeSetting psMinSetting = GetModeSetting(OmnilabTherapyModeCodes.AutoBiLevelST, modeAttribute, "PS Min");
            // PS Min and PS Max follow in that order, each looked up by name under the same mode
            // and attribute.
            float psMin = ParseSinglePressureValue(eventEnumerator, data, "PSMin", psMinSetting.MinValue, psMinSetting.MaxValue, psMinSetting.Resolution, UDFParserErrorType.ParsingCPAPError);
            if (summaryBuilder != null)
            {
                summaryBuilder.RecordSetting(MMAPTypes.PSMin, psMin);
            }

   
            // Bytes 9 and 10 are PS Max
            OmniLabModeSetting psMaxSetting = GetModeSetting(OmnilabTherapyModeCodes.AutoBiLevelST, modeAttribute, "PS Max");
            // PS Max is the last pressure value. After it the enumerator sits at the flex or rise
            // time slot.
            float psMax = ParseSinglePressureValue(eventEnumerator, data, "PSMax", psMaxSetting.MinValue, psMaxSetting.MaxValue, psMaxSetting.Resolution, UDFParserErrorType.ParsingCPAPError);
            if (summaryBuilder != null)
            {
                summaryBuilder.RecordSetting(MMAPTypes.PSMax, psMax);
            }


            // Byte 11 is the Flex Comfort level
            if (modeAttribute == OmnilabModeAttributeCodes.AutoSET)
            {
                // Flex is where we see the comfort setting
                OmniLabModeSetting flexComfortSetting = GetModeSetting(OmnilabTherapyModeCodes.AutoBiLevelST, modeAttribute, "Flex");
                // In AutoSET the first byte of the slot is skipped and flex is the second. The
                // rise time branch reads the first byte and skips the second, so both branches
                // consume two bytes and the later skip stays aligned.
                eventEnumerator.TryMove(UDFConstants.SKIP_ONE_BYTE);
                byte flexComfort = eventEnumerator.TryGetNext();
                data.Add("FlexComfort", flexComfort.ToString(CultureInfo.InvariantCulture));

                // Flex must lie within the setting's range. For example, if the setting allows 0
                // to 3, a byte of 4 throws FlexComfortOutOfRange and 2 passes.
                if (flexComfort > flexComfortSetting.MaxValue ||
                     flexComfort < flexComfortSetting.MinValue)
                {
                    throw new UdfException("Bad Flex Comfort Rx setting", UDFParserErrorType.FlexComfortOutOfRange, flexComfort);
                }

                // If we have a Flex comfort value, generate an event
                if (flexComfort != 0 && session != null && summaryBuilder != null)
                {
                    // A nonzero flex level becomes a settings-change event at session start and a
                    // recorded FlexSetting. A level of 0 passes the check but adds neither.
                    session.AddEvent(new SettingsChangeEvent(SettingsChangeEventType.FlexSetting, System.TimeSpan.Zero, flexComfort));
                    summaryBuilder.RecordSetting(MMAPTypes.FlexSetting, flexComfort);
                }
            }
            else
            {
                // In non-Flex, we see Rise Time here
                OmniLabModeSetting riseTimeSetting = GetModeSetting(OmnilabTherapyModeCodes.AutoBiLevelST, modeAttribute, "Rise Time");
                // Outside AutoSET, the first slot byte is a rise time, checked against the Rise
                // Time setting's range.
                byte riseTime = eventEnumerator.TryGetNext();
                data.Add("RiseTime", riseTime.ToString(CultureInfo.InvariantCulture));

                if (riseTime < riseTimeSetting.MinValue ||
                     riseTime > riseTimeSetting.MaxValue)
                {
                    throw new UdfException("Bad Rise Time Rx setting", UDFParserErrorType.InspirationTimeOutOfRange, riseTime);
                }

                // This skip balances the one in the flex branch, so the slot always takes two
                // bytes.
                eventEnumerator.TryMove(UDFConstants.SKIP_ONE_BYTE);
            }

            // Skip remaining unused bytes
            // Bytes 12 and 13 not used
            // Byte 14 (Hmidif diameter) and 15 (Hmidif access) are handled elsewhere
            eventEnumerator.TryMove(UDFConstants.SKIP_EIGHT_BYTES);

            // The dictionary holds only keys written during this call, namely the four pressure
            // values and either FlexComfort or RiseTime.
            return data;
        }

        /// <summary>
        /// Reads minimum and maximum pressure, then a one-byte flex slot, then skips 13 bytes.
        /// Limits come from GetModeSetting for AutoCPAP and the given attribute.
        /// </summary>
        private Dictionary<string, string> ParseAutoCPAPModeSettings(DataEnumerator eventEnumerator, TherapySession session, VentFamilyOmnilabSummaryBuilder summaryBuilder, OmnilabModeAttributeCodes modeAttribute)
        {
            var data = new Dictionary<string, string>();

            // Bytes 3 and 4 are Min Pressure
            OmniLabModeSetting minPressureSetting = GetModeSetting(OmnilabTherapyModeCodes.AutoCPAP, modeAttribute, "Min Pressure");
            // The minimum is stored under MinimumPressure and recorded as CpapMinimum when a
            // builder is present.
            float minPressure = ParseSinglePressureValue(eventEnumerator, data, "MinimumPressure", minPressureSetting.MinValue, minPressureSetting.MaxValue, minPressureSetting.Resolution, UDFParserErrorType.ParsingCPAPError);

            if (summaryBuilder != null)
            {
                summaryBuilder.RecordSetting(MMAPTypes.CpapMinimum, minPressure);
            }

            // Bytes 5 and 6 are Max Pressure
            OmniLabModeSetting maxPressureSetting = GetModeSetting(OmnilabTherapyModeCodes.AutoCPAP, modeAttribute, "Max Pressure");
            float maxPressure = ParseSinglePressureValue(eventEnumerator, data, "MaximumPressure", maxPressureSetting.MinValue, maxPressureSetting.MaxValue, maxPressureSetting.Resolution, UDFParserErrorType.ParsingCPAPError);
            // The maximum comes straight after the minimum and is recorded as CpapMaximum when a
            // builder is present.
            if (summaryBuilder != null)
            {
                summaryBuilder.RecordSetting(MMAPTypes.CpapMaximum, maxPressure);
            }

            // Byte 7 is Flex Comfort level (if applicable - AutoSET and AutoSET for Her)
            if (modeAttribute == OmnilabModeAttributeCodes.AutoSET || modeAttribute == OmnilabModeAttributeCodes.AutoSETFoHer)
            {
                OmniLabModeSetting flexSetting = GetModeSetting(OmnilabTherapyModeCodes.AutoCPAP, modeAttribute, "Flex");
                // Only the AutoSET and AutoSETFoHer attributes read this byte as flex. Every other
                // attribute skips it, so the slot is always one byte.
                byte flexComfort = eventEnumerator.TryGetNext();
                data.Add("FlexComfort", flexComfort.ToString(CultureInfo.InvariantCulture));

                // A flex byte outside the setting's range throws FlexComfortOutOfRange before any
                // event is added.
                if (flexComfort > flexSetting.MaxValue ||
                    flexComfort < flexSetting.MinValue)
                {
                    throw new UdfException("Bad Flex Comfort Rx setting", UDFParserErrorType.FlexComfortOutOfRange, flexComfort);
                }

                // If we have a Flex comfort value, generate an event
                if (flexComfort != 0 && session != null && summaryBuilder != null)
                {
                    // As in the bi-level parser, only a nonzero level with both session and
                    // builder present adds the FlexSetting event at session start and records the
                    // setting.
                    session.AddEvent(new SettingsChangeEvent(SettingsChangeEventType.FlexSetting, System.TimeSpan.Zero, flexComfort));
                    summaryBuilder.RecordSetting(MMAPTypes.FlexSetting, flexComfort);
                }
            }
            else
            {
                // Skip byte 7, which only includes flex adjustment data for AutoSET and AutoSET for Her
                eventEnumerator.TryMove(UDFConstants.SKIP_ONE_BYTE);
            }

            // The remaining bytes are not used.
            eventEnumerator.TryMove(13);

            // The 13 skipped bytes after the flex slot keep the enumerator at the end of the
            // mode-specific settings, where the ramp settings parser starts.
            return data;
        }
        #endregion
    }
}
