/*
 * Handles UDF version 1. Byte decoding is passed to UDFv1PacketDecoder, and AddToDownload routes
 * each decoded packet by packet type, family and log ID to the family parsers. Along the way it
 * classifies where the download came from and files each packet as valid or invalid.
 * FilterUDFDownToEssentialTherapyData then joins the raw bytes of the valid packets, leaving out
 * device-log and error-log event packets. Initialize ignores its log data and only creates an
 * empty UDFv1Download. FinalizeDownload does nothing for this version.
 */
using System;
using System.Collections.Generic;
using CalveLin.TherapyDataContainers.Base;
using CalveLin.TherapyDataContainers.DataParsing.UDF;
using CalveLin.TherapyDataContainers.DataParsing.UDF.Interfaces;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv1;
using CalveLin.TherapyDataContainers.Exception;
using Encore.Utilities;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv1
{
    public class UDFv1Parser : UDFVersionedFamilyFactory, IUDFDownloadFinishingFactory
    {
        /// <summary>
        /// Created once in the constructor; the same instance serves every compliance packet of the
        /// XpapFamilyFC0 family across all AddToDownload calls on this parser.
        /// </summary>
        private XpapFamilyFC0andFC1Parser udfV1XpapFamilyFactory;

        public UDFv1Parser()
        {
            udfV1XpapFamilyFactory = new XpapFamilyFC0andFC1Parser();
        }

        /// <summary>
        /// The log data is not read here; packets enter the download later through AddToDownload.
        /// </summary>
        public override void Initialize(byte[] logData, out UDFDownload udfDownload)
        {
            udfDownload = new UDFv1Download();
        }

        /// <summary>
        /// Returns the concatenated raw bytes of the valid packets in their stored order. A null
        /// download or null ValidPackets gives an empty list, and packets with no raw data are
        /// skipped.
        /// </summary>
        public override List<byte> FilterUDFDownToEssentialTherapyData(UDFDownload udfDownload)
        {
            List<byte> rawData = new List<byte>();

            if (udfDownload != null && udfDownload.ValidPackets != null)
            {
                foreach (UDFPacket udfPacket in udfDownload.ValidPackets)
                {
                    // Raw data is added for UDF version one because the decode function adds the raw data itself.
                    if (udfPacket.RawUDFData != null && !IsErrorLogOrDeviceLogPacket(udfPacket))
                    {
                        rawData.AddRange(udfPacket.RawUDFData);
                    }
                }
            }

            return rawData;
        }

        /// <summary>
        /// Decoding is passed straight to the static v1 decoder; this class adds no state or
        /// checks.
        /// </summary>
        public override UDFPacket DecodeSetConfigResponse(List<byte> configResponse)
        {
            return UDFv1PacketDecoder.DecodeSetConfigResponsePacket(configResponse);
        }

        public override List<UDFPacket> DecodeLogPackets(byte[] logData)
        {
            return UDFv1PacketDecoder.DecodeLogPackets(logData);
        }

        /// <summary>
        /// Only EventPackets can qualify; any other packet type returns false.
        /// </summary>
        private static bool IsErrorLogOrDeviceLogPacket(UDFPacket packet)
        {
            bool isErrorLogOrDeviceLogPacket = false;

            EventPacket eventPacket = packet as EventPacket;
            if (eventPacket != null)
            {
                isErrorLogOrDeviceLogPacket = (eventPacket.LogID == SessionPacketLogs.DeviceLog || eventPacket.LogID == SessionPacketLogs.ErrorLog);
            }

            return isErrorLogOrDeviceLogPacket;
        }

        /// <summary>
        /// Parses one decoded packet into the download. A packet that parses without a UdfException
        /// goes to the valid list, and any other packet goes to the invalid list.
        /// </summary>
        public void AddToDownload(UDFDownload udfDownload, UDFPacket udfPacket)
        {
            // The type test also rejects null, so both a null download and one of another version
            // raise ArgumentNullException.
            if (!(udfDownload is UDFv1Download))
            {
                throw new ArgumentNullException("udfDownload", "Null argument to AddToDownload()");
            }

            if (udfPacket == null)
            {
                throw new ArgumentNullException("udfPacket", "Null argument to AddToDownload()");
            }

            // Packets that already carry decode errors are filed as invalid right away, without
            // parsing and without touching the download's data source.
            if (udfPacket.Errors.Count() > 0)
            {
                udfDownload.AddInvalidPacket(udfPacket);
                return;
            }

            try
            {
                // Runs before the routing switch, so the data source and category are updated even
                // when the routing below later rejects the packet.
                SetDataSourceAndDataSourceCategory(udfDownload, udfPacket);

                switch (udfPacket.PacketType)
                {
                    case PacketTypes.SessionPackets:

                        EventPacket sessionPacket = (EventPacket)udfPacket;

                        // Compliance packets of the XpapFamilyFC0 family go to the family parser
                        // whatever their log ID. For the ModemFamilyFC1 family only device and
                        // error logs are accepted.
                        switch (sessionPacket.Family)
                        {
                            case FamilyTypes.XpapFamilyFC0:

                                udfV1XpapFamilyFactory.ParseComplianceEventPacket(udfDownload, sessionPacket);
                                break;

                            case FamilyTypes.ModemFamilyFC1:

                                switch (sessionPacket.LogID)
                                {
                                    case  SessionPacketLogs.DeviceLog:

                                        ModemFamilyFC0Parser.ParseDeviceLogPacket(udfDownload, sessionPacket);
                                        break;

                                    case SessionPacketLogs.ErrorLog:

                                        ModemFamilyFC0Parser.ParseErrorLogPacket(udfDownload, sessionPacket);
                                        break;

                                    default:
                                        throw new UdfException("Unknown Log ID", UDFParserErrorType.UnknownLogId, sessionPacket.LogID);
                                }

                                break;

                            default:
                                throw new UdfException("Unknown Family", UDFParserErrorType.UnknownFamily, sessionPacket.Family);
                        }

                        break;

                    // Each get or set property packet is accepted only for the ModemFamilyFC1
                    // family with family content version 0; anything else raises a UdfException
                    // that the catch below turns into an invalid packet.
                    case PacketTypes.GetPropertyRequestPackets:

                        if (udfPacket.Family == FamilyTypes.ModemFamilyFC1)
                        {
                            if (udfPacket.FamilyContentVersion == 0)
                            {
                                ModemFamilyFC0Parser.ParseGetConfigRequestPacket(udfPacket as GetConfigRequestPacket);
                            }
                            else
                            {
                                throw new UdfException("UDF family content version not supported",
                                    UDFParserErrorType.InvalidFamilyContentVersion, udfPacket.FamilyContentVersion);
                            }
                        }
                        else
                        {
                            throw new UdfException("UDF Family not supported", UDFParserErrorType.UnknownFamily, udfPacket.Family);
                        }
                        break;

                    case PacketTypes.GetPropertyResponsePackets:

                        if (udfPacket.Family == FamilyTypes.ModemFamilyFC1)
                        {
                            if (udfPacket.FamilyContentVersion == 0)
                            {
                                ModemFamilyFC0Parser.ParseGetConfigResponsePacket(udfPacket as GetConfigResponsePacket, udfDownload);
                            }
                            else
                            {
                                throw new UdfException("UDF family content version not supported",
                                    UDFParserErrorType.InvalidFamilyContentVersion, udfPacket.FamilyContentVersion);
                            }
                        }
                        else
                        {
                            throw new UdfException("UDF Family not supported", UDFParserErrorType.UnknownFamily, udfPacket.Family);
                        }
                        break;

                    case PacketTypes.SetPropertyRequestPackets:

                        if (udfPacket.Family == FamilyTypes.ModemFamilyFC1)
                        {
                            if (udfPacket.FamilyContentVersion == 0)
                            {
                                ModemFamilyFC0Parser.ParseSetConfigRequestPacket(udfPacket as SetConfigRequestPacket, udfDownload);
                            }
                            else
                            {
                                throw new UdfException("UDF family content version not supported",
                                    UDFParserErrorType.InvalidFamilyContentVersion, udfPacket.FamilyContentVersion);
                            }
                        }
                        else
                        {
                            throw new UdfException("UDF Family not supported", UDFParserErrorType.UnknownFamily, udfPacket.Family);
                        }
                        break;

                    case PacketTypes.SetPropertyResponsePackets:

                        // It is not currently necessary to set the fields in the set config response packet when it was read
                        //from the device.  The reason for this code is to save the response for use by the calling code.
                        SetConfigResponsePacket responsePacket = udfPacket as SetConfigResponsePacket;
                        // Only ConfigStatus is copied into the saved response.
                        UDFSetConfigResponse setConfigResponse = new UDFSetConfigResponse();
                        setConfigResponse.ConfigStatus = responsePacket.ConfigStatus;
                        udfDownload.ConfigPayloads.Add(setConfigResponse);
                        break;

                    default:
                        throw new UdfException("Unknown Packet Type", UDFParserErrorType.UnknownPacket, udfPacket.PacketType);
                }

                // Reached only when the routing above threw no UdfException.
                udfDownload.AddValidPacket(udfPacket);
            }
            catch (UdfException udfException)
            {
                // The exception's reason and offending value are recorded as an error on the
                // packet, so the invalid packet carries why it was rejected. Exceptions of other
                // types are not caught here and reach the caller.
                udfPacket.AddError(udfException.Reason, null, udfException.OffendingValue, null, true);
                udfDownload.AddInvalidPacket(udfPacket);
            }
        }

        /// <summary>
        /// No work is needed at the end of a version 1 download; it exists to satisfy
        /// IUDFDownloadFinishingFactory.
        /// </summary>
        public void FinalizeDownload(UDFDownload udfDownload)
        {

        }

        /// <summary>
        /// Sets the download's DataSource and DataSourceCategory from the packet. Property packets
        /// and device or error log packets only fill in values that are still unknown. Compliance
        /// logs set OnDevice and Download unless SmartData and Update are already present, and
        /// memoryless compliance logs always force SmartData and Update. So SmartData and Update
        /// win whatever order the packets arrive in, while a compliance log replaces
        /// ManualCheckAgent set by an earlier device log.
        /// </summary>
        private static void SetDataSourceAndDataSourceCategory(UDFDownload udfDownload, UDFPacket packet)
        {
            // Non-session packets leave this at Unknown, which matches no case in the second
            // switch.
            SessionPacketLogs packetType = SessionPacketLogs.Unknown;

            switch (packet.PacketType)
            {
                case PacketTypes.SessionPackets:

                    EventPacket eventPacket = (EventPacket)packet;
                    packetType = eventPacket.LogID;

                    break;

                case PacketTypes.GetPropertyRequestPackets:
                case PacketTypes.GetPropertyResponsePackets:
                case PacketTypes.SetPropertyRequestPackets:
                case PacketTypes.SetPropertyResponsePackets:

                    if (udfDownload.DataSource == DeviceDataSource.unknown)
                    {
                        udfDownload.DataSource = DeviceDataSource.ManualCheckAgent;
                    }

                    if (udfDownload.DataSourceCategory == SourceCategories.Unknown)
                    {
                        udfDownload.DataSourceCategory = SourceCategories.FullDevice;
                    }

                    break;
            }

            switch (packetType)
            {
                case SessionPacketLogs.DeviceLog:
                case SessionPacketLogs.ErrorLog:
                    if (udfDownload.DataSource == DeviceDataSource.unknown)
                    {
                        udfDownload.DataSource = DeviceDataSource.ManualCheckAgent;
                    }

                    if (udfDownload.DataSourceCategory == SourceCategories.Unknown)
                    {
                        udfDownload.DataSourceCategory = SourceCategories.FullDevice;
                    }
                    break;

                case SessionPacketLogs.ComplianceLog:
                    if (udfDownload.DataSource != DeviceDataSource.SmartData)
                    {
                        udfDownload.DataSource = DeviceDataSource.OnDevice;
                    }

                    if (udfDownload.DataSourceCategory != SourceCategories.Update)
                    {
                        udfDownload.DataSourceCategory = SourceCategories.Download;
                    }
                    break;

                // Applied unconditionally. Example: a memoryless compliance packet followed by a
                // compliance packet leaves SmartData and Update, because the compliance case skips
                // both values.
                case SessionPacketLogs.MemorylessComplianceLog:
                    udfDownload.DataSource = DeviceDataSource.SmartData;
                    udfDownload.DataSourceCategory = SourceCategories.Update;
                    break;
            }
        }
    }
}
