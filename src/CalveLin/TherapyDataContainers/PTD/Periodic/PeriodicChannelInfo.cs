namespace CalveLin.TherapyDataContainers.PTD.Periodic
{
    /// <summary>
    /// Describes the samples of a periodic channel: their kind, interval and range.
    /// </summary>
    public class PeriodicChannelInfo
    {
        public PeriodicChannelInfo(uint samplePeriod, PeriodicChannelTypes channelType, long minimumValue, long maximumValue)
        {
            this.SamplePeriod = samplePeriod;
            this.ChannelType = channelType;
            this.MinimumValue = minimumValue;
            this.MaximumValue = maximumValue;
        }

        /// <summary>
        /// Milliseconds between two samples.
        /// </summary>
        public uint SamplePeriod { get; private set; }

        public PeriodicChannelTypes ChannelType { get; private set; }

        public long MinimumValue { get; private set; }

        public long MaximumValue { get; private set; }
    }
}
