/*
 * Decodes one super-compliance-details event packet into a therapy session's device events and
 * statistics. A format configuration is loaded once from an embedded XML resource and used to
 * split the packet into data records. The main method walks those records in order, keeping a
 * running session offset, and dispatches on each record's event code. Each record becomes a raw
 * event on the packet, and most also become device events collected in a local list. At the end
 * the list is appended to the session's event log, which is then sorted, and the MEPAP statistic,
 * the snore histogram and a one-packet-per-session flag are set.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Encore.Utilities;
using CalveLin.TherapyDataContainers.DataParsing.Common;
using CalveLin.TherapyDataContainers.DataParsing.Interfaces;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyDataContainers.PTD.Events;
using CalveLin.TherapyDataContainers.PTD.Statistics.SessionSummary;
using CalveLin.TherapyParsing.BitArgumentParser;
using CalveLin.TherapyParsing.UDF.Decoders.UDFvN;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv3.Parsers.XpapFCV6
{
  public static class XpapFCV6SuperComplianceDetailsParser
  {
    /// <summary>
    /// Where the format configurations are configured in the UDF parser.
    /// </summary>
    public static readonly FormatConfiguration FormatConfiguration = buildFormatConfiguration();

    /// <summary>
    /// Deserialize the format configuration tool serialization.
    /// </summary>
    /// <returns>The format configuration to use in the UDF Parsing.</returns>
    private static FormatConfiguration buildFormatConfiguration()
    {
      System.Xml.Serialization.XmlSerializer serializer =
        new System.Xml.Serialization.XmlSerializer(typeof(FormatConfiguration));
      // The configuration XML is an embedded manifest resource of the assembly this code runs
      // from, looked up by its full resource name.
      Assembly assembly = Assembly.GetExecutingAssembly();
      return
        (FormatConfiguration)
        serializer.Deserialize(assembly.GetManifestResourceStream(
                                 "CalveLin.TherapyParsing.UDF.Decoders.UDFv3.Configuration.Formats.XpapFCV6.SuperComplianceDetailsFormatConfigurations.xml"));
    }

    /// <summary>
    /// Parses the SCD event packet.
    /// </summary>
    /// <param name="eventPacket">The event packet.</param>
    /// <param name="session">The session.</param>
    public static void ParseSuperComplianceDetailsEventPacket(UDFv3EventPacket eventPacket, TherapySession session)
    {
      // Set when a record has an unhandled event code or when a micro packet reports the chirp
      // bit.
      var unsupported = false;

      // make sure there is device-specific portion
      var qSessionData = session.DeviceSpecificTherapySessionData as NirvanaTherapyData;
      // Only sessions whose device-specific data is a NirvanaTherapyData can hold the sequence
      // counter and the once-per-session flag used below, so any other session is rejected before
      // parsing starts.
      if (qSessionData == null)
      {
        throw new UdfException("Missing device-specific portion of the TherapySession object",
                               UDFParserErrorType.Session_New);
      }

      // The flag is set only at the very end of a successful parse, so a second packet for a
      // session that already parsed one throws here.
      if (qSessionData.ContainsSuperComplianceDetailsContent)
      {
        throw new UdfException("Multiple SCD packets with same session ID",
                               UDFParserErrorType.UDF_SessionIDIncrementedButMultipleSCDPacketsEncountered,
                               session.SessionID);
      }

      // One counter per pressure type, created on first use by SortedSnoreEvents records and
      // handed to the histogram builder after the loop.
      var snoreCounters = new Dictionary<PressureType, SnoreCounter>();

      // Events are gathered locally and reach session.EventLog only after every record parses, so
      // an exception in the loop leaves the session's log untouched. The sequence counter and the
      // start-EPAP statistic may still have changed.
      IList<DeviceEvent> deviceEventLog = new List<DeviceEvent>();

      // Running sum of all relative timestamps seen so far; each handled record is positioned from
      // this value.
      var cumulativeRelativeTime = TimeSpan.Zero;
      // Offset of the previous AverageLeakAndSnoreCounts record, used as the earliest time the
      // next one can cover.
      var lastEventEndTime = TimeSpan.Zero;

      // for generating extra pressure points as needed
      PressurePointEvent lastSinglePressurePointEvent = null;
      // Previous EPAP and IPAP points are tracked separately so interpolation never mixes the two
      // pressure series.
      PressurePointEvent lastEPAPPressurePointEvent = null;
      PressurePointEvent lastIPAPPressurePointEvent = null;

      // for calculating CPAP MEPAP
      var lastPressurePointOffset = TimeSpan.Zero;
      // -1 means no CPAP pressure point has been seen yet, so the first point adds nothing to the
      // MEPAP sums.
      var lastPressurePoint = -1.0F;
      // Connected seconds and pressure-times-seconds accumulated for MEPAP; their ratio is the
      // time-weighted mean pressure.
      var totalTime_secs = 0.0F;
      var totalPressure = 0.0F;

      // the core parser handles the process of merging duplicate-formatID data records
      // into a single data record.
      FormatConfiguration.ParsePacketResult parsePacketResults = FormatConfiguration.ParsePacket(eventPacket);
      // Records are handled in the order ParsePacket returns them, and that order drives the
      // cumulative time.
      List<DataRecord> parsedScdData = parsePacketResults.DataRecords;

      // run the parse through the data records
      foreach (DataRecord dataRecord in parsedScdData)
      {
        // cast UInt32 back to the FormatID Enum.
        var eventCode = (XpapFC6SuperComplianceDetailsEventCodes) dataRecord.FormatID;

        // Argument names below must match the names in the format configuration XML; a missing key
        // throws KeyNotFoundException.
        Dictionary<string, List<byte>> dataRecordArguments = dataRecord.Arguments;

        // package it up as a raw event
        var rawEvent = new RawEvent(eventCode.ToString());

        // all events carry a two byte "relative timestamp." this need not be the only data here.
        if (dataRecordArguments.ContainsKey("Relative Timestamp"))
        {
          // Two bytes read as a signed Int16 number of seconds, so each step is between -32768 and
          // 32767 s.
          TimeSpan relativeTimestamp =
            TimeSpan.FromSeconds(BitConverter.ToInt16(dataRecordArguments["Relative Timestamp"].ToArray(), 0));
          rawEvent.Data.Add("Relative Timestamp", relativeTimestamp.ToString());

          // Accumulated before the switch, so every handler sees a time that already includes its
          // own record's delta. Records without a timestamp reuse the previous total.
          cumulativeRelativeTime += relativeTimestamp;
          rawEvent.Data.Add("Cumulative Relative Timestamp", cumulativeRelativeTime.ToString());
        }

        switch (eventCode)
        {
          // START HANDLING SPECIFIC EVENT DATA RECORDS

          // Per-breath pressure point event
          case XpapFC6SuperComplianceDetailsEventCodes.CpapPressure:
            {
              // One byte in tenths of cmH2O; ParseSingleCPAP scales it and throws outside 4.0 to
              // 20.0.
              byte rawPressureValue = dataRecordArguments["CPAP Pressure"][0];

              float cpapPressureValue = ParseSingleCPAP(rawPressureValue);

              rawEvent.Data.Add("CPAPPressure", cpapPressureValue.ToString());

              // The value is range-checked before the mode check, so an out-of-range byte reports
              // an illegal CPAP value even in a bi-level session.
              if (!TherapyModeUtilities.IsSinglePressureMode(session.TherapyMode))
              {
                throw new UdfException("Bad Pressure type", UDFParserErrorType.UDF_PressureTypeMismatch);
              }

              // Start, End or During as found by FindConnectionStatus; Outside also covers
              // sessions with no connection list.
              EventLocationWithinSession connectionStatus = FindConnectionStatus(cumulativeRelativeTime, session);

              // don't add pressure point events outside of connected periods
              switch (connectionStatus)
              {
                case EventLocationWithinSession.Outside:
                case EventLocationWithinSession.Unknown:
                  break;
                default:
                  {
                    // Per-breath (i.e., at inflection points) CPAP pressure point
                    var pressurePointEvent =
                      new PressurePointEvent(
                        PressurePointEventType.SinglePressure,
                        cumulativeRelativeTime,
                        cpapPressureValue,
                        connectionStatus,
                        qSessionData.PressurePointSequenceCounter++);
                    deviceEventLog.Add(pressurePointEvent);

                    // for calculation of the MEPAP stat
                    if ((TherapyModeUtilities.IsCPAPMode(session.TherapyMode, session.TherapyModeVariant)) ||
                        TherapyModeUtilities.IsCPAPCheckMode(session.TherapyMode, session.TherapyModeVariant))
                    {
                      // A Start point opens a new connection, so the gap since the previous point
                      // (a disconnected period) is not counted. Example: 10 cmH2O at Start t=0, 12
                      // at t=60, 11 at t=90 gives (10*60+12*30)/90 = 10.67.
                      if ((connectionStatus != EventLocationWithinSession.Start) && (lastPressurePoint != -1.0F))
                      {
                        float delta = (float) (cumulativeRelativeTime - lastPressurePointOffset).TotalSeconds;
                        totalTime_secs += delta;
                        totalPressure += (lastPressurePoint*delta);
                      }

                      // The pressure is charged over the interval that follows it, up to the next
                      // point.
                      lastPressurePoint = cpapPressureValue;
                      lastPressurePointOffset = cumulativeRelativeTime;
                    }

                    if (lastSinglePressurePointEvent != null)
                    {
                      // Fills in 0.5 cmH2O steps when two consecutive connected points are far
                      // apart in time and pressure.
                      GenerateExtraPressurePointsIfNeeded(
                        lastSinglePressurePointEvent, pressurePointEvent,
                        qSessionData, deviceEventLog);
                    }

                    // do not set it after a disconnect
                    lastSinglePressurePointEvent =
                      connectionStatus == EventLocationWithinSession.End
                        ? null
                        : pressurePointEvent;
                  }
                  break;
              }
              break;
            }
          case XpapFC6SuperComplianceDetailsEventCodes.BipapPressure:
            {
              // Unlike the CPAP case, the mode is checked before the bytes are range-checked, so a
              // mismatch throws first here.
              if (!TherapyModeUtilities.IsBiLevelMode(session.TherapyMode))
              {
                throw new UdfException("Bad Pressure type", UDFParserErrorType.UDF_PressureTypeMismatch);
              }

              byte rawEPAPPressurevalue = dataRecordArguments["EPAP Pressure"][0];
              byte rawIPAPPressureValue = dataRecordArguments["IPAP Pressure"][0];

              // Both bytes are tenths of cmH2O; ParseSingleBiPAPPressure allows 4.0 to 25.0.
              float epapIPAPPressureValue = ParseSingleBiPAPPressure(rawEPAPPressurevalue);
              float ipapPressureValue = ParseSingleBiPAPPressure(rawIPAPPressureValue);

              rawEvent.Data.Add("EPAPPressure", epapIPAPPressureValue.ToString());
              rawEvent.Data.Add("IPAPPressure", ipapPressureValue.ToString());

              EventLocationWithinSession connectionStatus = FindConnectionStatus(cumulativeRelativeTime, session);

              // don't add pressure point events outside of connected periods
              switch (connectionStatus)
              {
                case EventLocationWithinSession.Outside:
                case EventLocationWithinSession.Unknown:
                  break;
                default:
                  {
                    // EPAP BasePressure
                    // Per-breath (i.e., at inflection points) EPAP pressure point
                    var epapPressurePointEvent =
                      new PressurePointEvent(
                        PressurePointEventType.EpapPressure,
                        cumulativeRelativeTime,
                        epapIPAPPressureValue,
                        connectionStatus,
                        qSessionData.PressurePointSequenceCounter++);
                    deviceEventLog.Add(epapPressurePointEvent);

                    if (lastEPAPPressurePointEvent != null)
                    {
                      GenerateExtraPressurePointsIfNeeded(
                        lastEPAPPressurePointEvent, epapPressurePointEvent,
                        qSessionData, deviceEventLog);
                    }

                    // do not set it after a disconnect
                    lastEPAPPressurePointEvent = connectionStatus == EventLocationWithinSession.End
                                                   ? null
                                                   : epapPressurePointEvent;

                    // IPAP Pressure
                    // Per-breath (i.e., at inflection points) IPAP pressure point
                    var ipapPressurePointEvent =
                      new PressurePointEvent(
                        PressurePointEventType.IpapPressure,
                        cumulativeRelativeTime,
                        ipapPressureValue,
                        connectionStatus,
                        qSessionData.PressurePointSequenceCounter++);
                    deviceEventLog.Add(ipapPressurePointEvent);

                    if (lastIPAPPressurePointEvent != null)
                    {
                      GenerateExtraPressurePointsIfNeeded(
                        lastIPAPPressurePointEvent, ipapPressurePointEvent,
                        qSessionData, deviceEventLog);
                    }

                    // do not set it after a disconnect
                    lastIPAPPressurePointEvent = connectionStatus == EventLocationWithinSession.End
                                                   ? null
                                                   : ipapPressurePointEvent;
                  }
                  break;
              }
              break;
            }
          case XpapFC6SuperComplianceDetailsEventCodes.AdaptiveThresholdPressure:
            {
              byte rawPressureValue = dataRecordArguments["Adaptive Threshold Pressure"][0];
              // The byte is scaled the same way in either mode; only the allowed maximum differs
              // (20.0 single, 25.0 bi-level).
              float pressure = (TherapyModeUtilities.IsSinglePressureMode(session.TherapyMode)
                                  ? ParseSingleCPAP(rawPressureValue)
                                  : ParseSingleBiPAPPressure(rawPressureValue));
              rawEvent.Data.Add("AdaptiveThresholdPressure", pressure.ToString());

              // Only the first adaptive threshold pressure ever seen sets the statistic, including
              // records outside connected periods and from earlier packets if the statistic
              // already exists.
              if (session.TherapyDeviceSummary.FindStatistic(MMAPTypes.Obtedex_StartEPAP) == null)
              {
                session.TherapyDeviceSummary.SetStatistic(MMAPTypes.Obtedex_StartEPAP, pressure);
              }

              EventLocationWithinSession connectionStatus = FindConnectionStatus(cumulativeRelativeTime, session);

              switch (connectionStatus)
              {
                // don't add threshold pressure change events outside of connected periods
                case EventLocationWithinSession.Outside:
                case EventLocationWithinSession.Unknown:
                  break;
                default:
                  // Stored as a pressure point of type Unknown and not passed to interpolation, so
                  // it never breaks the single, EPAP or IPAP chains.
                  deviceEventLog.Add(
                    new PressurePointEvent(
                      PressurePointEventType.Unknown,
                      cumulativeRelativeTime,
                      pressure,
                      connectionStatus,
                      qSessionData.PressurePointSequenceCounter++));
                  break;
              }
              break;
            }
          case XpapFC6SuperComplianceDetailsEventCodes.ClearAirwayEvent:
            {
              byte rawTimeValue = dataRecordArguments["duration of pulse"][0];
              // The raw byte is recorded, not the converted seconds.
              rawEvent.Data.Add("Duration", rawTimeValue.ToString());
              // The byte is in tenths of a second, rounded to whole seconds with banker's
              // rounding: 25 gives 2.5 and then 2 s, 35 gives 3.5 and then 4 s.
              var realTimeValue = TimeSpan.FromSeconds((byte) (Math.Round(rawTimeValue*0.1)));

              // The record marks the end of the pulse, so the event starts one duration earlier.
              deviceEventLog.Add(
                new DurationBasedTherapyEvent(
                  DurationBasedTherapyEventType.ClearAirway,
                  cumulativeRelativeTime - realTimeValue,
                  realTimeValue));

              break;
            }
          case XpapFC6SuperComplianceDetailsEventCodes.PleurisyEvent:
            {
              // A single byte, so the event began at most 255 s before the record's time.
              var offsetIntoEvent =
                TimeSpan.FromSeconds(dataRecordArguments["seconds since event begin"][0]);

              rawEvent.Data.Add("Seconds Since Event Began", offsetIntoEvent.ToString());

              deviceEventLog.Add(
                new TherapyEvent(
                  TherapyEventType.Pleurisy,
                  cumulativeRelativeTime - offsetIntoEvent));
              break;
            }
          case XpapFC6SuperComplianceDetailsEventCodes.StartOfEscalatingRelief:
            {
              var offsetIntoEvent =
                TimeSpan.FromSeconds(dataRecordArguments["seconds since event begin"][0]);

              rawEvent.Data.Add("Seconds Since Event Began", offsetIntoEvent.ToString());

              deviceEventLog.Add(
                new TherapyEvent(
                  TherapyEventType.EscalatingReliefOn,
                  cumulativeRelativeTime - offsetIntoEvent));
              break;
            }
          case XpapFC6SuperComplianceDetailsEventCodes.StartOfPressureRelief:
            {
              var offsetIntoEvent =
                TimeSpan.FromSeconds(dataRecordArguments["seconds since event begin"][0]);

              rawEvent.Data.Add("Seconds Since Event Began", offsetIntoEvent.ToString());

              deviceEventLog.Add(
                new TherapyEvent(
                  TherapyEventType.ReliefMod,
                  cumulativeRelativeTime - offsetIntoEvent));
              break;
            }
          case XpapFC6SuperComplianceDetailsEventCodes.StartOfRampEvent:
            {
              var offsetIntoEvent =
                TimeSpan.FromSeconds(dataRecordArguments["seconds since event begin"][0]);

              rawEvent.Data.Add("Seconds Since Event Began", offsetIntoEvent.ToString());

              deviceEventLog.Add(
                new TherapyEvent(
                  TherapyEventType.RampStart,
                  cumulativeRelativeTime - offsetIntoEvent));
              break;
            }
          case XpapFC6SuperComplianceDetailsEventCodes.LengthOfEpisodeEvent:
            {
              // Duration and offset are each one byte, so both are limited to 0 to 255 s; the
              // event starts at the cumulative time minus the offset.
              var rawEpisodeLength =
                TimeSpan.FromSeconds(dataRecordArguments["Duration of episode"][0]);
              rawEvent.Data.Add("Duration", rawEpisodeLength.ToString());

              var offsetIntoEvent =
                TimeSpan.FromSeconds(dataRecordArguments["seconds since event begin"][0]);
              rawEvent.Data.Add("Seconds Since Event Began", offsetIntoEvent.ToString());

              deviceEventLog.Add(
                new DurationBasedTherapyEvent(
                  DurationBasedTherapyEventType.Spontaneous,
                  cumulativeRelativeTime - offsetIntoEvent,
                  rawEpisodeLength));
            }
            break;
          case XpapFC6SuperComplianceDetailsEventCodes.EndOfEventHeaderBlock:
            {
              // The event time is the record time minus the one-byte offset.
              var offsetIntoEvent =
                TimeSpan.FromSeconds(dataRecordArguments["seconds since event begin"][0]);

              rawEvent.Data.Add("Seconds Since Event Ended", offsetIntoEvent.ToString());

              deviceEventLog.Add(
                new TherapyEvent(
                  TherapyEventType.EndEvent,
                  cumulativeRelativeTime - offsetIntoEvent));
              break;
            }
          case XpapFC6SuperComplianceDetailsEventCodes.StartOfNonVariableEvents:
            {
              // Placed exactly at the cumulative time, since this record carries no offset.
              deviceEventLog.Add(
                new TherapyEvent(
                  TherapyEventType.BeginNonVariableSection,
                  cumulativeRelativeTime));
              break;
            }
          case XpapFC6SuperComplianceDetailsEventCodes.SortedPressureEventBlock_60_Sec:
          case XpapFC6SuperComplianceDetailsEventCodes.SortedPressureEventBlock_2_Sec:
          case XpapFC6SuperComplianceDetailsEventCodes.SortedPressureEventBlock_0_1_Sec:
            {
              // The two bytes are read as Int16 and reinterpreted as unsigned, so 0xFFFF gives
              // 65535 rather than -1.
              var rawDuration = (ushort) BitConverter.ToInt16(dataRecordArguments["Duration of episode"].ToArray(), 0);
              // The raw value counts two-second units. Example: raw 30 gives 60 s; with an offset
              // of 5 s and a cumulative time of 1000 s the block starts at 1000-60-5 = 935 s.
              var durationInSeconds = TimeSpan.FromSeconds(rawDuration*2);
              rawEvent.Data.Add("DurationInSeconds", durationInSeconds.ToString());

              var offsetIntoEvent =
                TimeSpan.FromSeconds(dataRecordArguments["seconds since event ended"][0]);
              rawEvent.Data.Add("Seconds Since Event Ended", offsetIntoEvent.ToString());

              var histogramEventType = (DurationBasedTherapyEventType) 0xFF;
              // Picks the histogram event type from the bucket width; the outer case labels
              // guarantee one of the three matches.
              switch (eventCode)
              {
                case XpapFC6SuperComplianceDetailsEventCodes.SortedPressureEventBlock_60_Sec:
                  histogramEventType = DurationBasedTherapyEventType.PressureRanges_60_Sec;
                  break;
                case XpapFC6SuperComplianceDetailsEventCodes.SortedPressureEventBlock_2_Sec:
                  histogramEventType = DurationBasedTherapyEventType.PressureRanges_2_Sec;
                  break;
                case XpapFC6SuperComplianceDetailsEventCodes.SortedPressureEventBlock_0_1_Sec:
                  histogramEventType = DurationBasedTherapyEventType.PressureRanges_0_1_Sec;
                  break;
              }

              // The offset counts back from the block's end, so the start is the record time minus
              // the offset minus the duration.
              deviceEventLog.Add(
                new DurationBasedTherapyEvent(
                  histogramEventType,
                  cumulativeRelativeTime - durationInSeconds - offsetIntoEvent,
                  durationInSeconds));

              break;
            }

          case XpapFC6SuperComplianceDetailsEventCodes.AverageLeakAndSnoreCounts:
            {
              // Looks one second before the record time, so a record stamped exactly at a
              // connection's end still maps to that connection. Records outside any connection are
              // skipped; they are still added as raw events but do not move lastEventEndTime.
              var containingSession = session.FindConnection(session.SessionStartTime + cumulativeRelativeTime -
                                                             TimeSpan.FromSeconds(1.0));
              if (containingSession == null)
              {
                break;
              }

              // The observation covers the later of the previous record's time and the containing
              // connection's start. Example: the connection starts 600 s in and the previous
              // record was at 0, giving 600; a next record in the same connection uses 900 if the
              // previous one was at 900.
              TimeSpan observationOffset = lastEventEndTime;
              if (containingSession.ConnectionStart - session.SessionStartTime >= lastEventEndTime)
              {
                observationOffset = containingSession.ConnectionStart - session.SessionStartTime;
              }

              // average leak at the start, as a FlowEvent
              var avgLeak = dataRecordArguments["average total leak"][0];
              rawEvent.Data.Add("Average Total Leak", avgLeak.ToString());

              var leakFlowEvent = new FlowEvent(FlowEventType.SpecifiedLeakRate, observationOffset, avgLeak);
              // The range min and max are both set to the single averaged value, since only one
              // leak byte is reported.
              leakFlowEvent.UDFLeakRangeMin = leakFlowEvent.UDFLeakRangeMax = avgLeak;
              deviceEventLog.Add(leakFlowEvent);

              // snore counts
              var snoreCounts = dataRecordArguments["severe snore count"][0];
              rawEvent.Data.Add("Snore Count", snoreCounts.ToString());
              // A zero snore count adds no event; the count is still recorded on the raw event.
              if (snoreCounts != 0)
              {
                deviceEventLog.Add(
                  new TherapyEvent(
                    TherapyEventType.Snore,
                    observationOffset,
                    snoreCounts));
              }

              // Average Pressure
              float avgPres = (float) Math.Round(dataRecordArguments["average pressure"][0]*0.1f, 1);
              rawEvent.Data.Add("Average Pressure", avgPres.ToString());

              deviceEventLog.Add(
                new PressureChangeEvent(
                  PressureChangeEventType.BasePressure,
                  observationOffset,
                  avgPres));

              // this is the observation offset, not the offset they appear in the session;
              lastEventEndTime = cumulativeRelativeTime;
            }
            break;
          case XpapFC6SuperComplianceDetailsEventCodes.SortedSnoreEvents:
            {
              var presType = dataRecordArguments["Pressure Type"][0];
              rawEvent.Data.Add("Pressure Type", presType.ToString());
              // Code 0 is single pressure, 1 is EPAP and 2 is IPAP; anything larger throws.
              if (presType > 2)
              {
                throw new UdfException("Bad Pressure type",
                                       UDFParserErrorType.UDF_SCD_SortedPressureEventBlockPressureTypeNotApplicable,
                                       presType);
              }

              PressureType type = presType == 0
                                    ? PressureType.SinglePressure
                                    : (presType == 2 ? PressureType.IpapPressure : PressureType.EpapPressure);
              // The pressure type must agree with the session mode, so single-pressure counts in a
              // bi-level session, or EPAP/IPAP counts in a single-pressure session, throw.
              if (type == PressureType.SinglePressure && !TherapyModeUtilities.IsSinglePressureMode(session.TherapyMode)
                  )
              {
                throw new UdfException("Bad Pressure type", UDFParserErrorType.UDF_PressureTypeMismatch);
              }

              if (type == PressureType.IpapPressure || type == PressureType.EpapPressure)
              {
                if (!TherapyModeUtilities.IsBiLevelMode(session.TherapyMode))
                {
                  throw new UdfException("Bad Pressure type", UDFParserErrorType.UDF_PressureTypeMismatch);
                }
              }

              // get the appropriate snore counter, or construct a new one
              SnoreCounter counter = null;
              // Counts for the same pressure type across all records in the packet build up in one
              // counter.
              if (!snoreCounters.TryGetValue(type, out counter))
              {
                counter = new SnoreCounter(type);
                snoreCounters.Add(type, counter);
              }

              // parse the results

              var presValue = dataRecordArguments["Pressure Value"][0];
              float pressure = type == PressureType.SinglePressure
                                 ? ParseSingleCPAP(presValue)
                                 : ParseSingleBiPAPPressure(presValue);
              rawEvent.Data.Add("Pressure Value", pressure.ToString());

              // also cast up, to quiet the compiler
              uint bin = (uint) Math.Round(pressure);

              // The two bytes are read unsigned, so counts range from 0 to 65535.
              var count = BitConverter.ToUInt16(dataRecordArguments["Number of snores"].ToArray(), 0);
              rawEvent.Data.Add("Number of Snores", count.ToString());
              counter.AddSnoreAtPresure(bin, count);
              break;
            }
          case XpapFC6SuperComplianceDetailsEventCodes.MicroPIPacketEvent:
            {
              // Micro PI data  and chirp info
              var chirpEvent = dataRecordArguments["Micro PI state"][0];
              // Only states 0 to 3 are accepted; the state value itself is not stored.
              if (chirpEvent > 3)
              {
                throw new UdfException("Bad Micro PI state",
                                       UDFParserErrorType.UDF_SCD_UnknownMicroPacketIndicatorState);
              }

              // get chirp bit from reserved bits
              bool chirpFound = FormatConfiguration[19].IsReservedIndicatorOn(dataRecordArguments["reserved"].ToArray(),
                                                                              "reserved");

              unsupported = chirpFound ? true : unsupported;
              break;
            }
          case XpapFC6SuperComplianceDetailsEventCodes.StartOfChirpOnEvent:

            // Marks the start of a PI test at the record time minus the one-byte offset; the off
            // case below is the same, for the test's end.
            var chirpOnOffset = TimeSpan.FromSeconds(dataRecordArguments["seconds since event begin"][0]);
            rawEvent.Data.Add("Seconds Since Event Began", chirpOnOffset.ToString());

            deviceEventLog.Add(
              new TherapyEvent(
                TherapyEventType.PiTestStarted,
                cumulativeRelativeTime - chirpOnOffset));

            break;
          case XpapFC6SuperComplianceDetailsEventCodes.StartOfChirpOffEvent:

            var chirpOffOffset = TimeSpan.FromSeconds(dataRecordArguments["seconds since event begin"][0]);
            rawEvent.Data.Add("Seconds Since Event Began", chirpOffOffset.ToString());

            deviceEventLog.Add(
              new TherapyEvent(
                TherapyEventType.PiTestEnded,
                cumulativeRelativeTime - chirpOffOffset));

            break;
          // END HANDLING SPECIFIC EVENT DATA RECORDS
          case XpapFC6SuperComplianceDetailsEventCodes.None:
            break;
          default:
            // Codes with no handler are still kept as raw events but produce no device event.
            unsupported = true;
            break;
        }
        // Every record, handled or not, ends up on the packet's raw event list in parse order.
        eventPacket.RawEvents.Add(rawEvent);
      }


      // Intermediate pressure points and back-dated events are not in time order in the local
      // list, so the combined log is sorted after the append.
      session.EventLog.AddRange(deviceEventLog);

      Utility.StableSort(session.EventLog);

      // The MEPAP stat is the time-weighted mean of the CPAP pressure points; it is stored only
      // when the points span some connected time.
      if (totalTime_secs > 0)
      {
        session.TherapyDeviceSummary.SetStatistic(MMAPTypes.MEPAP, totalPressure / totalTime_secs);
      }

      // Snore counters are used only for auto modes; in other modes they are discarded.
      if (TherapyModeUtilities.IsAutoMode(session.TherapyMode, session.TherapyModeVariant))
      {
        UDFvNParsingSupport.ConstructSessionHistogram(session, snoreCounters);
      }

      // Set last, so only a packet that parsed without throwing blocks later packets for this
      // session.
      qSessionData.ContainsSuperComplianceDetailsContent = true;
    }

    /// <summary>
    /// Finds the connection status.
    /// </summary>
    /// <param name="offsetIntoSession">The offset into session.</param>
    /// <param name="session">The session.</param>
    /// <returns></returns>
    private static EventLocationWithinSession FindConnectionStatus(TimeSpan offsetIntoSession, TherapySession session)
    {
      // Returned unchanged when there are no connections or when none contains the time, so
      // Unknown is never produced here.
      EventLocationWithinSession connectionStatus = EventLocationWithinSession.Outside;
      if (session.PatientConnections != null)
      {
        DateTime pressureChangeTime = session.SessionStartTime + offsetIntoSession;
        // Connections are checked in list order and the first one that matches wins; within one
        // connection, Start is checked before End, and both before During. Where one connection
        // ends exactly as the next begins, whichever is listed first decides.
        foreach (PatientConnection connection in session.PatientConnections)
        {
          // Times must match exactly to count as Start or End; During excludes both endpoints.
          if (pressureChangeTime == connection.ConnectionStart)
          {
            connectionStatus = EventLocationWithinSession.Start;
            break;
          }
          else if (pressureChangeTime == connection.ConnectionStart + connection.ConnectionDuration)
          {
            connectionStatus = EventLocationWithinSession.End;
            break;
          }
          else if (pressureChangeTime > connection.ConnectionStart &&
                   pressureChangeTime < connection.ConnectionStart + connection.ConnectionDuration)
          {
            connectionStatus = EventLocationWithinSession.During;
            break;
          }
        }
      }
      return connectionStatus;
    }

    /// <summary>
    /// Generates the extra pressure points if needed.
    /// </summary>
    /// <param name="firstPP">The first PP.</param>
    /// <param name="secondPP">The second PP.</param>
    /// <param name="qSessionData">The q session data.</param>
    /// <param name="eventLog">The event log.</param>
    private static void GenerateExtraPressurePointsIfNeeded(PressurePointEvent firstPP, PressurePointEvent secondPP,
                                                            NirvanaTherapyData qSessionData,
                                                            IList<DeviceEvent> eventLog)
    {
      var firstTime = (float) firstPP.EventRelativeTime.TotalSeconds;
      var secondTime = (float) secondPP.EventRelativeTime.TotalSeconds;
      var firstPressure = firstPP.Pressure;
      var secondPressure = secondPP.Pressure;

      // Both thresholds must be exceeded: a gap of more than 20 s and a change of more than 0.5
      // cmH2O.
      if (((secondTime - firstTime) > 20.0) && (Math.Abs(secondPressure - firstPressure) > 0.5))
      {
        // we've got an offset-independent solution being worked out here.
        float slope = (secondPressure - firstPressure)/(secondTime - firstTime);
        float offset = firstPressure - firstTime*slope;

        // do some co-ordinate flips -- we always use 0.5 cmh20 as a granularity in
        // pressure and don't need to anchor it to the endpoints of the data.

        // note that when going in reverse we actually wind up completely anchoring
        // evenly, so start has no impact.

        bool reverse = secondPressure > firstPressure;
        // The loop always runs upward from the lower pressure, whichever point is first; the line
        // equation assigns the correct time either way.
        float start = reverse ? firstPressure : secondPressure;
        float end = reverse ? secondPressure : firstPressure;

        // Steps of 0.5 start above the lower pressure and stop below the higher one, so the
        // endpoints are not duplicated. Example: 8.0 at 100 s and 10.0 at 140 s give slope 0.05
        // and intercept 3, and add points 8.5, 9.0 and 9.5 at 110, 120 and 130 s.
        for (float idealQuantum = start + 0.5f; idealQuantum < end; idealQuantum += 0.5f)
        {
          // if this is a pressure point -- calculate the relative time
          var relativeTime = (float) Math.Round((idealQuantum - offset)/slope);

          // Inherits the first point's type, so EPAP and IPAP lines stay separate, and takes its
          // own sequence number from the shared counter.
          var intermediatePoint = new PressurePointEvent(
            firstPP.Type,
            TimeSpan.FromSeconds(relativeTime),
            idealQuantum,
            EventLocationWithinSession.Intermediate,
            qSessionData.PressurePointSequenceCounter++);

          eventLog.Add(intermediatePoint);
        }
      }
    }

    /// <summary>
    /// Parses the single CPAP.
    /// </summary>
    /// <param name="rawPressureValue">The raw pressure value.</param>
    /// <returns></returns>
    private static float ParseSingleCPAP(byte rawPressureValue)
    {
      // The byte is in tenths of cmH2O: raw 125 gives 12.5. The scaled value is computed first so
      // the exception can report it.
      var result = (float) Math.Round(rawPressureValue*0.1f, 1);
      // Accepted raw values are 40 to 200, that is 4.0 to 20.0 cmH2O.
      if ((rawPressureValue < 40) || (rawPressureValue > 200))
      {
        throw new UdfException("Bad CPAP value", UDFParserErrorType.UDF_IllegalCPAPValue, result);
      }
      return result;
    }

    /// <summary>
    /// Parses the single bi PAP pressure.
    /// </summary>
    /// <param name="rawPressureValue">The raw pressure value.</param>
    /// <returns></returns>
    private static float ParseSingleBiPAPPressure(byte rawPressureValue)
    {
      var result = (float) Math.Round(rawPressureValue*0.1f, 1);
      // Accepted raw values are 40 to 250, that is 4.0 to 25.0 cmH2O, so the upper bound is higher
      // than for CPAP.
      if ((rawPressureValue < 40) || (rawPressureValue > 250))
      {
        // Bi-PAP max pressure may be settable to as high as 25 cmH2O.
        throw new UdfException("Bad BiPAP Pressure Value", UDFParserErrorType.UDF_IllegalBiPAPPresureValue, result);
      }
      return result;
    }
  }
}
