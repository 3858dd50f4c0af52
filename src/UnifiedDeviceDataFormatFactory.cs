/*
 * Turns raw UDF log bytes into a download object and converts such downloads into patient therapy
 * device data. The constructor picks a version-specific parser from the UDF version byte. That one
 * parser object serves both as the family factory for decoding and as the finishing factory that
 * adds packets and finalizes the download. Create decodes packets, sorts them into
 * session-related, non-session and invalid groups, counts distinct sessions, then feeds session
 * packets before the rest to the finishing factory. Convert copies sessions from a v1 or vN
 * download into the PTD object, with extra summary processing for v1 downloads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using CalveLin.TherapyDataContainers.Base;
using CalveLin.TherapyDataContainers.DataParsing.Common.Interfaces;
using CalveLin.TherapyDataContainers.DataParsing.Interfaces;
using CalveLin.TherapyDataContainers.DataParsing.UDF;
using CalveLin.TherapyDataContainers.DataParsing.UDF.Interfaces;
using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyParsing.Common.Decoders;
using CalveLin.TherapyParsing.UDF.Decoders.UDFv1;
using CalveLin.TherapyParsing.UDF.Decoders.UDFvN;


namespace CalveLin.TherapyParsing.UDF.Decoders
{
    public class UnifiedDeviceDataFormatFactory : IDeviceDataFormatFromUDF
    {
        /// <summary>
        /// Version-specific parser chosen in Configure; it stays null when the version byte is not
        /// recognised.
        /// </summary>
        private UDFVersionedFamilyFactory familyFactory;
        /// <summary>
        /// Holds the same object as familyFactory, cast to its finishing interface, so both fields
        /// act on one parser instance.
        /// </summary>
        private IUDFDownloadFinishingFactory finishingFactory;
        private bool initialized;

        /// <summary>
        /// Initialized reports whether Configure recognised the version; for example 0x02 gives
        /// true, while null or 0x04 gives false.
        /// </summary>
        public UnifiedDeviceDataFormatFactory(byte? udfVersion)
        {
            this.initialized = this.Configure(udfVersion);
        }

        public bool Initialized
        {
            get
            {
                return initialized;
            }
            set
            {
                initialized = value;
            }
        }

        private bool Configure(byte? udfVersion)
        {
            var retval = false;
            switch (udfVersion)
            {
                // Version 1 maps to the v1 parser; the cast requires that parser to also implement
                // the finishing interface, otherwise it throws InvalidCastException.
                case 0x01:
                    this.familyFactory = new UDFv1Parser();
                    this.finishingFactory = (IUDFDownloadFinishingFactory)familyFactory;
                    retval = true;
                    break;

                // Versions 2 and 3 share the vN parser.
                case 0x02:
                case 0x03:
                    this.familyFactory = new UDFvNParser();
                    this.finishingFactory = (IUDFDownloadFinishingFactory)familyFactory;
                    retval = true;
                    break;
            }

            return retval;
        }

        public UDFPacket DecodeSetConfigResponse(List<byte> configResponse)
        {
            var retval = this.familyFactory.DecodeSetConfigResponse(configResponse);

            return retval;
        }

        /// <summary>
        /// This function converts the bytes in UDF format into the specified PTD format 
        /// Currently ptd data used by the simulator and the viva client needs to be of the same have the same format for certain attribute values like currentpatient number and pressure tags. 
        /// 
        /// Utill we bring a common standard in such cases, UDF to PTD convertions are done in this method.
        /// 
        /// When such changes are made, make sure that it is not overlapping the conversions done by the PTD Factory.
        /// 
        /// If you need to make any change to the way the data is returned then please coordinate with simulator team and viva team.
        /// </summary>
        /// <param name="ptd"></param>
        /// <param name="ddf"></param>
        public void Convert(PatientTherapyDeviceData ptd, IDeviceDataFormat ddf)
        {
            if (ptd == null)
            {
                throw new ArgumentNullException("ptd");
            }

            if (ddf == null)
            {
                throw new ArgumentNullException("ddf");
            }

            // Any IDeviceDataFormat that is not a UDFDownload is skipped, leaving ptd unchanged.
            var udf = ddf as UDFDownload;
            if (null != udf)
            {
                // Only v1 and vN downloads are accepted; any other UDFDownload subtype raises
                // UdfException with InvalidUDF.
                if (!(ddf is CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv1.UDFv1Download) && !(ddf is CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN.UDFvNDownload))
                {
                    throw new UdfException("Unsupported udf version", UDFParserErrorType.InvalidUDF);
                }

                // The v1 flag selects the 30 or 0 arguments to session conversion, the per-session
                // pressure extraction and the trend summary generation below.
                bool radarDownload = ddf is CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv1.UDFv1Download;

                ptd.InteractionType = udf.Sessions.InteractionType;
                // Sessions are replaced with a fresh collection, so any sessions already on ptd
                // are discarded.
                ptd.Sessions = new TherapySessions(udf.Sessions.InteractionType);
                ptd.ChannelSets = udf.ChannelSets;

                foreach (TherapySession session_Epochs in udf.Sessions)
                {

                    // Each episodic session becomes a duration-based one that takes the data
                    // source of ptd and keeps the variant of the source session.
                    TherapySession session = TherapyDeviceDataFactory.EpisodicToDurationBasedSession(session_Epochs,
                         radarDownload ? 30 : 0,
                         radarDownload ? 30 : 0);
                    session.DataSource = ptd.DataSource;
                    session.TherapyModeVariant = session_Epochs.TherapyModeVariant;

                    ptd.Sessions.Add(session);
                    if (radarDownload)
                    {
                        // Pressure extraction runs only for v1 sessions that carry a device
                        // summary.
                        if (session.TherapyDeviceSummary != null)
                        {
                            var fc1Parser = new XpapFamilyFC0andFC1SummaryPressureExtractor();
                            fc1Parser.ExtractPressuredDataToSummary(session);
                        }
                    }
                }

                if (radarDownload)
                {
                    // Trend summaries are regenerated over all sessions only when the v1 download
                    // also has the PrimaryRemOSDefaultType or PrimaryRemOSTestType source
                    // category.
                    bool isRadarDownload = ptd.DataSourceCategory == SourceCategories.PrimaryRemOSDefaultType || ptd.DataSourceCategory == SourceCategories.PrimaryRemOSTestType;
                    //now analyze and recreate missing or incomplete summaries
                    if (isRadarDownload)
                    {
                        TherapyDeviceDataFactory.GenerateClassicTrendSummaries(ptd.Sessions);
                    }
                }
            }
        }


        /// <summary>
        /// Counts distinct non-zero session IDs among vN session packets and v1 event packets,
        /// skipping other packet types; IDs 5, 5, 0, 7 give 2.
        /// </summary>
        private static int ComputeCountOfSessions(List<UDFPacket> sessionPackets)
        {
            var sessions = new List<uint>();
            foreach (var packet in sessionPackets)
            {
                CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN.UDFSessionPacket sessionPacket = packet as CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN.UDFSessionPacket;
                if (null != sessionPacket)
                {
                    if (sessionPacket.SessionID != 0 && !sessions.Contains(sessionPacket.SessionID))
                    {
                        sessions.Add(sessionPacket.SessionID);
                    }
                }
                else
                {
                    var eventPacket = packet as CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv1.EventPacket;
                    if (null != eventPacket)
                    {
                        // The v1 ID is cast to uint so both packet kinds share one list of IDs.
                        if (eventPacket.SessionID != 0 && !sessions.Contains((uint)eventPacket.SessionID))
                        {
                            sessions.Add((uint)eventPacket.SessionID);
                        }
                    }
                }
            }

            return sessions.Count;
        }

        public IDeviceDataFormat Create(Byte[] logData)
        {
            UDFDownload download = null;
            // Initialize produces the download object that every later step adds to.
            familyFactory.Initialize(logData, out download);

            List<UDFPacket> packets = familyFactory.DecodeLogPackets(logData);
            // A null packet list yields null instead of a download.
            if (packets == null)
            {
                return null;
            }

            var sessionRelatedPackets = new List<UDFPacket>();
            var nonSessionPackets = new List<UDFPacket>();
            foreach (var packet in packets)
            {
                // Session and episode packets form the first group; events, waveforms, alert
                // events and alarms form the second; download summaries and any unknown type are
                // recorded as invalid.
                switch (packet.PacketType)
                {
                    case PacketTypes.Session:
                    case PacketTypes.Episode:  // V1.1
                        sessionRelatedPackets.Add(packet);
                        break;
                    case PacketTypes.Events:
                    case PacketTypes.Waveform:
                    case PacketTypes.AlertEvents:
                    case PacketTypes.Alarms:
                        nonSessionPackets.Add(packet);
                        break;
                    case PacketTypes.DownloadSummary:
                    default:
                        download.AddInvalidPacket(packet);
                        break;
                }

            }


            // Sorting uses the packets' own comparison; both the session count and the adding
            // order below run on this sorted list.
            sessionRelatedPackets.Sort();
            download.UDFSessionCount = ComputeCountOfSessions(sessionRelatedPackets);

            // Session-related packets are added before non-session ones, and each group keeps its
            // own order.
            foreach (var packet in sessionRelatedPackets)
            {
                finishingFactory.AddToDownload(download, packet);
            }
            foreach (var packet in nonSessionPackets)
            {
                finishingFactory.AddToDownload(download, packet);
            }

            // Clean up
            finishingFactory.FinalizeDownload(download);

            return download;
        }

        public List<byte> FilterUDFDownToEssentialTherapyData(IDeviceDataFormat ddf)
        {
            List<byte> retval = new List<byte>();
            var udf = ddf as UDFDownload;

            if (null != udf)
            {
                // Filtering is delegated to the version parser; input that is not a UDFDownload
                // yields an empty list.
                retval = familyFactory.FilterUDFDownToEssentialTherapyData(udf);
            }

            return retval;
        }
    }
}
