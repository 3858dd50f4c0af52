using System;
using System.Collections.Generic;

namespace CalveLin.TherapyDataContainers.PTD.Periodic
{
    /// <summary>
    /// A channel of samples taken at a fixed interval, held as wavelets of contiguous samples.
    /// </summary>
    public class PeriodicChannel : Channel
    {
        public PeriodicChannel(PeriodicChannelInfo channelInfo)
        {
            this.ChannelInfo = channelInfo;
            this.WaveLets = new SortedDictionary<DateTime, PeriodicWavelet>();
        }

        public PeriodicChannelInfo ChannelInfo { get; private set; }

        /// <summary>
        /// The wavelets by start time, earliest first.
        /// </summary>
        public SortedDictionary<DateTime, PeriodicWavelet> WaveLets { get; private set; }

        /// <summary>
        /// Adds a wavelet; one with the start time of a wavelet already held throws ArgumentException.
        /// </summary>
        public void Add(PeriodicWavelet wavelet)
        {
            this.WaveLets.Add(wavelet.Start, wavelet);
        }

        /// <summary>
        /// The time the wavelet's samples cover at this channel's sample period.
        /// </summary>
        public TimeSpan DurationOfWavelet(PeriodicWavelet wavelet)
        {
            return TimeSpan.FromMilliseconds((double)wavelet.Samples.Count * this.ChannelInfo.SamplePeriod);
        }
    }
}
