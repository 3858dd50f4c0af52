/*
 * Reads prescription settings from a ventilator event record, one value at a time from a shared
 * DataEnumerator, and turns them into string dictionaries keyed by setting name. Each parse method
 * advances the same enumerator, so the methods must be called in the order the values appear in
 * the record. Values are checked either against limits looked up with GetModeSetting for the
 * therapy mode or against class constants, and an out-of-range value throws UdfException carrying
 * its own error type. Values that do not apply in the current mode are still read or skipped so
 * that the next read starts in the right place. ComposeEncoreTherapyMode maps a therapy mode code
 * and a mode attribute to a single TherapyModes value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using CalveLin.TherapyDataContainers;
using CalveLin.TherapyDataContainers.DataParsing.Common;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2;
using CalveLin.TherapyDataContainers.Exception;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv2
{
	/// <summary>
	/// Parse data coming from a Omnilab-style ventilator.
	/// </summary>
	public partial class VentFamilyOmnilabParser
	{
		#region therapy setting parsing private methods

		/// <summary>
		/// Reads the trigger type first. For flow triggering it then reads the flow trigger
		/// sensitivity and the flow cycle sensitivity and checks both against the PrimeMode limits
		/// for therapyMode. For any other trigger type it skips those two values, so the result
		/// holds only "TriggerType".
		/// </summary>
		private Dictionary<string, string> ParseTriggerTypeAndFriends(
		DataEnumerator eventEnumerator,
		VentFamilyOmnilabSummaryBuilder summaryBuilder, OmnilabTherapyModeCodes therapyMode)
		{
			Dictionary<string, string> settings = new Dictionary<string, string>();

			OmnilabTriggerType triggerType = OmnilabTriggerType.Flow;
			// The message and error type passed here describe the failure that is reported when
			// the raw value cannot be turned into an OmnilabTriggerType.
			ParsingSupport.ConvertIntToEnum(
				eventEnumerator.TryGetNext(),
				"Bad Trigger Type Rx setting",
				UDFParserErrorType.BadTriggerType,
				out triggerType);
			settings.Add("TriggerType", triggerType.ToString());

			if (triggerType == OmnilabTriggerType.Flow)
			{
				uint tempRx = eventEnumerator.TryGetNext();
				// The raw value is in tenths, so a raw 35 gives 3.5. The stored text and the checks
				// use that value.
				decimal fts = Math.Round(tempRx / 10m, 1);
				settings.Add("FlowTriggerSensitivity", fts.ToString(CultureInfo.InvariantCulture));

				// range check and resolution check the Flow Trigger Sensitivity
				OmniLabModeSetting modeSetting = GetModeSetting(therapyMode, OmnilabModeAttributeCodes.PrimeMode, "Flow Trigger Sensitivity");
				// A value off the resolution's steps leaves a remainder, so a 3.5 fails a
				// resolution of 1.
				if ((fts < modeSetting.MinValue) ||
					(fts > modeSetting.MaxValue) ||
					((fts % modeSetting.Resolution) != 0))
				{
					throw new UdfException("Bad Flow Trigger Sensitivity Rx setting", UDFParserErrorType.BadFlowTriggerSensitivityTimed, fts);
				}

				// Unlike the trigger sensitivity, this value is stored as a whole number and is
				// only range-checked; no resolution check is made.
				int fcs = eventEnumerator.TryGetNext();
				settings.Add("FlowCycleSensitivity", fcs.ToString(CultureInfo.InvariantCulture));

				// range check and resolution check the Flow Cycle Sensitivity
				modeSetting = GetModeSetting(therapyMode, OmnilabModeAttributeCodes.PrimeMode, "Flow Cycle Sensitivity");
				if ((fcs < modeSetting.MinValue) ||
					(fcs > modeSetting.MaxValue))
				{
					throw new UdfException("Bad Flow Cycle Sensitivity Rx setting", UDFParserErrorType.BadFlowCycleSensitivity, fcs);
				}
			}
			else
			{
				// Skips the two values that the flow branch reads, so the enumerator ends at the
				// same position whichever trigger type was sent.
				eventEnumerator.TryMove(2);
			}

			return settings;
		}

		/// <summary>
		/// Reads the ramp time and, when it applies, the ramp start pressure, checking both against
		/// the PrimeMode limits for the mode code. The ramp time is stored as "Disabled" when it is
		/// 0 and as its number otherwise.
		/// </summary>
		private Dictionary<string, string> ParseRampSettings(DataEnumerator eventEnumerator, OmnilabTherapyModeCodes therapyModeCode)
		{
			Dictionary<string, string> settings = new Dictionary<string, string>();

			uint rampTime = eventEnumerator.TryGetNext();
			settings.Add("RampTime", (rampTime == 0u) ? "Disabled" : rampTime.ToString(CultureInfo.InvariantCulture));

			OmniLabModeSetting modeSetting = GetModeSetting(therapyModeCode, OmnilabModeAttributeCodes.PrimeMode, "Ramp Time");

			// There is no lower bound here, so 0 passes as long as it is a multiple of the
			// resolution. For example, with a resolution of 5, a ramp time of 12 leaves a
			// remainder of 2 and throws.
			if ((rampTime > modeSetting.MaxValue) ||
				((rampTime % (int)modeSetting.Resolution) != 0))
			{
				throw new UdfException("Bad Ramp Time Rx setting", UDFParserErrorType.BadRampTime, rampTime);
			}

			// The start pressure is parsed only when ramp is enabled and the mode is not ASV; the
			// limits and error type are passed to ParseSinglePressureValue, which does the reading
			// and checking.
			if ((0u != rampTime) && (OmnilabTherapyModeCodes.ASV != therapyModeCode))
			{
				modeSetting = GetModeSetting(therapyModeCode, OmnilabModeAttributeCodes.PrimeMode, "Ramp Start Pressure");
				ParseSinglePressureValue(eventEnumerator, settings, "RampStartPressure",
					modeSetting.MinValue, modeSetting.MaxValue, modeSetting.Resolution, UDFParserErrorType.BadRampStartPressure);

			}
			else
			{
				// the ventilator still sends the ramp start pressure when ramp time is 0
				// or in ASV if ramp time is anything but 0 - skip these bytes
				eventEnumerator.TryMove(2);
			}

			return settings;
		}

		/// <summary>
		/// Reads six alarm values in a fixed order. Each value that is stored becomes "OFF" when it
		/// equals its Off setting and otherwise becomes its number as text. The low tidal volume
		/// value is the one exception: it is stored as "OFF" or "ON", and only in AVAPS modes.
		/// </summary>
		private static Dictionary<string, string> ParseAlarmSettings(
			DataEnumerator eventEnumerator, TherapyModes therapyMode)
		{
			Dictionary<string, string> settings = new Dictionary<string, string>();

			byte patDisconnectTimeRx = eventEnumerator.TryGetNext();

			// Only the three listed settings are accepted; any other byte throws BadPatDisconTime
			// before any later alarm is read.
			switch (patDisconnectTimeRx)
			{
				case (byte)UDFPatientDisconnectAlarmSetting.Off:
				case (byte)UDFPatientDisconnectAlarmSetting.Quarter:
				case (byte)UDFPatientDisconnectAlarmSetting.One:
					settings.Add("PatientDisconnectAlarm", (patDisconnectTimeRx == (byte)UDFPatientDisconnectAlarmSetting.Off)
						? "OFF" : ((int)patDisconnectTimeRx).ToString(CultureInfo.InvariantCulture));
					break;

				default:
					throw new UdfException("Bad Patient Disconnect Alarm Rx setting", UDFParserErrorType.BadPatDisconTime, patDisconnectTimeRx);
			}

			byte apneaAlarmRx = eventEnumerator.TryGetNext();

			// Only the four listed settings are accepted; anything else throws BadApneaTime.
			switch (apneaAlarmRx)
			{
				case (byte)UDFApneaAlarmSetting.Off:
				case (byte)UDFApneaAlarmSetting.Ten:
				case (byte)UDFApneaAlarmSetting.Twenty:
				case (byte)UDFApneaAlarmSetting.Thirty:
					settings.Add("ApneaAlarm", (apneaAlarmRx == (byte)UDFApneaAlarmSetting.Off)
						? "OFF" : ((int)apneaAlarmRx).ToString(CultureInfo.InvariantCulture));
					break;

				default:
					throw new UdfException("Bad Apnea Alarm Rx setting", UDFParserErrorType.BadApneaTime, apneaAlarmRx);
			}

			byte lowMinuteVentilationAlarmRx = eventEnumerator.TryGetNext();
			// The text is added before the range check. If the value is too large the method
			// throws and the whole dictionary is discarded.
			settings.Add("LowMinuteVentilationAlarm", (lowMinuteVentilationAlarmRx == (byte)UDFLowMinuteVentilationAlarmSetting.Off)
				? "OFF" : lowMinuteVentilationAlarmRx.ToString(CultureInfo.InvariantCulture));
			if (lowMinuteVentilationAlarmRx > MAX_LOW_MINUTE_VENT_ALARM) // The max value is 99
			{
				throw new UdfException("Bad Low Minute Ventilation Alarm Rx setting", UDFParserErrorType.BadLowMinuteVentilation, lowMinuteVentilationAlarmRx);
			}

			byte highRespiratoryRateAlarmRx = eventEnumerator.TryGetNext();
			settings.Add("HighRespiratoryRateAlarm", (highRespiratoryRateAlarmRx
				== (byte)UDFHighRespRateAlarmSetting.Off) ? "OFF" : highRespiratoryRateAlarmRx.ToString(CultureInfo.InvariantCulture));
			// Zero means the alarm is off and skips the check. Any other value must be at least 4
			// and at most MAX_HIGH_RESPIRATORY_RATE_ALARM; for example, 2 throws.
			if (highRespiratoryRateAlarmRx != 0x00)
			{
				if ((highRespiratoryRateAlarmRx < 0x04) || (highRespiratoryRateAlarmRx > MAX_HIGH_RESPIRATORY_RATE_ALARM))
				{
					throw new UdfException("Bad High Respiratory Rate Alarm Rx setting", UDFParserErrorType.BadHighRespiratoryRate, highRespiratoryRateAlarmRx);
				}
			}

			// The value is read in every mode so that the SpO2 value that follows is taken from
			// the right position, even when it is not stored.
			byte lowTidalVolumeRx = eventEnumerator.TryGetNext();
			if (TherapyModeUtilities.IsAVAPSMode(therapyMode))
			{
				// Low Tidal Volume Alarm only exists in AVAPS
				settings.Add("LowTidalVolumeAlarm", (lowTidalVolumeRx == (byte)UDFLowTidalVolumeAlarmSetting.Off) ?
					"OFF" : "ON");
			}

			byte lowSpO2Rx = eventEnumerator.TryGetNext();
			settings.Add("LowSpO2Alarm", (lowSpO2Rx == (byte)UDFLowSpO2AlarmSetting.Off) ? "OFF" : lowSpO2Rx.ToString(CultureInfo.InvariantCulture));
			// As with the respiratory rate, zero is let through as off, and nonzero values must
			// lie between MIN_LOW_SPO2_ALARM and MAX_LOW_SPO2_ALARM inclusive.
			if (lowSpO2Rx != 0x00)
			{
				if ((lowSpO2Rx < MIN_LOW_SPO2_ALARM) || (lowSpO2Rx > MAX_LOW_SPO2_ALARM))
				{
					throw new UdfException("Bad Low SpO2 Alarm Rx setting", UDFParserErrorType.BadLowSpO2, lowSpO2Rx);
				}
			}

			return settings;
		}

		/// <summary>
		/// Reads a lock flag and then the mask resistance level; the therapyMode argument is not
		/// used in the body.
		/// </summary>
		private static Dictionary<string, string> ParseMaskResistanceSettings(DataEnumerator eventEnumerator,
			TherapyModes therapyMode)
		{
			Dictionary<string, string> settings = new Dictionary<string, string>();

			byte lockValueRx = eventEnumerator.TryGetNext();
			// Only the exact On value gives true. The bool text is lowered, so "True" is stored as
			// "true" and any other byte as "false".
			settings.Add("SystemOneMaskResistanceLock", (lockValueRx == (byte)UDFLockSetting.On).ToString(CultureInfo.InvariantCulture).ToLower(CultureInfo.InvariantCulture));

			byte maskResistanceSetting = eventEnumerator.TryGetNext();
			settings.Add("SystemOneMaskResistance", maskResistanceSetting.ToString(CultureInfo.InvariantCulture));
			// Being a byte, the setting cannot be negative, so only 0 to 6 pass.
			if (maskResistanceSetting > 6)
			{
				throw new UdfException("Bad System One Mask Resistance Rx setting", UDFParserErrorType.BadMaskResistanceSetting, maskResistanceSetting);
			}

			return settings;
		}

		/// <summary>
		/// Reads a lock flag, stored as "true" or "false" the same way as the mask resistance lock,
		/// and then the tubing type.
		/// </summary>
		private static Dictionary<string, string> ParseTubingTypeSettings(DataEnumerator eventEnumerator)
		{
			Dictionary<string, string> settings = new Dictionary<string, string>();

			byte lockValueRx = eventEnumerator.TryGetNext();
			settings.Add("TubingTypeLock", (lockValueRx == (byte)UDFLockSetting.On).ToString(CultureInfo.InvariantCulture).ToLower(CultureInfo.InvariantCulture));

			byte tubingTypeSetting = eventEnumerator.TryGetNext();
			settings.Add("TubingType", tubingTypeSetting.ToString(CultureInfo.InvariantCulture));
			// Only 15 and 22 are accepted; the text has already been added, but any other value
			// throws and the dictionary is lost.
			switch (tubingTypeSetting)
			{
				case 15:
				case 22:
					break;

				default:
					throw new UdfException("Bad Tubing Type Rx setting", UDFParserErrorType.BadTubingType, tubingTypeSetting);
			}

			return settings;
		}

		#endregion therapy setting parsing private methods

		/// <summary>
		/// Uses a nested switch: the outer switch picks the therapy mode code and the inner one
		/// picks the attribute. A pair that is not listed throws BadModeAttribute, and an unknown
		/// mode code throws BadTherapyMode. For example, BIPAP with Timed gives SpontTimedBiLevel,
		/// while ASV accepts only PrimeMode.
		/// </summary>
		private static TherapyModes ComposeEncoreTherapyMode(
			OmnilabTherapyModeCodes therapyModeCode,
			OmnilabModeAttributeCodes modeAttribute)
		{
			// NotSpecified is never returned, because every path through the switch either assigns
			// a mode or throws.
			TherapyModes therapyMode = TherapyModes.NotSpecified;

			switch (therapyModeCode)
			{
				case OmnilabTherapyModeCodes.CPAP:
					switch (modeAttribute)
					{
						case OmnilabModeAttributeCodes.PrimeMode:
							therapyMode = TherapyModes.CPAPChecked;
							break;

						case OmnilabModeAttributeCodes.AutoSet:
							therapyMode = TherapyModes.APAPCPAP;
							break;

						case OmnilabModeAttributeCodes.VariableCpap:
							therapyMode = TherapyModes.SoftCPAP;
							break;

						default:
							throw new UdfException("Bad\u00A0Mode\u00A0Attribute\u00A0Rx\u00A0value", UDFParserErrorType.BadModeAttribute, modeAttribute);
					}
					break;

				case OmnilabTherapyModeCodes.BIPAP:
					switch (modeAttribute)
					{
						case OmnilabModeAttributeCodes.PrimeMode:
							therapyMode = TherapyModes.BiLevel;
							break;

						case OmnilabModeAttributeCodes.AutoSet:
							therapyMode = TherapyModes.SpontBiLevel;
							break;

						case OmnilabModeAttributeCodes.Timed:
							therapyMode = TherapyModes.SpontTimedBiLevel;
							break;

						default:
							throw new UdfException("Bad\u00A0Mode\u00A0Attribute\u00A0Rx\u00A0value", UDFParserErrorType.BadModeAttribute, modeAttribute);
					}
					break;

				case OmnilabTherapyModeCodes.Support:
					switch (modeAttribute)
					{
						case OmnilabModeAttributeCodes.PrimeMode:
							therapyMode = TherapyModes.ProportionalSupport;
							break;

						case OmnilabModeAttributeCodes.AutoSet:
							therapyMode = TherapyModes.PSV;
							break;

						case OmnilabModeAttributeCodes.Timed:
							therapyMode = TherapyModes.Passive;
							break;

						default:
							throw new UdfException("Bad\u00A0Mode\u00A0Attribute\u00A0Rx\u00A0value", UDFParserErrorType.BadModeAttribute, modeAttribute);
					}
					break;

				case OmnilabTherapyModeCodes.Cps:
					switch (modeAttribute)
					{
						case OmnilabModeAttributeCodes.PrimeMode:
							therapyMode = TherapyModes.CPSChecked;
							break;

						case OmnilabModeAttributeCodes.AutoSet:
							therapyMode = TherapyModes.CPSSmartCPAP;
							break;

						case OmnilabModeAttributeCodes.Timed:
							therapyMode = TherapyModes.CPSVariableCPAP;
							break;

						default:
							throw new UdfException("Bad\u00A0Mode\u00A0Attribute\u00A0Rx\u00A0value", UDFParserErrorType.BadModeAttribute, modeAttribute);
					}
					break;

				case OmnilabTherapyModeCodes.Codm:
					switch (modeAttribute)
					{
						case OmnilabModeAttributeCodes.PrimeMode:
							therapyMode = TherapyModes.CPSBiLevel;
							break;

						case OmnilabModeAttributeCodes.AutoSet:
							therapyMode = TherapyModes.CPSSpontBL;
							break;

						case OmnilabModeAttributeCodes.Timed:
							therapyMode = TherapyModes.CPSSpontTiBL;
							break;

						default:
							throw new UdfException("Bad\u00A0Mode\u00A0Attribute\u00A0Rx\u00A0value", UDFParserErrorType.BadModeAttribute, modeAttribute);
					}
					break;

				case OmnilabTherapyModeCodes.Prvc:
					switch (modeAttribute)
					{
						case OmnilabModeAttributeCodes.PrimeMode:
							therapyMode = TherapyModes.CPSSmartBL;
							break;

						case OmnilabModeAttributeCodes.AutoSet:
							therapyMode = TherapyModes.CPSAutoBL;
							break;

						default:
							throw new UdfException("Bad\u00A0Mode\u00A0Attribute\u00A0Rx\u00A0value", UDFParserErrorType.BadModeAttribute, modeAttribute);
					}
					break;

				case OmnilabTherapyModeCodes.Spont:
					switch (modeAttribute)
					{
						case OmnilabModeAttributeCodes.PrimeMode:
							therapyMode = TherapyModes.Spont;
							break;

						case OmnilabModeAttributeCodes.AutoSet:
							therapyMode = TherapyModes.AutoSpont;
							break;

						case OmnilabModeAttributeCodes.VariableCpap:
							therapyMode = TherapyModes.SpontVariable;
							break;

						case OmnilabModeAttributeCodes.CommercialVSmartMode:
							therapyMode = TherapyModes.SpontVSmart;
							break;

						default:
							throw new UdfException("Bad\u00A0Mode\u00A0Attribute\u00A0Rx\u00A0value", UDFParserErrorType.BadModeAttribute, modeAttribute);
					}
					break;

				case OmnilabTherapyModeCodes.Timed:
					switch (modeAttribute)
					{
						case OmnilabModeAttributeCodes.PrimeMode:
							therapyMode = TherapyModes.Timed;
							break;

						case OmnilabModeAttributeCodes.AutoSet:
							therapyMode = TherapyModes.AutoTimed;
							break;

						default:
							throw new UdfException("Bad\u00A0Mode\u00A0Attribute\u00A0Rx\u00A0value", UDFParserErrorType.BadModeAttribute, modeAttribute);
					}
					break;

				case OmnilabTherapyModeCodes.ASV:
					switch (modeAttribute)
					{
						case OmnilabModeAttributeCodes.PrimeMode:
							therapyMode = TherapyModes.ASV;
							break;

						default:
							throw new UdfException("Bad\u00A0Mode\u00A0Attribute\u00A0Rx\u00A0value", UDFParserErrorType.BadModeAttribute, modeAttribute);
					}
					break;

				default:
					throw new UdfException("Bad\u00A0Therapy\u00A0Mode\u00A0Rx\u00A0value", UDFParserErrorType.BadTherapyMode, therapyModeCode);
			}
			return therapyMode;
		}
	}
}
