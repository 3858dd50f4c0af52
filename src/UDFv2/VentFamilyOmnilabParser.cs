/*
 * Decodes a Vent family compliance event packet of content version 5 into a TherapySession. Each
 * decoded event is recorded as a RawEvent on the packet, and connection, pressure and
 * humidification figures go to a per-session VentFamilyOmnilabSummaryBuilder.
 * ParseSuperComplianceEventPacket walks the payload one event at a time: it reads a code byte,
 * reads a three-byte offset in seconds for every code except sessionBegin, and dispatches to a
 * handler that consumes the event's remaining bytes from the shared DataEnumerator. The
 * sessionBegin handler stores the prescription on the session, and later connect handlers read it
 * back to log settings events. The stream must open with sessionBegin, close with sessionEnd and
 * alternate connects with disconnects, or a UdfException is thrown.
 */
using System;
using System.Collections.Generic;
using CalveLin.TherapyDataContainers.DataParsing.Common;
using CalveLin.TherapyDataContainers.DataParsing.UDF;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyDataContainers.PTD.Events;
using Encore.Utilities;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv2
{
  public partial class VentFamilyOmnilabParser
  {
    // constants
    private const float INSPIRATORY_TIME_SCALE = 0.1f;
    private const float AVAPS_RATE_SCALE = 0.01f;
    private const float LEAK_SCALE = 0.1f;
    private const float PEAK_INSPIRATORY_FLOW_SCALE = 0.1f;
    private const float MINUTE_VENTILATION_SCALE = 0.1f;
    private const float FLOW_TRIGGER_SENSITIVITY_SCALE = 0.1f;
    //value of back up rate that indicates auto breath rate mode
    private const int AUTO_BREATH_RATE = 255;
    //value of ASV back-up rate that indicates Ventilator auto breath rate mode
    private const int ASV_AUTO_BREATH_RATE = 1;    
    private const int MAX_HUMIDIFIER_SETTING = 5;
    private const int MAX_LOW_MINUTE_VENT_ALARM = 99;
    private const int MIN_HIGH_RESPIRATORY_RATE_ALARM = 4;
    private const int MAX_HIGH_RESPIRATORY_RATE_ALARM = 60;
    private const int MAX_SYSTEM_ONE_MASK_RESISTANCE = 6;
    private const int MIN_LOW_SPO2_ALARM = 50;
    private const int MAX_LOW_SPO2_ALARM = 95;
    private const int FLOW_TRIGGER_SENSITIVITY_SCALE_RESOLUTION = 10;
    //resolution of ramp time
    private const int RAMP_TIME_RESOLUTION = 5;
    private const int MAX_HEATED_TUBE_SETTING = 5;  // When Heated Tube Temperature is honored
    private const int MAX_HUMIDITY_LEVEL_SETTING = 3;  // When Humidity Level is honored

    // instance data
    private ByteManipulator byteManipulator;

    // Summary builders, one per session
    readonly IDictionary<uint, VentFamilyOmnilabSummaryBuilder> summaryBuilders;

    /// <summary>
    /// Built once per parser instance, in the constructor, from PopulateModeSettings, rather than
    /// once per packet.
    /// </summary>
    private IList<OmniLabModeSetting> _modeSettings;

    /// <summary>
    /// Returns the parser's own dictionary, not a copy, so a caller that adds or removes entries
    /// changes what this instance holds. A builder appears here only after its packet parsed
    /// without an exception, keyed by the packet's SessionID.
    /// </summary>
    public IDictionary<uint, VentFamilyOmnilabSummaryBuilder> SummaryBuilders
    {
        get 
        {
            return summaryBuilders; 
        }
    }
		

    /// <summary>
    /// Each instance keeps its own byte manipulator, builder dictionary and mode settings, so
    /// builders collected by separate parser instances are not shared.
    /// </summary>
    public VentFamilyOmnilabParser()
    {
      this.byteManipulator = new ByteManipulator(true);
			
      this.summaryBuilders = new Dictionary<uint, VentFamilyOmnilabSummaryBuilder>();

			this._modeSettings = PopulateModeSettings();
    }
		                
     #region Support/Validation Methods

    public TherapySession ParseSuperComplianceEventPacket(UDFv2EventPacket packet)
    {
      // The expected content version for the V2 UDF Parser.
      uint ContentVersion = packet.FamilyContentVersion;
      // Any content version other than 5 is rejected before the payload is touched, so no session
      // or builder is created for it.
      if (ContentVersion != 5)
      {
        throw new UdfException("Unexpected Vent family content version:  " + ContentVersion.ToString(),
          UDFParserErrorType.unexpectedCompilanceContentVersion);
      }
      // Absolute session start; every event offset read below is a number of seconds after this
      // instant.
      DateTime sessionStartDateTime =
        Conversions.CtimeStructureToDateTime(packet.TimeStamp);

      TherapySession sessionToAdd = new TherapySession(sessionStartDateTime);
      sessionToAdd.DeviceSpecificTherapySessionData = new OmnilabTherapyData();

      sessionToAdd.SessionID = packet.SessionID;

      VentFamilyOmnilabSummaryBuilder summaryBuilder = new VentFamilyOmnilabSummaryBuilder();

      // The enumerator covers only the payload region of RawUDFData, from PayloadStart for
      // PayloadLength bytes. It is shared by every handler below, and each handler must leave it
      // positioned so that the next MoveNext lands on the following event's code byte.
      DataEnumerator eventEnumerator = new DataEnumerator(packet.RawUDFData,
        UDFv2EventPacket.PayloadStart,
        packet.PayloadLength);

      // These record the first and last decoded codes for the check after the loop; an empty
      // payload never enters the loop, leaves both at invalid, and so fails that check.
      OmnilabComplianceEventCodes firstSuperComplianceEvent = OmnilabComplianceEventCodes.invalid;
      OmnilabComplianceEventCodes lastSuperComplianceEvent = OmnilabComplianceEventCodes.invalid;

      bool isFirstEvent = true;
      // sessionIsConnected enforces alternation: a connect requires false and sets true, and a
      // disconnect requires true and sets false. The two event-is-here flags reject a second
      // sessionBegin or a second sessionEnd.
      bool sessionIsConnected = false;
      int numConnections = 0;
      bool theSessionBeginEventIsHere = false;
      bool theSessionEndEventIsHere = false;
      // Each iteration consumes one whole event, and the loop ends when MoveNext finds no byte
      // left after a handler returns.
      while (eventEnumerator.MoveNext())
      {
        RawEvent eventToCreate = null;

        byte eventByte = eventEnumerator.CurrentByte;
        OmnilabComplianceEventCodes currentEventCode = OmnilabComplianceEventCodes.invalid;

        // A byte that is not a defined code keeps the invalid value. It still goes through the
        // timestamp read below, then falls to the default branch, which throws
        // unknownCompilanceEventType.
        if (Enum.IsDefined(typeof(OmnilabComplianceEventCodes), (int)eventByte))
        {
          currentEventCode = (OmnilabComplianceEventCodes)Enum.ToObject(typeof(OmnilabComplianceEventCodes), eventByte);
        }

        if (isFirstEvent)
        {
          firstSuperComplianceEvent = currentEventCode;
          isFirstEvent = false;
        }
        lastSuperComplianceEvent = currentEventCode;

        // move to get the timestamp relative to the start of the session.  Not present for the session begin.
        eventEnumerator.MoveNext();

        // By this point the enumerator has stepped past the code byte for every event,
        // sessionBegin included. sessionBegin keeps a zero offset and its handler reads the
        // prescription from this position. Every other code reads a three-byte seconds count; for
        // example, a count of 90 gives a TimeSpan of 00:01:30.
        TimeSpan timeSinceSessionStart = TimeSpan.Zero;
        if (currentEventCode != OmnilabComplianceEventCodes.sessionBegin)
        {
          timeSinceSessionStart =
            TimeSpan.FromSeconds(this.byteManipulator.TryThreeByte(eventEnumerator));
        }

        switch (currentEventCode)
        {
          case OmnilabComplianceEventCodes.sessionBegin:
            // The duplicate check comes before parsing, so a second sessionBegin throws without
            // touching the session or reading the prescription again.
            if (theSessionBeginEventIsHere)
            {
              throw new UdfException("Malformed Compliance Packet",
                                     UDFParserErrorType.CompliancePacketWithInvalidEventStream);
            }
            else
            {
              eventToCreate = ParseSessionBegin(sessionToAdd, eventEnumerator, summaryBuilder);
              theSessionBeginEventIsHere = true;
            }
            break;
          case OmnilabComplianceEventCodes.sessionEnd:
            if (theSessionEndEventIsHere)
            {
              throw new UdfException("Malformed Compliance Packet",
                                     UDFParserErrorType.CompliancePacketWithInvalidEventStream);
            }
            else
            {
              eventToCreate = ParseSessionEnd(sessionToAdd, eventEnumerator, timeSinceSessionStart);
              theSessionEndEventIsHere = true;
            }
            break;
          case OmnilabComplianceEventCodes.patientConnect:
            numConnections++;
            // The connect is parsed before the already-connected check, so its state event,
            // connection and settings events are added to the session even when the exception
            // follows.
            eventToCreate = ParsePatientConnect(sessionToAdd, eventEnumerator, summaryBuilder, timeSinceSessionStart);
            if (sessionIsConnected)
            {
              throw new UdfException("Malformed Compliance Packet",
                                     UDFParserErrorType.CompliancePacketWithInvalidEventStream);
            }
            sessionIsConnected = true;
            break;
          case OmnilabComplianceEventCodes.patientDisconnect:
            // As with connect, the disconnect's pressure fields are consumed and SetConnectEnd is
            // called before the not-connected check runs.
            eventToCreate = ParsePatientDisconnect(sessionToAdd, eventEnumerator, summaryBuilder, timeSinceSessionStart);
            if (!sessionIsConnected)
            {
              throw new UdfException("Malformed Compliance Packet",
                                     UDFParserErrorType.CompliancePacketWithInvalidEventStream);
            }
            sessionIsConnected = false;
            break;
          case OmnilabComplianceEventCodes.automaticStart:
          case OmnilabComplianceEventCodes.automaticOff:
            // these two event codes have no extra data, just the relative timestamp
            eventToCreate = new RawEvent(currentEventCode.ToString());
            eventToCreate.Data.Add("Relative Timestamp", timeSinceSessionStart.ToString());
            break;

          case OmnilabComplianceEventCodes.expirationLimitLow:
          case OmnilabComplianceEventCodes.expirationLimitHigh:
          case OmnilabComplianceEventCodes.flowSensorCalibration:
          case OmnilabComplianceEventCodes.leakAlarm:
          case OmnilabComplianceEventCodes.circuitDisconnect:
          case OmnilabComplianceEventCodes.obstructedTubing:
          case OmnilabComplianceEventCodes.lowExhaledVolumeAlarm:
          case OmnilabComplianceEventCodes.highExhaledVolumeAlarm:
          case OmnilabComplianceEventCodes.apneaAlarm:
          case OmnilabComplianceEventCodes.backUpBreath:
          case OmnilabComplianceEventCodes.obstructiveApneaEvent:
          case OmnilabComplianceEventCodes.expiratoryPause:
          case OmnilabComplianceEventCodes.largeLeak:
          case OmnilabComplianceEventCodes.NasalMouthMask:
          case OmnilabComplianceEventCodes.FullFace:
          case OmnilabComplianceEventCodes.NasalPillows:
          case OmnilabComplianceEventCodes.Nasal:
          case OmnilabComplianceEventCodes.FlowTriggerSensitivity:
          case OmnilabComplianceEventCodes.SeverePartialObstruction:
          case OmnilabComplianceEventCodes.SeverePartialClear:
          case OmnilabComplianceEventCodes.SeveralApneaObstruction:
          case OmnilabComplianceEventCodes.SeveralApneaClear:
          case OmnilabComplianceEventCodes.LargeLeak:
          case OmnilabComplianceEventCodes.PeriodicBreathing:
          case OmnilabComplianceEventCodes.SevereSnore:
          case OmnilabComplianceEventCodes.Rera:
            // All codes in this group share ParseTherapyEvent, which receives the code itself to
            // tell them apart; the next group goes to ParseTherapyEventWithoutDuration instead.
            eventToCreate = ParseTherapyEvent(currentEventCode, sessionToAdd, eventEnumerator, summaryBuilder, timeSinceSessionStart);
            break;

          case OmnilabComplianceEventCodes.highRespiratoryRateAlarm:
          case OmnilabComplianceEventCodes.lowMinuteVentAlarm:
          case OmnilabComplianceEventCodes.mdiChange:
          case OmnilabComplianceEventCodes.FlowLimitation:
          case OmnilabComplianceEventCodes.TidalVolume:
          case OmnilabComplianceEventCodes.NeuralInspirationCount:
            eventToCreate = ParseTherapyEventWithoutDuration(currentEventCode, sessionToAdd, eventEnumerator, summaryBuilder,
                                                             timeSinceSessionStart);
            break;

          case OmnilabComplianceEventCodes.humidificationChange:
            // Humidification changes have their own handler, which receives the summary builder as
            // well as the session.
            eventToCreate = ParseHumidificationChange(sessionToAdd, eventEnumerator, summaryBuilder, timeSinceSessionStart);
            break;

          // HumidificationSettinsgChanged, which no method acts on, ends up in this branch, as
          // does the invalid code.
          default:
            throw new UdfException("Unknown SuperCompliance Event", UDFParserErrorType.unknownCompilanceEventType,
                                    currentEventCode);
        }

        if (eventToCreate != null)
        {
          packet.RawEvents.Add(eventToCreate);
        }
      }

      // throw an exception if the first event was not a sessionBegin or the last event was not a sessionEnd or 
      // the patient is still connected
      if ((firstSuperComplianceEvent != OmnilabComplianceEventCodes.sessionBegin) ||
          (lastSuperComplianceEvent != OmnilabComplianceEventCodes.sessionEnd) ||
          (sessionIsConnected))
      {
        // Reached when the stream did not start with sessionBegin, did not end with sessionEnd, or
        // ended while a patient was still connected.
        throw new UdfException("Malformed Compliance Packet", UDFParserErrorType.CompliancePacketWithInvalidEventStream);
      }
				          
      // Duration comes from the session's LastEventRelativeTime; this check skips the assignment
      // when nothing was logged.
      if (sessionToAdd.EventLog.Count > 0)
      {
        sessionToAdd.Duration = sessionToAdd.LastEventRelativeTime;
      }
     
      // The builder is stored only after every validation has passed. Dictionary.Add throws an
      // ArgumentException if this instance already holds a builder for the same SessionID.
      summaryBuilders.Add(packet.SessionID, summaryBuilder);

      return sessionToAdd;
    }

    /// <summary>
    /// Logs EnteringTherapy at offset zero, then hands the enumerator to ParsePrescriptionBlock,
    /// which consumes the prescription bytes that follow the sessionBegin code. The resulting
    /// dictionary becomes session.Prescription, which AddMinMaxPressureSettingsAtConnection reads
    /// on every later patientConnect. It is also passed to Merge together with the raw event's
    /// Data.
    /// </summary>
    RawEvent ParseSessionBegin(TherapySession session,
      DataEnumerator eventEnumerator, VentFamilyOmnilabSummaryBuilder summaryBuilder)
    {
      RawEvent sessionBeginEvent =
        new RawEvent(OmnilabComplianceEventCodes.sessionBegin.ToString());

      //Create an event of type entering a therapy state
      session.AddEvent(new StateChangeEvent(StateChangeEventType.EnteringTherapy, TimeSpan.Zero));

      //This call should modify eventEnumerator, so that its next value points to the
      //next compliance event after all prescription settings
      Dictionary<string, string> prescriptionData = ParsePrescriptionBlock(session, eventEnumerator, summaryBuilder);
      session.Prescription = prescriptionData;

      Merge(prescriptionData, sessionBeginEvent.Data);

      return sessionBeginEvent;
    }

    /// <summary>
    /// Logs ExitingTherapy at the event's offset. No bytes beyond the timestamp are read for
    /// sessionEnd, so the enumerator stays where the timestamp read left it.
    /// </summary>
    static RawEvent ParseSessionEnd(TherapySession session, DataEnumerator eventEnumerator, TimeSpan timeSinceSessionStart)
    {
      RawEvent sessionEndEvent =
        new RawEvent(OmnilabComplianceEventCodes.sessionEnd.ToString());

      sessionEndEvent.Data.Add
        ("Relative Timestamp", timeSinceSessionStart.ToString());

      //Add session end event at the time stamp of the event 
      //relative to the session start time
      session.AddEvent(new StateChangeEvent(StateChangeEventType.ExitingTherapy, 
                                                  timeSinceSessionStart));
                                                
      return sessionEndEvent;
    }

    /// <summary>
    /// Records the connect in three places: a DeliveringTherapy state event at the offset, the
    /// builder's connect start, and a session connection opened at SessionStartTime plus the
    /// offset. For example, a session starting at 22:00:00 with an offset of 1800 seconds opens a
    /// connection at 22:30:00. It then logs prescription-based pressure settings at that offset and
    /// starts a humidification period from the humidification values the session data holds now. It
    /// reads no bytes beyond the timestamp.
    /// </summary>
    static RawEvent ParsePatientConnect(TherapySession session, DataEnumerator eventEnumerator, VentFamilyOmnilabSummaryBuilder summaryBuilder, TimeSpan timeSinceSessionStart)
    {
      RawEvent patientConnectEvent =
        new RawEvent(OmnilabComplianceEventCodes.patientConnect.ToString());

      patientConnectEvent.Data.Add("Relative Timestamp", timeSinceSessionStart.ToString());
      
      //Add patient connect event at the time stamp of the event 
      //relative to the session start time
      session.AddEvent(new StateChangeEvent(StateChangeEventType.DeliveringTherapy, 
                                                  timeSinceSessionStart));

      //Events that allow the summary builder to compute summary values
      //appropriately can now be fed to it
      summaryBuilder.SetConnectStart(timeSinceSessionStart);

      //Start a new connection for the session
      session.StartConnection(session.SessionStartTime + timeSinceSessionStart);

      AddMinMaxPressureSettingsAtConnection(session, summaryBuilder, timeSinceSessionStart);

      // The cast relies on the OmnilabTherapyData assigned when the packet parse began; any other
      // type stored there would throw InvalidCastException.
      var data = (OmnilabTherapyData)session.DeviceSpecificTherapySessionData;
      summaryBuilder.HumidificationPeriodStarts(timeSinceSessionStart, data.HumidificationMethod, data.HeatedTubeSetting,
                                                    data.HumidityLevelSetting, data.HumidifierSetting);

      return patientConnectEvent;
    }

    /// <summary>
    /// For each prescription key that is present, parses its string with float.Parse and logs a
    /// settings change at the connection's start offset; missing keys are skipped. float.Parse uses
    /// the current culture and throws FormatException on text it cannot read. The events are added
    /// in a fixed order: EPAP min and max, IPAP max and min, pressure support min and max, then
    /// minimum and maximum pressure.
    /// </summary>
    static void AddMinMaxPressureSettingsAtConnection(TherapySession session, VentFamilyOmnilabSummaryBuilder summaryBuilder, TimeSpan relativeStart)
    {

      if (session.Prescription.ContainsKey("EPAPMin"))
      {
        float epapMin = float.Parse(session.Prescription["EPAPMin"]);
        session.AddEvent(new SettingsChangeEvent(SettingsChangeEventType.BilevelMinEPAPPressure, relativeStart, epapMin));
      }

      if (session.Prescription.ContainsKey("EPAPMax"))
      {
        float epapMax = float.Parse(session.Prescription["EPAPMax"]);
        session.AddEvent(new SettingsChangeEvent(SettingsChangeEventType.BilevelMaxEPAPPressure, relativeStart, epapMax));
      }

      if (session.Prescription.ContainsKey("IPAPMaxPressure"))
      {
        float ipapMax = float.Parse(session.Prescription["IPAPMaxPressure"]);
        session.AddEvent(new SettingsChangeEvent(SettingsChangeEventType.BilevelMaxIPAPPressure, relativeStart, ipapMax));
      }

      if (session.Prescription.ContainsKey("IPAPMinPressure"))
      {
        float ipapMin = float.Parse(session.Prescription["IPAPMinPressure"]);
        session.AddEvent(new SettingsChangeEvent(SettingsChangeEventType.BilevelMinIPAPPressure, relativeStart, ipapMin));
      }

      if (session.Prescription.ContainsKey("PSMin"))
      {
        float psMin = float.Parse(session.Prescription["PSMin"]);
        session.AddEvent(new SettingsChangeEvent(SettingsChangeEventType.PressureSupportMinSupportPressure, relativeStart, psMin));
      }

      if (session.Prescription.ContainsKey("PSMax"))
      {
        float psMax = float.Parse(session.Prescription["PSMax"]);
        session.AddEvent(new SettingsChangeEvent(SettingsChangeEventType.PressureSupportMaxSupportPressure, relativeStart, psMax));
      }

      // MinimumPressure is logged as a RampPressure setting, not as a bilevel or pressure-support
      // value.
      if (session.Prescription.ContainsKey("MinimumPressure"))
      {
        float minimumPressure = float.Parse(session.Prescription["MinimumPressure"]);
        session.AddEvent(new SettingsChangeEvent(SettingsChangeEventType.RampPressure, relativeStart, minimumPressure));
      }
      // MaximumPressure is logged as the auto CPAP prescription value in auto mode and as the
      // bilevel CPAP prescription value in ASV mode. If both flags are set it is logged twice; if
      // neither is set it is parsed but not logged.
      if (session.Prescription.ContainsKey("MaximumPressure"))
      {
        float maximumPressure = float.Parse(session.Prescription["MaximumPressure"]);
        if (session.IsSessionAutoMode)
        {
          session.AddEvent(new SettingsChangeEvent(SettingsChangeEventType.AutoPressureCPAPPrescriptionValue,
            relativeStart, maximumPressure));
        }
        if (session.IsSessionASVMode)
        {
          session.AddEvent(new SettingsChangeEvent(SettingsChangeEventType.BilevelCPAPPrescriptionValue,
            relativeStart, maximumPressure));
        }
      }

    }


    /// <summary>
    /// After the timestamp, a disconnect carries seven two-byte pressure fields in this order: 90th
    /// percentile EPAP or CPAP, 90th percentile IPAP, 90th percentile pressure support, minimum
    /// titrated EPAP or CPAP, minimum titrated IPAP, maximum titrated EPAP or CPAP, and maximum
    /// titrated IPAP. Depending on the therapy mode, each field is either parsed or skipped with
    /// TryMove(2), so the field layout stays the same whatever the mode.
    /// </summary>
    RawEvent ParsePatientDisconnect
      (TherapySession session, DataEnumerator eventEnumerator, VentFamilyOmnilabSummaryBuilder summaryBuilder, TimeSpan timeSinceSessionStart)
    {
      
      RawEvent patientDisconnectEvent =
        new RawEvent(OmnilabComplianceEventCodes.patientDisconnect.ToString());

      patientDisconnectEvent.Data.Add
                             ("Relative Timestamp", timeSinceSessionStart.ToString());

      //Add patient disconnect event at the time stamp of the event 
      //relative to the session start time
      session.AddEvent(new StateChangeEvent(StateChangeEventType.NotDeliveringTherapy, 
                                                  timeSinceSessionStart));

      //Extract 90th percentile data
      //Events that allow the summary builder to compute summary values
      //appropriately can now be fed to it
      TimeSpan recordedStartTime = summaryBuilder.SetConnectEnd(timeSinceSessionStart);

      // The TimeSpan returned by SetConnectEnd, not this event's own offset, closes the session
      // connection and goes with each 90th percentile accumulation, tying them to the connection
      // the builder recorded.
      session.EndConnection(recordedStartTime);

      // Field one is EPAP for any mode that is not single-pressure, CPAP for an auto CPAP mode
      // reaching the else branch, and skipped otherwise. Each parse is given a range of 0 to 60, a
      // resolution of 0.01, the error type to report, and the raw event's Data with a label.
      if (!TherapyModeUtilities.IsSinglePressureMode(session.TherapyMode))
      {
        float ninetyPctEPAPPressure = ParseSinglePressureValue(eventEnumerator,
          patientDisconnectEvent.Data,
          "Ninety Pct EPAP Pressure",
          0m,
          60m,
          0.01m,
          UDFParserErrorType.EPAPPressureOutOfRange);

        summaryBuilder.AccumulateNinetyPctEPAP(ninetyPctEPAPPressure, recordedStartTime);
      }
      else if (TherapyModeUtilities.IsAutoCPAPMode(session.TherapyMode))
      {
        float ninetyPctCPAPPressure = ParseSinglePressureValue(eventEnumerator,
          patientDisconnectEvent.Data,
          "Ninety Pct CPAP Pressure",
          0m,
          60m,
          0.01m,
          UDFParserErrorType.CPAPPressureOutOfRange);

        summaryBuilder.AccumulateNinetyPctCPAP(ninetyPctCPAPPressure, recordedStartTime);
      }
      else
      {
        eventEnumerator.TryMove(2);
      }

      // Field two is parsed as IPAP only when the mode is neither single-pressure nor auto SV.
      if (!TherapyModeUtilities.IsSinglePressureMode(session.TherapyMode)
        && !TherapyModeUtilities.IsAutoSVMode(session.TherapyMode))
      {
        float ninetyPctIPAPPressure = ParseSinglePressureValue(eventEnumerator,
          patientDisconnectEvent.Data,
          "Ninety Pct IPAP Pressure",
          0m,
          60m,
          0.01m,
          UDFParserErrorType.EPAPPressureOutOfRange);

        summaryBuilder.AccumulateNinetyPctIPAP(ninetyPctIPAPPressure, recordedStartTime);
      }
      else
      {
        eventEnumerator.TryMove(2);

      }

      // Field three is parsed as pressure support only in auto SV mode.
      if (TherapyModeUtilities.IsAutoSVMode(session.TherapyMode))
      {
        float ninetyPctPressureSupport = ParseSinglePressureValue(eventEnumerator,
          patientDisconnectEvent.Data,
          "Ninety Pct Pressure Support",
          0m,
          60m,
          0.01m,
          UDFParserErrorType.EPAPPressureOutOfRange);
        summaryBuilder.AccumulateNinetyPctPS(ninetyPctPressureSupport, recordedStartTime);
      }
      else
      {
        eventEnumerator.TryMove(2);
      }

      // Fields four and six are titrated EPAP in auto BiPAP mode and titrated CPAP in auto CPAP
      // mode; fields five and seven are titrated IPAP in auto BiPAP mode only. Titrated values go
      // to the builder's Candidate methods and are not paired with recordedStartTime.
      if (TherapyModeUtilities.IsAutoBiPAPMode(session.TherapyMode))
      {
        float minTitEPAP = ParseSinglePressureValue(eventEnumerator,
          patientDisconnectEvent.Data,
          "Minimum Titrated EPAP Pressure",
          0m,
          60m,
          0.01m,
          UDFParserErrorType.EPAPPressureOutOfRange);

        summaryBuilder.CandidateForMinTitratedEpap(minTitEPAP);
      }
      else if (TherapyModeUtilities.IsAutoCPAPMode(session.TherapyMode))
      {
        float minTitCpap = ParseSinglePressureValue(eventEnumerator,
          patientDisconnectEvent.Data,
          "Minimum Titrated CPAP Pressure",
          0m,
          60m,
          0.01m,
          UDFParserErrorType.CPAPPressureOutOfRange);

        summaryBuilder.CandidateForMinTitratedCpap(minTitCpap);
      }
      else
      {        
        eventEnumerator.TryMove(2);
      }

      if (TherapyModeUtilities.IsAutoBiPAPMode(session.TherapyMode))
      {
        float minTitIpap = ParseSinglePressureValue(eventEnumerator,
          patientDisconnectEvent.Data,
          "Minimum Titrated IPAP Pressure",
          0m,
          60m,
          0.01m,
          UDFParserErrorType.EPAPPressureOutOfRange);

        summaryBuilder.CandidateForMinTitratedIpap(minTitIpap);
      }
      else
      {
        eventEnumerator.TryMove(2);
      }

      if (TherapyModeUtilities.IsAutoBiPAPMode(session.TherapyMode))
      {
        float maxTitEPAP = ParseSinglePressureValue(eventEnumerator,
          patientDisconnectEvent.Data,
          "Maximum Titrated EPAP Pressure",
          0m,
          60m,
          0.01m,
          UDFParserErrorType.EPAPPressureOutOfRange);

        summaryBuilder.CandidateForMaxTitratedEpap(maxTitEPAP);
      }
      else if (TherapyModeUtilities.IsAutoCPAPMode(session.TherapyMode))
      {
        float maxTitCpap = ParseSinglePressureValue(eventEnumerator,
          patientDisconnectEvent.Data,
          "Maximum Titrated CPAP Pressure",
          0m,
          60m,
          0.01m,
          UDFParserErrorType.CPAPPressureOutOfRange);

        summaryBuilder.CandidateForMaxTitratedCpap(maxTitCpap);
      }
      else
      {
        eventEnumerator.TryMove(2);
      }

      // For a mode that is single-pressure and auto CPAP but neither auto SV nor auto BiPAP, the
      // seven fields resolve to CPAP, skip, skip, CPAP, skip, CPAP, skip.
      if (TherapyModeUtilities.IsAutoBiPAPMode(session.TherapyMode))
      {
        float maxTitIpap = ParseSinglePressureValue(eventEnumerator,
          patientDisconnectEvent.Data,
          "Maximum Titrated IPAP Pressure",
          0m,
          60m,
          0.01m,
          UDFParserErrorType.EPAPPressureOutOfRange);

        summaryBuilder.CandidateForMaxTitratedIpap(maxTitIpap);
      }
      else
      {
        eventEnumerator.TryMove(2);
      }

      //Conclude accounting for the humidity duration at the disconnect
      summaryBuilder.HumidificationPeriodEnds(timeSinceSessionStart);

      // The humidification period opened at connect is closed just above at this disconnect's own
      // offset, not at recordedStartTime.
      return patientDisconnectEvent;
    }

    #endregion
  }

}
