/*
 * Turns the payload of an error-log event packet into device diagnostics. Each record is an ID
 * byte checked against EncoreFC0ErrorIDs, a four-byte timestamp converted with
 * Conversions.CtimeStructureToDateTime, a four-byte data length, and that many data bytes. Each
 * record adds an Error-category DeviceDiagnostic to the returned list and appends a RawEvent,
 * labelled by its two-digit hex ID, to the packet's RawEvents. For example, ID 10 gives "Error
 * 0x0A".
 */
#region Using Directives

using System;
using System.Collections.Generic;
using Encore.Utilities;
using CalveLin.TherapyDataContainers;
using CalveLin.TherapyDataContainers.DataParsing.Common;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
using CalveLin.TherapyDataContainers.Exception;

#endregion

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv2
{
    internal static class EncoreFamilyFC0Parser
    {
        #region Constants

        private static ByteManipulator byteManipulator = new ByteManipulator(true);

        #endregion

        public static List<DeviceDiagnostic> ParseEncoreErrorLogPacket(UDFv2EventPacket eventPacket)
        {
            List<DeviceDiagnostic> ret = new List<DeviceDiagnostic>();

            DataEnumerator data = new DataEnumerator(eventPacket.RawUDFData, UDFv2EventPacket.PayloadStart, eventPacket.PayloadLength);
            while (data.MoveNext())
            {
                byte eventType = data.CurrentByte;

                RawEvent rawEvent = new RawEvent("Error 0x" + eventType.ToString("X2"));

                // An unrecognised ID stops parsing with a UdfException, so the list built so far
                // is not returned.
                if (!Enum.IsDefined(typeof(EncoreFC0ErrorIDs), (int)eventType))
                {
                    throw new UdfException("Invalid Encore Family error ID", UDFParserErrorType.UnrecognizedEvent, eventType);
                }

                data.TryMoveNext(); // skip the ID
                DateTime eventTime = Conversions.CtimeStructureToDateTime(byteManipulator.TryFourByte(data));
                
                rawEvent.Data.Add("Time Stamp", eventTime.ToString());
                data.TryMoveNext();
                uint dataLength = byteManipulator.TryFourByte(data);
                // The declared length is checked only against the whole payload length, and a
                // larger value throws before any array is allocated.
                if (dataLength > eventPacket.PayloadLength)
                {
                    throw new UdfException("Invalid Encore Family error data length", UDFParserErrorType.UnrecognizedEvent, eventType);
                }
                rawEvent.Data.Add("Length", dataLength.ToString());

                byte[] eventData = new byte[dataLength];
                int i;
                for (i = 0; i < dataLength; i++)
                {
                    data.TryMoveNext();
                    eventData[i] = data.CurrentByte;
                }
                rawEvent.Data.Add("Data", "...");
                DeviceDiagnostic diag = new DeviceDiagnostic(DeviceDiagnosticCategory.Error, (ushort)eventType, eventTime, eventData);
                ret.Add(diag);
                
                eventPacket.RawEvents.Add(rawEvent);
            }
            return ret;
        }
    }
}
