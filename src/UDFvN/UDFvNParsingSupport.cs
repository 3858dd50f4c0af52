/*
 * Helpers for decoding periodic (waveform) packets, humidification settings and per-session
 * pressure histograms from UDFvN therapy downloads. ParsePeriodicPacket first runs
 * ValidatePeriodicPacket, then finds or creates the session's flow and pressure channels, splits
 * the interleaved payload into one byte stream per channel, and appends each stream through
 * AddDataToChannel. ConstructSessionHistogram walks a session's event log once, accumulating time
 * spent at each rounded pressure through UpdatePressureDuration, then writes those totals with
 * RecordSecondsAtPressureIntoHistogram and adds snore counts. ParseHeatedTubeHumidificationField
 * stands apart: it unpacks two bit-packed bytes from an event enumerator into humidifier settings.
 */
using System;
using System.Collections.Generic;
using CalveLin.TherapyDataContainers;
using CalveLin.TherapyDataContainers.DataParsing.Common;
using CalveLin.TherapyDataContainers.DataParsing.UDF;
using Encore.Exception;
using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyDataContainers.PTD.Events;
using CalveLin.TherapyDataContainers.PTD.Periodic;
using CalveLin.TherapyDataContainers.PTD.Statistics;
using CalveLin.TherapyDataContainers.PTD.Statistics.Histogram;
using Encore.Utilities;
using CalveLin.TherapyParsing.UDF.Decoders.UDFv2;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3;


namespace CalveLin.TherapyParsing.UDF.Decoders.UDFvN
{
    public static class UDFvNParsingSupport
    {
        /// <summary>
        /// Chooses the channel descriptor whose type code is 1; GetPeriodicChannelDescriptor uses
        /// it to locate the pressure channel.
        /// </summary>
        private static Predicate<UDFvNPeriodicPacket.ChannelDescriptor> pressurePredicate = x => x.ChannelTypeCode == 1u;

        /// <summary>
        /// Groups the validation limits that ParsePeriodicPacket hands one by one to
        /// ValidatePeriodicPacket.
        /// </summary>
        public struct PeriodicPacketValidationInformtion
        {
            public int NumberOfoverflowRecordsAllowed { get; set; }
            public uint ExpectedMaxNumberOfChannels { get; set; }
            /// <summary>
            /// Bytes per sample for each channel, in descriptor order; it needs at least as many
            /// entries as the packet has channels.
            /// </summary>
            public uint[] ExpectedSampleSizePerChannel { get; set; }
            public bool InsistOnActiveConnection { get; set; }
        }

        /// <summary>
        /// Holds positions of the flow and pressure channels within a packet's descriptor list.
        /// </summary>
        public struct PeriodicPacketChannelIndex
        {
            public int FlowChannelIndex { get; set; }
            public int PressureChannelIndex { get; set; }
        }

        public static void ValidatePeriodicPacket(UDFvNPeriodicPacket packet, TherapySession session,
                                                  bool insistOnActiveConnection,
                                                  int numberOfOverflowRecordsAllowed, uint expectedMaxNumberOfChannels,
                                                  uint[] expectedSampleSizePerChannel)
        {
            // The channel count must equal the expected value exactly, not merely stay below it.
            if (packet.NumberOfChannels != expectedMaxNumberOfChannels)
            {
                throw new UdfException("Bad number of periodic channels",
                                       UDFParserErrorType.BadNumberOfPeriodicChannels,
                                       packet.NumberOfChannels);
            }

            if ((packet.ChannelDescriptors == null) || (packet.ChannelDescriptors.Count != packet.NumberOfChannels))
            {
                throw new UdfException("Bad periodic packet channel descriptor",
                                       UDFParserErrorType.BadPeriodicPacketChannelDescriptor);
            }

            // compute expected sample size of the packet
            uint extectedNumberOfSamples = 0;
            // Payload length per record is the sum over channels of samples times sample size.
            // With flow at 25 one-byte samples and pressure at 5, each record is 30 bytes, so 60
            // records need a 1800-byte payload.
            for (int i = 0; i < packet.NumberOfChannels; ++i)
            {
                extectedNumberOfSamples += packet.ChannelDescriptors[i].SamplesPerDataRecord*
                                           expectedSampleSizePerChannel[i];
            }

            uint totalExpectedSampleSize = extectedNumberOfSamples*packet.NumberOfDataRecords;
            if (totalExpectedSampleSize != packet.PayloadLength)
            {
                throw new UdfException("Unexpected number of periodic samples",
                                       UDFParserErrorType.UnexpectedNumberOfPeriodicSamples, packet.PayloadLength);
            }

            // Only the start is checked against the session start here; the end checks below run
            // only when the packet carries samples.
            DateTime reportedStart = Conversions.CtimeStructureToDateTime(packet.TimeStamp);

            if (reportedStart < session.SessionStartTime)
            {
                throw new UdfException("Periodic data starts outside the session", UDFParserErrorType.BeforeSession,
                                       reportedStart);
            }

            if (totalExpectedSampleSize > 0)
            {
                // End time is records times seconds per record; 60 records of 1 second end one
                // minute after the start.
                DateTime reportedEnd = reportedStart +
                                       TimeSpan.FromSeconds(packet.NumberOfDataRecords*packet.SecondsPerDataRecord);

                // With an active connection required, the start must fall inside a connection
                // returned by FindConnection, and the end is measured against that connection
                // rather than the session.
                if (insistOnActiveConnection == true)
                {
                    PatientConnection connection = session.FindConnection(reportedStart);

                    if (connection == null)
                    {
                        throw new UdfException("Periodic data start outside of a patient connection",
                                               UDFParserErrorType.NotInConnection, reportedStart);
                    }

                    // The allowance is seconds per record times the number of overflow records
                    // permitted. At 1 second per record with 2 records allowed, data may end up to
                    // 2 seconds past the connection end.
                    if (reportedEnd >
                        connection.ConnectionStart + connection.ConnectionDuration +
                        TimeSpan.FromSeconds(packet.SecondsPerDataRecord*numberOfOverflowRecordsAllowed))
                    {
                        throw new UdfException("Periodic data end outside of a patient connection",
                                               UDFParserErrorType.NotInConnection, reportedEnd);
                    }
                }
                else if (reportedEnd >
                         session.SessionStartTime + session.Duration +
                         TimeSpan.FromSeconds(packet.SecondsPerDataRecord*numberOfOverflowRecordsAllowed))
                {
                    throw new UdfException("Periodic data ends outside the session", UDFParserErrorType.AfterSession,
                                           reportedEnd);
                }
            }
        }

        /// <summary>
        /// Appends a byte stream to a channel, extending the wavelet that ends exactly at
        /// dataStartTime, or else starting a new wavelet. The data must not begin before the end of
        /// any wavelet scanned ahead of a match.
        /// </summary>
        public static void AddDataToChannel(List<byte> data, bool dataIsSigned, DateTime dataStartTime, PeriodicChannel channel)
        {
            PeriodicWavelet existingWavelet = null;
            foreach (PeriodicWavelet wavelet in channel.WaveLets.Values)
            {
                // An exact match between the new start and an existing wavelet's end means the
                // packet continues that wavelet, so the scan stops at the first one.
                if (dataStartTime == (wavelet.Start + channel.DurationOfWavelet(wavelet)))
                {
                    existingWavelet = wavelet;
                    break;
                }

                // Any wavelet reached before a match that ends after the new start, including one
                // that begins later, counts as overlapping time and rejects the packet.
                if (dataStartTime < wavelet.Start + channel.DurationOfWavelet(wavelet))
                {
                    throw new UdfException("Two periodic packets overlap in time", UDFParserErrorType.TwoPacketsOverlap,
                                           dataStartTime);
                }
            }

            if (existingWavelet != null)
            {
                existingWavelet.AddData(data, dataIsSigned);
            }
            else
            {
                // An ArgumentException from channel.Add is reported as two packets sharing a
                // timestamp.
                try
                {
                    channel.Add(new PeriodicWavelet(dataStartTime, data, dataIsSigned));
                }
                catch (ArgumentException)
                {
                    throw new UdfException("Two periodic packets with same timestamp",
                                           UDFParserErrorType.PacketTimestampRace, dataStartTime);
                }
            }
        }

        /// <summary>
        /// Both out values and settings are reset first, so any setting that the detected method
        /// does not use comes back as 0.
        /// </summary>
        public static void ParseHeatedTubeHumidificationField(DataEnumerator eventEnumerator, RawEvent rawEvent,
                                                              out HumidificationMethod humidificationMethod,
                                                              out int heatedTubeSetting,
                                                              out int humidityLevelSetting, out int humidifierSetting)
        {
            // -1 marks "not decoded"; it stays only when the 3-bit value matches no defined enum
            // member, and that case raises an exception.
            humidificationMethod = (HumidificationMethod)(-1);
            heatedTubeSetting = humidityLevelSetting = humidifierSetting = 0;

            // Note that it is important to invoke eventEnumerator.TryGetNext twice in the order listed here
            byte first = eventEnumerator.TryGetNext();
            // Both bytes are read before any check, so the enumerator always advances by two, even
            // when decoding later throws. The call order decides which byte is first and which is
            // second.
            byte second = eventEnumerator.TryGetNext();

            // The method sits in bits 7-5 of the first byte. For example 0xA8 (1010 1000) gives
            // method 5 and, in bits 4-2, a humidifier field of 2.
            int method = (first >> 5) & 7;
            if (Enum.IsDefined(typeof(HumidificationMethod), method))
            {
                humidificationMethod = (HumidificationMethod)Enum.ToObject(
                    typeof(HumidificationMethod), method);
            }

            if (humidificationMethod == (HumidificationMethod)(-1))
            {
                throw new UdfException("Bad Humidification method",
                                       UDFParserErrorType.BadHumidificationMethod, humidificationMethod);
            }

            if (rawEvent != null)
            {
                // Values go into rawEvent before their range checks, so a rejected value is still
                // recorded ahead of the exception.
                rawEvent.Data.Add("Humidification Method", humidificationMethod.ToString());
            }

            if (humidificationMethod == HumidificationMethod.HeatedTube)
            {
                // The heated tube setting sits in bits 7-5 of the second byte, so it can read 0-7;
                // only 0-5 are accepted.
                heatedTubeSetting = (second >> 5) & 7;

                if (rawEvent != null)
                {
                    rawEvent.Data.Add("Heated Tube Setting", heatedTubeSetting.ToString());
                }

                if (heatedTubeSetting > 5)
                {
                    throw new UdfException("Bad Heated Tube setting",
                                           UDFParserErrorType.BadHeatedTubeSetting,
                                           heatedTubeSetting);
                }

                // A tube setting of 0 forces the humidity level to 0 without reading bits 4-2 of
                // the second byte.
                if (heatedTubeSetting == 0)
                {
                    humidityLevelSetting = 0;
                }
                else
                {
                    humidityLevelSetting = (second >> 2) & 7;
                }

                if (rawEvent != null)
                {
                    rawEvent.Data.Add("Humidity Level Setting", humidityLevelSetting.ToString());
                }

                if (humidityLevelSetting > 3)
                {
                    throw new UdfException("Bad Humidity Level setting", UDFParserErrorType.BadHumidityLevelSetting,
                                           humidityLevelSetting);
                }
            }
            else if (humidificationMethod == HumidificationMethod.Humidifier ||
                     humidificationMethod == HumidificationMethod.QSeriesHumidifier)
            {
                // For humidifier methods the setting comes from bits 4-2 of the first byte, and
                // the second byte is not used.
                humidifierSetting = (first >> 2) & 7;
                if (rawEvent != null)
                {
                    rawEvent.Data.Add("Humidifier Setting", humidifierSetting.ToString());
                }

                if (humidifierSetting > 5)
                {
                    throw new UdfException("Bad Humidifier setting", UDFParserErrorType.BadHumidifierSetting,
                                           humidifierSetting);
                }
            }
        }

        /// <summary>
        /// Validation runs before any channel is created or data copied, so a packet that fails
        /// leaves the download and session untouched.
        /// </summary>
        public static void ParsePeriodicPacket(UDFvNPeriodicPacket packet, TherapySession session, 
            UDFDownload udfDownload, PeriodicPacketValidationInformtion validationInfo)
        {
            ValidatePeriodicPacket(packet, session,
                                                     validationInfo.InsistOnActiveConnection,
                                                     validationInfo.NumberOfoverflowRecordsAllowed,
                                                     validationInfo.ExpectedMaxNumberOfChannels,
                                                     validationInfo.ExpectedSampleSizePerChannel);

            PeriodicChannel flowChannel = null;
            PeriodicChannel pressureChannel = null;
            List<Channel> channels = null;
            UDFvNPeriodicPacket.ChannelDescriptor pressureDescriptor = GetPeriodicChannelDescriptor(packet, PeriodicChannelTypes.Pressure);
            UDFvNPeriodicPacket.ChannelDescriptor flowDescriptor = GetPeriodicChannelDescriptor(packet, PeriodicChannelTypes.Flow);
            // Pressure handling is skipped entirely when its descriptor reports zero samples per
            // record; flow is always processed.
            bool hasPressure = pressureDescriptor.SamplesPerDataRecord == 0 ? false : true;

            // A channel list is created and registered the first time a session is seen. Existing
            // channels are looked up only when the list already existed, and pressure only when
            // the packet carries it.
            if (!udfDownload.ChannelSets.TryGetValue(session.SessionID, out channels))
            {
                channels = new List<Channel>();
                udfDownload.ChannelSets.Add(session.SessionID, channels);
            }
            else
            {
                flowChannel =
                    udfDownload.FindPeriodicChannel(session.SessionID, PeriodicChannelTypes.Flow);
                if (hasPressure == true)
                {
                    pressureChannel = udfDownload.FindPeriodicChannel(session.SessionID,
                    PeriodicChannelTypes.Pressure);
                }
            }

            if (flowChannel == null)
            {
                // Precision is milliseconds per sample with integer division. For example, 1
                // second per record and 25 samples gives 40; 1 second and 3 samples gives 333.
                uint precision = (packet.SecondsPerDataRecord*1000)/flowDescriptor.SamplesPerDataRecord;

                // Flow is stored as signed bytes (-128..127), which matches the true signed flag
                // used when its data is added.
                PeriodicChannelInfo channelInfo = new PeriodicChannelInfo(precision, PeriodicChannelTypes.Flow,
                                                                          -128, 127);

                flowChannel = new PeriodicChannel(channelInfo);
                channels.Add(flowChannel);
            }

            if (hasPressure == true && pressureChannel == null)
            {
                uint precision = (packet.SecondsPerDataRecord*1000)/pressureDescriptor.SamplesPerDataRecord;

                // Pressure is stored as unsigned bytes (0..255), which matches the false signed
                // flag used when its data is added.
                PeriodicChannelInfo channelInfo = new PeriodicChannelInfo(precision, PeriodicChannelTypes.Pressure,
                                                                          0, 255);

                pressureChannel = new PeriodicChannel(channelInfo);
                channels.Add(pressureChannel);
            }

            List<byte> flowRawDataStream = new List<byte>();
            List<byte> pressureRawDataStream = new List<byte>();
            // The payload is interleaved record by record: within each record, every descriptor's
            // samples follow in descriptor order. With flow 25 and pressure 5, bytes 0-24 are
            // flow, 25-29 pressure, 30-54 flow again, and so on.
            int index = (int)packet.PayloadStart;
            for (int i = 0; i < packet.NumberOfDataRecords; ++i)
            {

                foreach (UDFvNPeriodicPacket.ChannelDescriptor descriptor in packet.ChannelDescriptors)
                {
                    // Channels are matched by type code against the selected flow and pressure
                    // descriptors, and each sample is read as one byte.
                    if (descriptor.ChannelTypeCode == flowDescriptor.ChannelTypeCode)
                    {
                        for (int j = 0; j < (int)descriptor.SamplesPerDataRecord; ++j)
                        {
                            flowRawDataStream.Add(packet.RawUDFData[index++]);
                        }
                    }
                    else if (descriptor.ChannelTypeCode == pressureDescriptor.ChannelTypeCode)
                    {
                        for (int j = 0; j < (int)descriptor.SamplesPerDataRecord; ++j)
                        {
                            pressureRawDataStream.Add(packet.RawUDFData[index++]);
                        }
                    }
                    else
                    {
                        // ignore channels that are not understood
                        for (int j = 0; j < (int)descriptor.SamplesPerDataRecord; ++j)
                        {
                            // Unrecognised channels still advance the index past their samples,
                            // which keeps later channels aligned.
                            ++index;
                        }
                    }
                }
            }

            // Both streams share the packet timestamp as their start, so flow and pressure
            // wavelets stay aligned in time.
            DateTime startTime = Conversions.CtimeStructureToDateTime(packet.TimeStamp);
            AddDataToChannel(flowRawDataStream, true, startTime, flowChannel);
            if (hasPressure == true)
            {
                AddDataToChannel(pressureRawDataStream, false, startTime, pressureChannel);
            }

            // The flag is set only after the data has been added; an exception from
            // AddDataToChannel leaves it unchanged.
            session.HasPeriodicData = true;
        }

        /// <summary>
        /// Adds exactly one SecondsAtPressure statistic to every pressure entry in the histogram.
        /// The value comes from the duration table that matches the entry's pressure type, keyed by
        /// its integer pressure.
        /// </summary>
        public static void RecordSecondsAtPressureIntoHistogram(PressureHistogram histogram,
            IDictionary<int, TimeSpan> cpapPressureDurations, IDictionary<int, TimeSpan> epapPressureDurations,
            IDictionary<int, TimeSpan> ipapPressureDurations)
        {
            foreach (HistogramCountersAtPressure countersAtPressure in histogram)
            {
                // Entries with no recorded duration, or with a pressure type other than CPAP, EPAP
                // or IPAP, receive 0 seconds.
                uint seconds = 0;
                switch ((PressureType)countersAtPressure.HistogramPressureType)
                {
                    case PressureType.Cpap:
                        if (cpapPressureDurations.ContainsKey(countersAtPressure.Pressure))
                        {
                            TimeSpan duration = cpapPressureDurations[countersAtPressure.Pressure];
                            // The cast truncates fractional seconds; a duration of 90.7 seconds is
                            // recorded as 90.
                            seconds = (uint)duration.TotalSeconds;
                        }
                        break;

                    case PressureType.Epap:
                        if (epapPressureDurations.ContainsKey(countersAtPressure.Pressure))
                        {
                            TimeSpan duration = epapPressureDurations[countersAtPressure.Pressure];
                            seconds = (uint)duration.TotalSeconds;
                        }
                        break;

                    case PressureType.Ipap:
                        if (ipapPressureDurations.ContainsKey(countersAtPressure.Pressure))
                        {
                            seconds = (uint)ipapPressureDurations[countersAtPressure.Pressure].TotalSeconds;
                        }
                        break;
                }

                HistogramCounterStatistic statistic =
                    new HistogramCounterStatistic(HistogramCounterTypes.SecondsAtPressure, seconds);
                countersAtPressure.Add(statistic);
            }
        }

        /// <summary>
        /// Accumulates time per integer pressure, starting from zero on first use. Adding 3 minutes
        /// to pressure 10, which already holds 5 minutes, leaves 8 minutes.
        /// </summary>
        public static void UpdatePressureDuration(IDictionary<int, TimeSpan> list, int pressure, TimeSpan duration)
        {
            if (list.ContainsKey(pressure) == false)
            {
                list[pressure] = TimeSpan.Zero;
            }

            list[pressure] = list[pressure] + duration;
        }

        public static void ConstructSessionHistogram(TherapySession session, Dictionary<PressureType, SnoreCounter> snoreCounters)
        {
            // CPAP snore counts cannot be combined with any other pressure type in a single
            // session histogram.
            if (snoreCounters.Count > 1 && (snoreCounters.ContainsKey(PressureType.Cpap) == true))
            {
                throw new UdfException("Incompatible Pressures Combined in Snores-At-Pressure events",
                                       UDFParserErrorType.DataVariance);
            }

            UDFHistogramBuilder histogramBuilder = new XpapFamilyQSeriesAndNirvanaHistogramBuilder(
                session.SessionStartTime, session.TherapyMode);
            PressurePointEvent currentCpapEvent = null;
            PressurePointEvent currentEpapEvent = null;
            PressurePointEvent currentIpapEvent = null;

            // Each table maps a rounded pressure to the total time spent at it. An interval is
            // credited only when a later event closes it.
            IDictionary<int, TimeSpan> cpapPressureDurations = new SortedList<int, TimeSpan>();
            IDictionary<int, TimeSpan> epapPressureDurations = new SortedList<int, TimeSpan>();
            IDictionary<int, TimeSpan> ipapPressureDurations = new SortedList<int, TimeSpan>();

            foreach (DeviceEvent dbEvent in session.EventLog)
            {
                // Pressure points logged during a check are ignored entirely: they neither close
                // intervals nor change the builder's current pressure.
                if (dbEvent is PressurePointEvent && dbEvent.LocationLogged != EventLocationWithinSession.DuringCheck)
                {
                    PressurePointEvent ppEvent = (PressurePointEvent)dbEvent;
                    switch (ppEvent.Type)
                    {
                        case PressurePointEventType.Cpap:
                            // A new point of the same type closes the previous interval and
                            // credits the elapsed time to the previous point's pressure. A CPAP
                            // 8.0 point at 0:10 followed by CPAP 10.0 at 0:40 adds 30 minutes to
                            // pressure 8.
                            if (currentCpapEvent != null)
                            {
                                UpdatePressureDuration(cpapPressureDurations,
                                    (int)Math.Round(currentCpapEvent.Pressure),
                                    ppEvent.EventRelativeTime - currentCpapEvent.EventRelativeTime);
                            }
                            // A point logged at power-up still sets the builder's current
                            // pressure, but it does not open an interval, so time after it is not
                            // credited until the next point of that type.
                            currentCpapEvent = ppEvent.LocationLogged == EventLocationWithinSession.PowerUp ? null : ppEvent;
                            histogramBuilder.CpapPressure = (int)Math.Round(ppEvent.Pressure);
                            break;

                        case PressurePointEventType.Epap:
                            if (currentEpapEvent != null)
                            {
                                UpdatePressureDuration(epapPressureDurations,
                                    (int)Math.Round(currentEpapEvent.Pressure),
                                    ppEvent.EventRelativeTime - currentEpapEvent.EventRelativeTime);
                            }
                            currentEpapEvent = ppEvent.LocationLogged == EventLocationWithinSession.PowerUp ? null : ppEvent;
                            histogramBuilder.EpapPressure = (int)Math.Round(ppEvent.Pressure);
                            break;

                        case PressurePointEventType.Ipap:
                            if (currentIpapEvent != null)
                            {
                                UpdatePressureDuration(ipapPressureDurations,
                                    (int)Math.Round(currentIpapEvent.Pressure),
                                    ppEvent.EventRelativeTime - currentIpapEvent.EventRelativeTime);
                            }

                            currentIpapEvent = ppEvent.LocationLogged == EventLocationWithinSession.PowerUp ? null : ppEvent;

                            histogramBuilder.IpapPressure = (int)Math.Round(ppEvent.Pressure);
                            break;
                    }

                    continue;
                }

                if (dbEvent is TherapyEvent)
                {
                    TherapyEvent tEvent = (TherapyEvent)dbEvent;
                    // Each counted event adds its Value, cast to uint, to the counter for the
                    // builder's current pressure settings. Event types not listed here contribute
                    // nothing.
                    switch (tEvent.Type)
                    {
                        case TherapyEventType.TimedBreathSeries:
                        case TherapyEventType.TimedBreathPhase:
                        case TherapyEventType.UnknownCustomPatientTriggeredBreath:
                        case TherapyEventType.QSeriesTimedBreathInspStart:
                        case TherapyEventType.TimedBreath:
                        case TherapyEventType.AssistedBreath:
                        case TherapyEventType.SupportiveBreathSeries:
                            // ignore these sub-breath events
                            break;

                        case TherapyEventType.Breath:
                            histogramBuilder.IncrementCounter(HistogramCounterTypes.NumberOfBreaths, (uint)tEvent.Value);
                            break;

                        case TherapyEventType.Apnea:
                            histogramBuilder.IncrementCounter(HistogramCounterTypes.NumberOfApneas,
                                                              (uint)tEvent.Value);
                            break;

                        case TherapyEventType.PatientTriggeredBreath:
                        case TherapyEventType.SupportiveBreath:
                        case TherapyEventType.QSeriesMechanicalBreath:
                        case TherapyEventType.QSeriesAssistedBreath:
                            // supportive, patient-triggered, and mech == timed
                            histogramBuilder.IncrementCounter(HistogramCounterTypes.NumberOfTimedBreaths,
                                                              (uint)tEvent.Value);
                            break;

                        case TherapyEventType.Hyponea:
                            histogramBuilder.IncrementCounter(HistogramCounterTypes.NumberOfRera,
                                                              (uint)tEvent.Value);
                            break;

                        case TherapyEventType.Hourglass:
                            histogramBuilder.IncrementCounter(HistogramCounterTypes.NumberOfHourglass,
                                                              (uint)tEvent.Value);
                            break;
                        case TherapyEventType.Symmetric:
                            histogramBuilder.IncrementCounter(HistogramCounterTypes.NumberOfSymmetric,
                                                              (uint)tEvent.Value);
                            break;
                        case TherapyEventType.Asymmetric1Phase:
                            histogramBuilder.IncrementCounter(HistogramCounterTypes.NumberOfAsymmetric1Phase,
                                                              (uint)tEvent.Value);
                            break;

                    }

                    continue;
                }

                // Only Leak and TubeNotPresent among the duration-based events add to counters.
                if (dbEvent is DurationBasedTherapyEvent)
                {
                    DurationBasedTherapyEvent dEvent = (DurationBasedTherapyEvent)dbEvent;
                    switch (dEvent.Type)
                    {
                        case DurationBasedTherapyEventType.Leak:
                            histogramBuilder.IncrementCounter(HistogramCounterTypes.NumberOfLargeLeaks,
                                                              (uint)dbEvent.Value);
                            break;

                        case DurationBasedTherapyEventType.TubeNotPresent:
                            histogramBuilder.IncrementCounter(HistogramCounterTypes.NumberOfTimedBreaths,
                                                              (uint)dbEvent.Value);
                            break;
                    }

                    continue;
                }

                if (dbEvent is StateChangeEvent)
                {
                    StateChangeEvent sEvent = (StateChangeEvent)dbEvent;
                    // A positive-airway-pressure state change closes every open interval at the
                    // change time and clears it, so no time is credited across the change.
                    if (sEvent.Type == StateChangeEventType.PositiveAirwayPressure)
                    {
                        if (currentEpapEvent != null)
                        {
                            UpdatePressureDuration(epapPressureDurations,
                                (int)Math.Round(currentEpapEvent.Pressure),
                                sEvent.EventRelativeTime - currentEpapEvent.EventRelativeTime);
                            currentEpapEvent = null;
                        }

                        if (currentIpapEvent != null)
                        {
                            UpdatePressureDuration(ipapPressureDurations,
                                (int)Math.Round(currentIpapEvent.Pressure),
                                sEvent.EventRelativeTime - currentIpapEvent.EventRelativeTime);
                            currentIpapEvent = null;
                        }

                        if (currentCpapEvent != null)
                        {
                            UpdatePressureDuration(cpapPressureDurations,
                                (int)Math.Round(currentCpapEvent.Pressure),
                                sEvent.EventRelativeTime - currentCpapEvent.EventRelativeTime);
                            currentCpapEvent = null;
                        }
                    }
                }
            }

            // This must follow the event loop, because the duration tables are complete only then.
            // Intervals still open when the log ends are not counted.
            RecordSecondsAtPressureIntoHistogram(histogramBuilder.PressureHistogram, cpapPressureDurations,
                                                 epapPressureDurations, ipapPressureDurations);

            // Snore counts are merged into existing counters by snore type and pressure. Casting
            // the pressure to int truncates any fraction, so 9.7 goes to pressure 9.
            foreach (SnoreCounter sc in snoreCounters.Values)
            {
                foreach (SnoreCounter.SnoreAtPressure item in sc.SnoreAtPressureList)
                {
                    histogramBuilder.FindAndUpdateCounter(HistogramCounterTypes.SnoresAtPressure,
                                                          sc.Type,
                                                          (int)item.Pressure, item.SnoreCount);
                }
            }

            session.AddStatistics(histogramBuilder.PressureHistogram);
        }

        /// <summary>
        /// Flow and pressure descriptors are resolved only for ForFamily version 6,
        /// QSeriesAndNirvana version 3 and CSeries version 6. Every other family or version,
        /// including Humidifier, gets the freshly constructed descriptor.
        /// </summary>
        private static UDFvNPeriodicPacket.ChannelDescriptor GetPeriodicChannelDescriptor(UDFvNPeriodicPacket packet,
            PeriodicChannelTypes channelType)
        {
            UDFvNPeriodicPacket.ChannelDescriptor cd;
            cd = new UDFvNPeriodicPacket.ChannelDescriptor();

            FamilyTypes ft = packet.Family;
            switch (ft)
            {
                case FamilyTypes.ForFamily:
                    byte contentVersion = packet.FamilyContentVersion;
                    if (contentVersion == 6)
                    {
                        if (channelType == PeriodicChannelTypes.Flow)
                        {
                            // Flow is taken to be the first descriptor in the packet.
                            cd = packet.ChannelDescriptors[0];
                        }
                        else if (channelType == PeriodicChannelTypes.Pressure)
                        {
                            // Pressure is the first descriptor whose type code is 1, found through
                            // the packet's UDFv3PeriodicPacket view.
                            cd = ((UDFv3PeriodicPacket)packet).ChannelDescriptors.Find(pressurePredicate);
                        }
                    }
                    break;

                case FamilyTypes.QSeriesAndNirvana:
                    byte contents = packet.FamilyContentVersion;

                    if (contents == 3)
                    {
                        if (channelType == PeriodicChannelTypes.Flow)
                        {
                            cd = packet.ChannelDescriptors[0];
                        }
                        else if (channelType == PeriodicChannelTypes.Pressure)
                        {
                            cd = ((UDFv3PeriodicPacket)packet).ChannelDescriptors.Find(pressurePredicate);
                        }
                    }
                    break;



                case FamilyTypes.CSeries:
                    byte cseriesContents = packet.FamilyContentVersion;
                    if (cseriesContents == 6)
                    {
                        if (channelType == PeriodicChannelTypes.Flow)
                        {
                            cd = packet.ChannelDescriptors[0];
                        }
                        else if (channelType == PeriodicChannelTypes.Pressure)
                        {
                            cd = ((UDFv3PeriodicPacket)packet).ChannelDescriptors.Find(pressurePredicate);
                        }
                    }
                    break;

                case FamilyTypes.Humidifier:
                    break;
            }

            return cd;
        }
    }
}
