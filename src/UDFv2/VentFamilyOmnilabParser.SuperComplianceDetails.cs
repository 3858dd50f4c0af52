/*
 * Decodes a version-5 periodic super compliance details packet from a vent-family device into
 * per-record pressure and flow events, raw key/value records and time-weighted sums for the
 * session summary. ParseSuperComplianceDetailsPacket walks the payload with a single
 * DataEnumerator cursor, reading a fixed run of fields per record. It adds the sums to a fresh
 * per-packet VentFamilyOmnilabSummaryBuilder, which is merged into the session's builder from
 * summaryBuilders only after every record has parsed. ParseSinglePressureValue shares that cursor
 * and makes the step onto each pressure field. The humidification helpers read a humidification
 * field through UDFv2ParsingSupport, open and close humidification periods on a summary builder
 * and return settings as string maps.
 */
using System;
using System.Collections.Generic;
using Encore.Utilities;
using CalveLin.TherapyDataContainers;
using CalveLin.TherapyDataContainers.DataParsing.Common;
using CalveLin.TherapyDataContainers.DataParsing.UDF;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyDataContainers.PTD.Events;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv2
{
    public partial class VentFamilyOmnilabParser
    {
        #region Methods

        public void ParseSuperComplianceDetailsPacket(UDFv2PeriodicPacket packet, TherapySession session)
        {
			// The field offsets below are hard-coded, so any content version other than 5 is
			// rejected before the payload is touched.
			uint formatVersion = packet.FamilyContentVersion;

            if (formatVersion != 5)
            {
                throw new UdfException("Unexpected Vent family content version:  " + formatVersion, UDFParserErrorType.UnexpectedContentFound, null);
            }

            // The 15 entries line up, in order, with the byte widths of the fields read per record
            // below: eleven two-byte values, three one-byte values (breath rate, triggered-breath
            // percentage, TiTot), then the two-byte unintentional leak.
            uint[] dataFormats = new uint[15] { 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 1, 1, 1, 2 };

            UDFv2ParsingSupport.ValidatePeriodicPacket(packet, session, true, 1, 15, dataFormats);

            if (packet.NumberOfDataRecords > 0)
            {
                // The reads below keep the cursor on the last byte consumed. Each two-byte field
                // is therefore preceded by a move onto its first byte, and the next record begins
                // with the move inside ParseSinglePressureValue.
                DataEnumerator eventEnumerator = new DataEnumerator(packet.RawUDFData, packet.PayloadStart, packet.PayloadLength);
                ByteManipulator bm = new ByteManipulator(true);

                IList<DeviceEvent> newEvents = new List<DeviceEvent>();

                System.DateTime packetStartTime = packet.TimeStamp.CtimeStructureToDateTime();
                TimeSpan timeSinceSessionStart = packetStartTime - session.SessionStartTime;

                // The connection is matched by start time within one second either way. A packet
                // stamped 12:00:00 matches a connection starting anywhere from 11:59:59 to
                // 12:00:01.
                PatientConnection connection = session.PatientConnections.Find(x => (x.ConnectionStart - packetStartTime).TotalSeconds <= 1 &&
                    (x.ConnectionStart - packetStartTime).TotalSeconds >= -1);

                if (connection == null)
                {
                    throw new UdfException(
                        string.Format("Could not find patient connection matching periodic packet connect time for Session : {0}, PacketStartTime : {1} ",
                                      session.SessionID.ToString(), packetStartTime),
                        UDFParserErrorType.ParsingError, packetStartTime);
                }

                // Fractional seconds are dropped by the cast. This budget is spent record by
                // record below, so records running past the end of the connection get a smaller
                // weight.
                uint connectionSecondsLeft = (uint)connection.ConnectionDuration.TotalSeconds;

                // secondsPerRecord is the weight applied to every accumulator for the current
                // record. Once it is lowered, it is never raised back to the nominal length.
                uint secondsPerRecord = packet.SecondsPerDataRecord;
                VentFamilyOmnilabSummaryBuilder periodicBuilder = new VentFamilyOmnilabSummaryBuilder(session);

                for (int i = 0; i < packet.NumberOfDataRecords; i++)
                {
                    RawEvent rawEvent = new RawEvent("Profile Sample " + i);

                    // truncate the last sample if less than a full sample duration remains in the connection 
                    if (connectionSecondsLeft < packet.SecondsPerDataRecord)
                    {
                        // For example, with a 130 s connection and 60 s records, the weights come
                        // out as 60, 60 and 10. Any further record gets 0 because
                        // connectionSecondsLeft has reached 0.
                        secondsPerRecord = connectionSecondsLeft;
                    }
                    // This subtraction cannot wrap, because secondsPerRecord never exceeds
                    // connectionSecondsLeft at this point.
                    connectionSecondsLeft = (uint)(connectionSecondsLeft - secondsPerRecord);

                    // The raw event records the end of this record's possibly truncated span,
                    // while the events below are stamped with timeSinceSessionStart, the start of
                    // the span.
                    TimeSpan offsetFromSessionStart = timeSinceSessionStart + TimeSpan.FromSeconds(secondsPerRecord);

                    rawEvent.Data.Add("TimeOffsetFromSessionStart", offsetFromSessionStart.ToString());
                    rawEvent.Data.Add("AbsoluteTime", (session.SessionStartTime + offsetFromSessionStart).ToString());

                    EventLocationWithinSession eventLocation = EventLocationWithinSession.MIDDLE_OF_SESSION;
                    // With a single record, that record is marked as the beginning of the session,
                    // not the end.
                    if (i == 0)
                    {
                        eventLocation = EventLocationWithinSession.BEGINNING_OF_SESSION;
                    }
                    else if (i >= packet.NumberOfDataRecords - 1)
                    {
                        eventLocation = EventLocationWithinSession.END_OF_SESSION;
                    }

                    // BiLevel Pressures.  Single pressure for CPAP, Bi-level pressure for APAP, BPAP.
                    float averagePressure = 0;
                    float averageAttainedIpap = 0;
                    // Both branches get past the same five two-byte pressure fields, CPAP and then
                    // four bi-level values, so the cursor ends in the same place whichever mode
                    // the session uses. Skipping 8 bytes covers the four bi-level fields, and
                    // skipping 2 covers the CPAP field.
                    if (session.TherapyMode.IsSinglePressureMode())
                    {
                        averagePressure = ParseSinglePressureValue(eventEnumerator, rawEvent.Data, "Average CPAP",
                                             0M, 60M, 0.01M,
                                             UDFParserErrorType.BadPressureAverage);

                        newEvents.Add(new PressurePointEvent(PressurePointEventType.AverageCPAP, timeSinceSessionStart, averagePressure, eventLocation));
                        // Each average is multiplied by the seconds its record covers, and
                        // TimeWeightedSampleCounter is summed with the same weights at the end of
                        // the loop.
                        periodicBuilder.AvgCpapAccumulator += averagePressure * secondsPerRecord;
                        // Move past the field unused by single pressure modes. 
                        eventEnumerator.TryMove(8);

                    }
                    else
                    {
                        // Move past the field unused by bi-level modes. 
                        eventEnumerator.TryMove(2);
                     
                        averageAttainedIpap = ParseSinglePressureValue(eventEnumerator, rawEvent.Data, "Average Attained IPAP",
                                             0M, 60M, 0.01M,
                                             UDFParserErrorType.BadBilevelPressureAverage);

                        newEvents.Add(new PressurePointEvent(PressurePointEventType.AverageAttainedIPAP, timeSinceSessionStart, averageAttainedIpap, eventLocation));
                        periodicBuilder.AvgIpapAccumulator += averageAttainedIpap * secondsPerRecord;

                        float minIpap = ParseSinglePressureValue(eventEnumerator, rawEvent.Data, "Minimum IPAP",
                                            0M, 60M, 0.01M,
                                            UDFParserErrorType.BadBilevelPressureAverage);

                        newEvents.Add(new PressurePointEvent(PressurePointEventType.MinimumIPAP, timeSinceSessionStart, minIpap, eventLocation));

                        float maxIpap = ParseSinglePressureValue(eventEnumerator, rawEvent.Data, "Maximum IPAP",
                                             0M, 60M, 0.01M,
                                             UDFParserErrorType.BadBilevelPressureAverage);

                        newEvents.Add(new PressurePointEvent(PressurePointEventType.MaximumIPAP, timeSinceSessionStart, maxIpap, eventLocation));

                        float averageAttainedEpap = ParseSinglePressureValue(eventEnumerator, rawEvent.Data, "Average Attained EPAP",
                                                        0M, 60M, 0.01M,
                                                        UDFParserErrorType.BadBilevelPressureAverage);

                        newEvents.Add(new PressurePointEvent(PressurePointEventType.AverageAttainedEPAP, timeSinceSessionStart, averageAttainedEpap, eventLocation));

                        periodicBuilder.AvgEpapAccumulator += averageAttainedEpap * secondsPerRecord;
                        // Pressure support is taken as the attained IPAP minus the attained EPAP.
                        // For example, 15.0 and 5.0 over a 60 s record add 600 to this
                        // accumulator.
                        periodicBuilder.AvgPressureSupportAccumulator += (averageAttainedIpap - averageAttainedEpap) * secondsPerRecord;
                    }

                    // This steps from the last byte of the final pressure field onto the first
                    // byte of the exhaled tidal volume.
                    eventEnumerator.TryMoveNext();


                    // Avg Exhaled Tidal Volume
                    uint averageExhaledTidalVolume = bm.TryTwoByte(eventEnumerator);
                    rawEvent.Data.Add("Average Exhaled Tidal Volume", averageExhaledTidalVolume.ToString());

                    newEvents.Add(new FlowEvent(FlowEventType.AverageExhaledTidalVolume, timeSinceSessionStart, averageExhaledTidalVolume));
                    periodicBuilder.AvgExhaledTidalVolumeAccumulator += averageExhaledTidalVolume * secondsPerRecord;
                    eventEnumerator.TryMoveNext(); //move to the beginning of minimum exhaled tidal volume


                    // Minimum Exhaled Tidal Volume
                    uint minExhaledTidalVolume = bm.TryTwoByte(eventEnumerator);
                    rawEvent.Data.Add("Minimum Exhaled Tidal Volume", minExhaledTidalVolume.ToString());

                    // store the minimum exhaled tidal volume seen over the whole session.
                    periodicBuilder.RecordMinExhaledTidalVolumeSample(minExhaledTidalVolume);
                    eventEnumerator.TryMoveNext(); //move to the beginning of maximum exhaled tidal volume


                    // Maximum Exhaled Tidal Volume
                    uint maxExhaledTidalVolume = bm.TryTwoByte(eventEnumerator);
                    rawEvent.Data.Add("Maximum Exhaled Tidal Volume", maxExhaledTidalVolume.ToString());

                    // store the maximum exhaled tidal volume seen over the whole session
                    periodicBuilder.RecordMaxExhaledTidalVolumeSample(maxExhaledTidalVolume);
                    eventEnumerator.TryMoveNext(); //move to the beginning of average total leak


                    // Average Total Leak
                    uint averageLeak = bm.TryTwoByte(eventEnumerator);
                    // The raw value is in tenths. For example, a raw 235 becomes 23.5.
                    float averageTotalLeak = (float)(Math.Round(averageLeak * 0.1f, 1));
                    rawEvent.Data.Add("Average Total Leak", averageTotalLeak.ToString());

                    newEvents.Add(new FlowEvent(FlowEventType.AverageTotalLeak, timeSinceSessionStart, averageTotalLeak));
                    periodicBuilder.AvgTotalLeakAccumulator += averageTotalLeak * secondsPerRecord;
                    eventEnumerator.TryMoveNext(); //move to the beginning of average peak inspiratory flow


                    // Average Peak Inspiratory Flow                   
                    uint averagePeakInspiratoryFlow = bm.TryTwoByte(eventEnumerator);

                    // average resolution is not explicitely defined by spec.  assuming it is same as instantaneous
                    float peakInspFlow = (float)Math.Round((float)(averagePeakInspiratoryFlow * 0.1f), 1);
                    rawEvent.Data.Add("Average Peak Inspiratory Flow", peakInspFlow.ToString());

                    newEvents.Add(new FlowEvent(FlowEventType.AveragePeakInspiratoryPatientFlow, timeSinceSessionStart, peakInspFlow));
                    periodicBuilder.AvgPeakInspiratoryPatientFlowAccumulator += peakInspFlow * secondsPerRecord;
                    eventEnumerator.TryMoveNext(); //advance to average minute ventilation


                    // Average Minute Ventilation                   
                    uint averageMinuteVentilation = bm.TryTwoByte(eventEnumerator);
                    float avgMinVent = (float)Math.Round(averageMinuteVentilation * 0.1f, 1);
                    rawEvent.Data.Add("Average Minute Ventilation", avgMinVent.ToString());

                    newEvents.Add(new FlowEvent(FlowEventType.AverageMinuteVentilation, timeSinceSessionStart, avgMinVent));
                    // No move follows here. The three one-byte fields below are each read with
                    // TryGetNext, and the offsets line up only if that call advances onto its byte
                    // before reading it.
                    periodicBuilder.AvgMinuteVentilationAccumulator += avgMinVent * secondsPerRecord;


                    // Average Breath Rate
                    byte averageBreathRate = eventEnumerator.TryGetNext();
                    rawEvent.Data.Add("Average Breath Rate", averageBreathRate.ToString());

                    newEvents.Add(new FlowEvent(FlowEventType.AverageBreathRate, timeSinceSessionStart, averageBreathRate));
                    periodicBuilder.AvgBreathRateAccumulator += averageBreathRate * secondsPerRecord;


                    // Average % of Spn Trigg Breaths
                    byte averagePctSpnTriggeredBreaths = eventEnumerator.TryGetNext();
                    rawEvent.Data.Add("Average Pct of Triggered Breaths", averagePctSpnTriggeredBreaths.ToString());

                    newEvents.Add(new FlowEvent(FlowEventType.AveragePercentOfPatientTriggeredBreaths, timeSinceSessionStart, averagePctSpnTriggeredBreaths));
                    periodicBuilder.AvgPercentOfPatientTriggeredBreathsAccumulator += averagePctSpnTriggeredBreaths * secondsPerRecord;


                    // Average % of TiTot
                    byte averagePctTiTot = eventEnumerator.TryGetNext();
                    // TiTot goes only into the raw event data; it produces no event and feeds no
                    // accumulator.
                    rawEvent.Data.Add("Average Pct of TiTot", averagePctTiTot.ToString());
                    // This steps from the TiTot byte onto the first byte of the signed
                    // unintentional leak.
                    eventEnumerator.TryMoveNext();


                    // Average Unintentional Leak
                    int averageUnintendedLeak = bm.TryTwoByteSigned(eventEnumerator);
                    float averageLeakValue = 0.0f;
                    // A negative reading is recorded as 0.0 and adds nothing to the accumulator. A
                    // raw 57 becomes 5.7, while a raw -5 becomes 0.0.
                    if (averageUnintendedLeak >= 0)
                    {
                        averageLeakValue = (float)Math.Round(averageUnintendedLeak * 0.1f, 1);
                    }

                    rawEvent.Data.Add("Average Unintentional Leak", averageLeakValue.ToString());
                    newEvents.Add(new FlowEvent(FlowEventType.AverageUnintendedLeak, timeSinceSessionStart, averageLeakValue));
                    periodicBuilder.AvgUnintendedLeakAccumulator += averageLeakValue * secondsPerRecord;

                    if (rawEvent != null)
                    {
                        packet.RawEvents.Add(rawEvent);
                    }

                    // The event clock advances by the full nominal record length even when the
                    // weight was truncated, so event timestamps stay on the nominal grid.
                    timeSinceSessionStart += TimeSpan.FromSeconds(packet.SecondsPerDataRecord);
                    // This counter is summed from the same weights used for the accumulators, so a
                    // zero-weight record adds to neither.
                    periodicBuilder.TimeWeightedSampleCounter += secondsPerRecord;
                }

                //Once all samples for the periodic packet are accumulated into the builder.
                //Add the accumulator values to the comprehensive summary with proper bookeeping done internally.
                VentFamilyOmnilabSummaryBuilder summaryBuilder = null;
                // The session's builder must already be registered in summaryBuilders under this
                // SessionID before this packet is parsed.
                summaryBuilders.TryGetValue(session.SessionID, out summaryBuilder);
                if (summaryBuilder == null)
                {
                    throw new UdfException("Could not find summary builder for session " + session.SessionID.ToString(), UDFParserErrorType.UnexpectedContentFound, null);
                }
                // Merging and logging happen only after every record has parsed. An exception
                // thrown mid-loop leaves the session builder and EventLog untouched, although raw
                // events for earlier records are already in packet.RawEvents.
                summaryBuilder.Merge(periodicBuilder);

                session.EventLog.AddRange(newEvents);
                OmnilabTherapyData deviceData = session.DeviceSpecificTherapySessionData as OmnilabTherapyData;
                // The flag is OR'ed, so once any packet sets it, a later packet cannot clear it.
                deviceData.ContainsSuperComplianceDetailsContent |= packet.NumberOfDataRecords != 0;
            }
        }

        /// <summary>
        /// Copies all KVPs in the source dictionary into the destination dictionary, without overwriting the destination dictionary.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="destination"></param>
        private static void Merge(Dictionary<string, string> source, Dictionary<string, string> destination)
        {
            // If either dictionary is null, nothing is copied. For a key present in both, the
            // destination keeps its own value.
            if (source != null && destination != null)
            {
                foreach (KeyValuePair<string, string> pair in source)
                {
                    if (!destination.ContainsKey(pair.Key))
                    {
                        destination.Add(pair.Key, pair.Value);
                    }
                }
            }
        }

		/// <summary>
		/// Reads one humidification field from the cursor and opens a humidification period at
		/// session start (TimeSpan.Zero). It stores the method and its settings on the session's
		/// OmnilabTherapyData and returns a map holding the method plus only the settings that
		/// apply to it.
		/// </summary>
		public static Dictionary<string, string> ParseHeatedTubeHumidificationField(TherapySession session, DataEnumerator eventEnumerator, VentFamilyOmnilabSummaryBuilder summaryBuilder)
        {
            int heatedTubeSetting = 0;
            int humidityLevelSetting = 0;
            int humidifierSetting = 0;

            Dictionary<string, string> fields = new Dictionary<string, string>();

            HumidificationMethod humidificationMethod = (HumidificationMethod) (-1);

            //extract the data and assign it to callingMethod
            UDFv2ParsingSupport.ExtractHeatedTubeHimidificationFieldForVent(eventEnumerator, out humidificationMethod, out heatedTubeSetting, out humidityLevelSetting, out humidifierSetting);
            // The period is opened before the null check below. If the session data is not
            // OmnilabTherapyData, the builder has already been updated when the exception is
            // thrown.
            summaryBuilder.HumidificationPeriodStarts(TimeSpan.Zero, humidificationMethod, heatedTubeSetting, humidityLevelSetting, humidifierSetting);
			fields.Add("HumidificationMethod", humidificationMethod.ToString());

            OmnilabTherapyData omnilabSession = session.DeviceSpecificTherapySessionData as OmnilabTherapyData;

			if (omnilabSession == null)
            {
                throw new UdfException("Unexpected null value of OmnilabTherapySession", UDFParserErrorType.UnexpectedContentFound);
            }            

            omnilabSession.HumidificationMethod = humidificationMethod;
			// HeatedWire and Passover report the humidifier setting, and HeatedTube reports the
			// tube and humidity levels. Any other method value records only the method and leaves
			// the session's setting properties unchanged.
			switch (humidificationMethod)
			{
				case HumidificationMethod.HeatedWire:
				case HumidificationMethod.Passover:
					fields.Add("HumidifierSetting", humidifierSetting.ToString());
					omnilabSession.HumidifierSetting = humidifierSetting;
				break;
				case HumidificationMethod.HeatedTube:
					fields.Add("HeatedTubeSetting", heatedTubeSetting.ToString());
					fields.Add("HumidityLevelSetting", humidityLevelSetting.ToString());
					omnilabSession.HeatedTubeSetting = heatedTubeSetting;
					omnilabSession.HumidityLevelSetting = humidityLevelSetting;
				break;
			}

            return fields;
        }

        /// <summary>
        /// Handles a mid-session humidification change by closing the current period and opening
        /// the new one at the same timeSinceSessionStart, so consecutive periods abut with no gap.
        /// The returned raw event uses spaced key names, unlike the map from
        /// ParseHeatedTubeHumidificationField.
        /// </summary>
        private static RawEvent ParseHumidificationChange(TherapySession session, DataEnumerator eventEnumerator, VentFamilyOmnilabSummaryBuilder summaryBuilder, TimeSpan timeSinceSessionStart)
        {
            RawEvent rawEvent = new RawEvent(OmnilabComplianceEventCodes.HumidificationSettinsgChanged.ToString());

            rawEvent.Data.Add("Relative Timestamp", timeSinceSessionStart.ToString());

			summaryBuilder.HumidificationPeriodEnds(timeSinceSessionStart);

            HumidificationMethod humidificationMethod = (HumidificationMethod)(-1);
            int heatedTubeSetting = 0;
            int humidityLevelSetting = 0;
            int humidifierSetting = 0;

            UDFv2ParsingSupport.ExtractHeatedTubeHimidificationFieldForVent(eventEnumerator, out humidificationMethod, out heatedTubeSetting, out humidityLevelSetting, out humidifierSetting);
            rawEvent.Data.Add("Humidification Method", humidificationMethod.ToString());

            // The same split by method as in ParseHeatedTubeHumidificationField applies here: tube
            // and humidity levels for HeatedTube, the humidifier setting for HeatedWire or
            // Passover, and nothing extra for any other value.
            if (humidificationMethod == HumidificationMethod.HeatedTube)
            {
                rawEvent.Data.Add("Heated Tube Setting", heatedTubeSetting.ToString());
                rawEvent.Data.Add("Humidity Level Setting", humidityLevelSetting.ToString());
            }
            else if (humidificationMethod == HumidificationMethod.HeatedWire || humidificationMethod==HumidificationMethod.Passover)
            {
                rawEvent.Data.Add("Humidifier Setting", humidifierSetting.ToString());
            }
			
            summaryBuilder.HumidificationPeriodStarts(timeSinceSessionStart, humidificationMethod, heatedTubeSetting, humidityLevelSetting, humidifierSetting);
            return rawEvent;
        }

        /// <summary>
        /// Steps the shared cursor onto the field and reads it as two bytes with the class-level
        /// byteManipulator rather than the caller's local one. It scales the value to pressure
        /// units, records it and validates it, returning the float for events and accumulators.
        /// </summary>
        private float ParseSinglePressureValue(DataEnumerator eventEnumerator,
            Dictionary<string, string> settings, string settingName,
            System.Decimal minPressure, System.Decimal maxPressure, System.Decimal resolution,
            UDFParserErrorType error)
        {
            eventEnumerator.TryMoveNext(); // at this point, we are at the beginning of this setting.

            uint averagePressure = byteManipulator.TryTwoByte(eventEnumerator);
            // The raw value is in hundredths and is rounded to one decimal: a raw 1234 gives 12.34
            // and then 12.3. Math.Round on a decimal rounds halves to even, so 12.25 gives 12.2
            // and 12.35 gives 12.4.
            float pressureValue = (float)(Math.Round(averagePressure * 0.01M, 1));
            // The value is added before it is validated, so a rejected value is still present in
            // the raw data when the exception propagates. Dictionary.Add throws on a repeated key,
            // so each settingName may be used only once per dictionary.
            settings.Add(settingName, pressureValue.ToString());

            // The range check applies to the rounded value. A raw 6005 gives 60.05, which rounds
            // to 60.0 and passes, while a raw 6006 gives 60.1 and is rejected.
            if ((decimal)pressureValue < minPressure || (decimal)pressureValue > maxPressure || ((decimal)pressureValue % resolution) != 0)
            {
                throw new UdfException("Bad Pressure value", error, pressureValue);
            }

            return pressureValue;
        }
        #endregion
    }
}
