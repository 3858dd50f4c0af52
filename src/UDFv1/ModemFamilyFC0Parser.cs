/*
 * Decodes UDFv1 modem packets: device-log and error-log packets are walked event by event, each
 * event becoming a RawEvent on the packet for display and a DeviceDiagnostic on the download,
 * while get-config and set-config packets have their first payload byte converted to a
 * configuration parameter. Only the GPRS parameter is decoded; its APN, username and password are
 * read as consecutive zero-terminated ASCII strings by a shared helper and stored both as
 * raw-event entries and as a config payload on the download. Unknown event codes and unexpected
 * parameters throw UdfException, which stops parsing of the packet.
 */
using System;
using System.Collections.Generic;
using System.Text;

using CalveLin.TherapyDataContainers;
using CalveLin.TherapyDataContainers.DataParsing.Common;
using CalveLin.TherapyDataContainers.DataParsing.UDF;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv1;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
using CalveLin.TherapyDataContainers.Exception;
using Encore.Utilities;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv1
{
  public static class ModemFamilyFC0Parser
  {
    public static void ParseDeviceLogPacket(UDFDownload download, EventPacket eventPacket)
    {
      // Each loop pass consumes one whole event, so every case must read exactly its own trailing
      // bytes before MoveNext lands on the next event's code byte.
      DataEnumerator eventEnumerator = eventPacket.GetEnumerator();
      ByteManipulator manip = new ByteManipulator(true);
      while (eventEnumerator.MoveNext())
      {
        DeviceLogEventCodes eventCode = (DeviceLogEventCodes)eventEnumerator.CurrentByte;
        // The raw event is added before the code is checked, so an unknown code leaves an entry
        // named by its number on the packet when the exception below is thrown.
        RawEvent rawEvent = new RawEvent(eventCode.ToString());
        eventPacket.RawEvents.Add(rawEvent);

        // The time stamp is read for every code, even MachineOn which ignores it, so the
        // enumerator position stays aligned for the event's remaining bytes.
        eventEnumerator.TryMove(2);
        DateTime eventTimeStamp = Conversions.CtimeStructureToDateTime(manip.TryFourByte(eventEnumerator));

        DeviceDiagnostic diag = null;
        switch (eventCode)
        {
          case DeviceLogEventCodes.MachineOn:
            // MachineOn keeps DateTime.MinValue instead of the decoded time and records no Time
            // Stamp entry.
            diag = new DeviceDiagnostic(DeviceDiagnosticCategory.DeviceSpecific, (UInt16)eventCode, DateTime.MinValue, null);
            break;
          case DeviceLogEventCodes.ConnectionLost:
          case DeviceLogEventCodes.ConnectionResumed:
          case DeviceLogEventCodes.ServerUnreachable:
          case DeviceLogEventCodes.DestinationServerUnknown:
            rawEvent.Data.Add("Time Stamp", eventTimeStamp.ToString());
            diag = new DeviceDiagnostic(DeviceDiagnosticCategory.DeviceSpecific, (UInt16)eventCode, eventTimeStamp, null);
            break;
          case DeviceLogEventCodes.UnacceptableConnection:
            rawEvent.Data.Add("Time Stamp", eventTimeStamp.ToString());
            // UnacceptableConnection carries five trailing bytes: a failure type, shown by its
            // enum name, then four bytes shown as plain numbers; all five go to the diagnostic as
            // its data array.
            byte[] additionalData = new byte[5];
            additionalData[0] = eventEnumerator.TryGetNext();
            rawEvent.Data.Add("Failure Type", ((UnacceptableConnectionFailureTypes)additionalData[0]).ToString());
            for (Int32 index = 1; index <= 4; index++)
            {
              additionalData[index] = eventEnumerator.TryGetNext();
              rawEvent.Data.Add("Additional Data Byte" + index.ToString(), additionalData[index].ToString());
            }
            diag = new DeviceDiagnostic(DeviceDiagnosticCategory.DeviceSpecific, (UInt16)eventCode, eventTimeStamp, additionalData);
            break;
          default:
            // The exception carries the unrecognised event code.
            throw new UdfException("Unknown UDF v2 Event", UDFParserErrorType.UnknownUdfModemDeviceEvent, eventCode);
        }

        if (diag != null)
        {
          download.DeviceDiagnostics.Add(diag);
        }
      }// end while
    }

    public static void ParseErrorLogPacket(UDFDownload download, EventPacket eventPacket)
    {
      DataEnumerator eventEnumerator = eventPacket.GetEnumerator();
      ByteManipulator byteManip = new ByteManipulator(true);

      // Each error-log event is laid out as code byte, skipped positions, four-byte time stamp,
      // one failure-type byte and one additional-info byte.
      while (eventEnumerator.MoveNext())
      {
        ErrorLogEventCodes eventCode = (ErrorLogEventCodes)eventEnumerator.CurrentByte;
        eventEnumerator.TryMove(2);
        RawEvent rawEvent = new RawEvent(eventCode.ToString());
        eventPacket.RawEvents.Add(rawEvent);

        DateTime eventTimeStamp = Conversions.CtimeStructureToDateTime(byteManip.TryFourByte(eventEnumerator));
        rawEvent.Data.Add("Time Stamp", eventTimeStamp.ToString());

        // Index 0 holds the failure type and index 1 the additional info; this pair becomes the
        // diagnostic's data.
        byte[] failureTypeAndAdditionalInfo = new byte[2];
        switch (eventCode)
        {
          // SevereConnectionFailure shows its failure type as a number, while the other three
          // codes name it through their own failure-type enums.
          case ErrorLogEventCodes.SevereConnectionFailure:
            failureTypeAndAdditionalInfo[0] = eventEnumerator.TryGetNext();
            rawEvent.Data.Add("Failure Type", failureTypeAndAdditionalInfo[0].ToString());
            break;
          case ErrorLogEventCodes.CanNotRegister:
            failureTypeAndAdditionalInfo[0] = eventEnumerator.TryGetNext();
            rawEvent.Data.Add("Failure Type", ((CftFailureTypes)failureTypeAndAdditionalInfo[0]).ToString());
            break;
          case ErrorLogEventCodes.CanNotLogon:
            failureTypeAndAdditionalInfo[0] = eventEnumerator.TryGetNext();
            rawEvent.Data.Add("Failure Type", ((CfeFailureTypes)failureTypeAndAdditionalInfo[0]).ToString());
            break;
          case ErrorLogEventCodes.CanNotInitialize:
            failureTypeAndAdditionalInfo[0] = eventEnumerator.TryGetNext();
            rawEvent.Data.Add("Failure Type", ((CfiFailureTypes)failureTypeAndAdditionalInfo[0]).ToString());
            break;
          default:
            // The raw event with its time stamp is already on the packet when this throws.
            throw new UdfException("Unknown UDF v2 Event", UDFParserErrorType.UnknownUdfModemDeviceEvent);
        }
        // Read after the switch because every known code ends with this byte.
        failureTypeAndAdditionalInfo[1] = eventEnumerator.TryGetNext();
        rawEvent.Data.Add("Additional Info", failureTypeAndAdditionalInfo[1].ToString());

        DeviceDiagnostic diag = new DeviceDiagnostic(DeviceDiagnosticCategory.ModemAndSystem, (UInt16)eventCode, eventTimeStamp, failureTypeAndAdditionalInfo);
        download.DeviceDiagnostics.Add(diag);
      }
    }

    public static void ParseGetConfigRequestPacket(GetConfigRequestPacket packet)
    {
      // The first payload byte is the configuration parameter number; nothing after it is decoded
      // for a get request, and only a raw event is produced, with no config payload.
      DataEnumerator enumerator = new DataEnumerator(packet.RawUDFData, 7, packet.PayloadLength);

      ModemFC0ConfigurationParameters configParam = (ModemFC0ConfigurationParameters)(-1);
      ParsingSupport.ConvertIntToEnum(enumerator.TryGetNext(), "Invalid config parameter number",
                                      UDFParserErrorType.InvalidUdfModemConfigurationParameter,
                                      out configParam);

      var dataItem = new RawEvent("Parsed Data");
      dataItem.Data.Add("Config Param", configParam.ToString());
      packet.RawEvents.Add(dataItem);
    }

    public static void ParseGetConfigResponsePacket(GetConfigResponsePacket packet, UDFDownload udfDownload)
    {
      // Only an OK status carries config data; any other status is stored as a NAK payload holding
      // just that status, with no raw event added to the packet.
      if (packet.ConfigStatus == ConfigStatusType.OK)
      {
        // payload consists of [config param number][...config data...]
        DataEnumerator enumerator = new DataEnumerator(packet.RawUDFData, 8,
                                                       packet.PayloadLength);

        // The response enumerator starts at 8, one position later than the request enumerators,
        // which start at 7.
        byte nextByte                          =  enumerator.TryGetNext();
        ModemFC0ConfigurationParameters configParam = (ModemFC0ConfigurationParameters) ( -1 );
        ParsingSupport.ConvertIntToEnum(nextByte, "Invalid config parameter number",
                                        UDFParserErrorType.InvalidUdfModemConfigurationParameter,
                                        out configParam);

        switch(configParam)
        {
          case ModemFC0ConfigurationParameters.GPRS:
          {
            var rawEvent = new RawEvent("Parsed Data");
            rawEvent.Data.Add("Config Param", configParam.ToString());

            UDFv1ModemFCV0GetConfigResponseID1 configPayload = new UDFv1ModemFCV0GetConfigResponseID1();

            // The three strings are read back to back, each starting just after the previous zero
            // byte, so their order must match the payload: APN, username, password.
            String apn = ParseNullTerminatedString(enumerator);
            rawEvent.Data.Add("APN", apn);
            configPayload.AccessPointName = apn;

            String username = ParseNullTerminatedString(enumerator);
            rawEvent.Data.Add("username", username);
            configPayload.Username = username;

            String password = ParseNullTerminatedString(enumerator);
            rawEvent.Data.Add("password", password);
            configPayload.Password = password;

            // The download's payload and the packet's raw event hold the same three strings.
            udfDownload.ConfigPayloads.Add(configPayload);

            packet.RawEvents.Add(rawEvent);
            break;
          }
          default:
          {
            // Any parameter that converts to the enum but is not GPRS is rejected here.
            throw new UdfException("Unexpected Config Param ID", UDFParserErrorType.InvalidUdfModemConfigurationParameter, configParam);
          }
        }
      }
      else
      {
        UDFGetConfigResponseNAK configPayload = new UDFGetConfigResponseNAK {ConfigStatus = packet.ConfigStatus};

        udfDownload.ConfigPayloads.Add(configPayload);
      }
    }

    /// <summary>
    /// 0x15 Set Modem Config
    /// The following parameters may be programmed in a single message:
    /// 
    ///     ID = 1 – Set GPRS Params
    ///             Data:
    ///                 APN  (ASCII Text, zero byte terminated)
    ///                 username (ASCII Text, zero byte terminated)
    ///                 password (ASCII Text, zero byte terminated)
    /// </summary>
    public static void ParseSetConfigRequestPacket(SetConfigRequestPacket packet, UDFDownload udfDownload)
    {
      // Same GPRS body as an OK get-config response, but read from start 7 and stored as a
      // set-request payload type.
      DataEnumerator enumerator = new DataEnumerator(packet.RawUDFData, 7, packet.PayloadLength);
      byte nextByte = enumerator.TryGetNext();

      ModemFC0ConfigurationParameters configParam = (ModemFC0ConfigurationParameters) ( -1 );
      ParsingSupport.ConvertIntToEnum(nextByte, "Invalid config parameter number",
                                      UDFParserErrorType.InvalidUdfModemConfigurationParameter,
                                      out configParam);

      switch (configParam)
      {
        case ModemFC0ConfigurationParameters.GPRS:
        {
          var rawEvent = new RawEvent("Parsed Data");
          rawEvent.Data.Add("Config Param", configParam.ToString());

          UDFv1ModemFCV0SetConfigRequestID1 configPayload = new UDFv1ModemFCV0SetConfigRequestID1();

          String apn = ParseNullTerminatedString(enumerator);
          rawEvent.Data.Add("APN", apn);
          configPayload.AccessPointName = apn;

          String username = ParseNullTerminatedString(enumerator);
          rawEvent.Data.Add("username", username);
          configPayload.Username = username;

          String password = ParseNullTerminatedString(enumerator);
          rawEvent.Data.Add("password", password);
          configPayload.Password = password;

          udfDownload.ConfigPayloads.Add(configPayload);

          packet.RawEvents.Add(rawEvent);
          break;
        }
        default:
        {
          throw new UdfException("Unexpected Config Param ID", UDFParserErrorType.InvalidUdfModemConfigurationParameter, configParam);
        }
      }
    }

    /// <summary>
    /// Reads bytes up to and including the zero terminator, which is consumed but not kept, so the
    /// enumerator is left on the first byte after it. For bytes 0x61 0x62 0x00 the result is "ab";
    /// a leading zero gives an empty string. Bytes are decoded as ASCII, so values above 127 become
    /// '?'.
    /// </summary>
    private static String ParseNullTerminatedString(DataEnumerator eventEnumerator)
    {
      String stringValue = null;

      List<byte> byteList = new List<byte>();

      byte nextByte = eventEnumerator.TryGetNext();

      while (nextByte != 0)
      {
        byteList.Add(nextByte);

        nextByte = eventEnumerator.TryGetNext();
      }

      stringValue = Encoding.ASCII.GetString(byteList.ToArray());

      return stringValue;
    }
  }
}
