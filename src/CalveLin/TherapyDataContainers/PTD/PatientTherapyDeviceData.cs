using System.Collections.Generic;
using CalveLin.TherapyDataContainers.Base;
using CalveLin.TherapyDataContainers.DataParsing.UDF;
using CalveLin.TherapyDataContainers.PTD.Periodic;

namespace CalveLin.TherapyDataContainers.PTD
{
    /// <summary>
    /// Therapy data read from one device: its sessions and their periodic channels.
    /// </summary>
    public class PatientTherapyDeviceData
    {
        public TherapySessions Sessions { get; set; }

        /// <summary>
        /// The periodic channels of each session, by session ID.
        /// </summary>
        public IDictionary<uint, List<Channel>> ChannelSets { get; set; }

        public DeviceDataSource DataSource { get; set; }

        public SourceCategories DataSourceCategory { get; set; }

        public string InteractionType { get; set; }
    }
}
