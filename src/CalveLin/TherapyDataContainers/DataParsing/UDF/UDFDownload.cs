using System.Collections.Generic;
using CalveLin.TherapyDataContainers.Base;
using CalveLin.TherapyDataContainers.DataParsing.Common.Interfaces;
using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyDataContainers.PTD.Periodic;

namespace CalveLin.TherapyDataContainers.DataParsing.UDF
{
    /// <summary>
    /// What one UDF log decodes to: its packets, sessions, diagnostics, channels and config results.
    /// </summary>
    public abstract class UDFDownload : IDeviceDataFormat
    {
        private readonly List<FOSQData> questionnaires = new List<FOSQData>();

        protected UDFDownload()
        {
            this.ValidPackets = new List<UDFPacket>();
            this.InvalidPackets = new List<UDFPacket>();
            this.Sessions = new TherapySessions(null);
            this.DeviceDiagnostics = new List<DeviceDiagnostic>();
            this.ConfigPayloads = new List<UDFConfigPayload>();
            this.ChannelSets = new Dictionary<uint, List<Channel>>();
            this.DataSource = DeviceDataSource.Unknown;
            this.DataSourceCategory = SourceCategories.Unknown;
        }

        public List<UDFPacket> ValidPackets { get; private set; }

        public List<UDFPacket> InvalidPackets { get; private set; }

        public TherapySessions Sessions { get; private set; }

        public List<DeviceDiagnostic> DeviceDiagnostics { get; private set; }

        public List<UDFConfigPayload> ConfigPayloads { get; private set; }

        /// <summary>
        /// The periodic channels of each session, by session ID.
        /// </summary>
        public IDictionary<uint, List<Channel>> ChannelSets { get; private set; }

        public DeviceDataSource DataSource { get; set; }

        public SourceCategories DataSourceCategory { get; set; }

        /// <summary>
        /// The number of distinct nonzero session IDs among the session packets of the log.
        /// </summary>
        public int UDFSessionCount { get; set; }

        public void AddValidPacket(UDFPacket packet)
        {
            this.ValidPackets.Add(packet);
        }

        public void AddInvalidPacket(UDFPacket packet)
        {
            this.InvalidPackets.Add(packet);
        }

        /// <summary>
        /// Adds a session; one whose start time is already in the download is refused with a
        /// TherapyDeviceDataException.
        /// </summary>
        public void AddSession(TherapySession session)
        {
            this.Sessions.Add(session);
        }

        /// <summary>
        /// The session with this ID, or null.
        /// </summary>
        public TherapySession FindSession(uint sessionID)
        {
            foreach (TherapySession session in this.Sessions)
            {
                if (session.SessionID == sessionID)
                {
                    return session;
                }
            }

            return null;
        }

        /// <summary>
        /// The periodic channel of this type in the channel set of the session, or null.
        /// </summary>
        public PeriodicChannel FindPeriodicChannel(uint sessionID, PeriodicChannelTypes channelType)
        {
            List<Channel> channels;
            if (this.ChannelSets.TryGetValue(sessionID, out channels))
            {
                foreach (Channel channel in channels)
                {
                    var periodicChannel = channel as PeriodicChannel;
                    if (periodicChannel != null && periodicChannel.ChannelInfo.ChannelType == channelType)
                    {
                        return periodicChannel;
                    }
                }
            }

            return null;
        }

        public void AddQuestionnaire(FOSQData questionnaire)
        {
            this.questionnaires.Add(questionnaire);
        }
    }
}
