using System;
using System.Collections.Generic;

namespace CalveLin.TherapyDataContainers.PTD.Periodic
{
    /// <summary>
    /// A run of contiguous periodic samples starting at a given time.
    /// </summary>
    public class PeriodicWavelet
    {
        public PeriodicWavelet(DateTime start, List<byte> data, bool dataIsSigned)
            : this(start, data, 0, data.Count, dataIsSigned)
        {
        }

        public PeriodicWavelet(DateTime start, List<byte> data, long dataStart, long dataLength, bool dataIsSigned)
        {
            this.Start = start;
            this.Samples = new List<int>();
            this.AddData(data, dataStart, dataLength, dataIsSigned);
        }

        public DateTime Start { get; private set; }

        /// <summary>
        /// One value per sample byte; a signed byte gives -128 to 127, an unsigned one 0 to 255.
        /// </summary>
        public List<int> Samples { get; private set; }

        public void AddData(List<byte> data, bool dataIsSigned)
        {
            this.AddData(data, 0, data.Count, dataIsSigned);
        }

        /// <summary>
        /// Appends the samples in <paramref name="dataLength"/> bytes of data from <paramref name="dataStart"/> on.
        /// </summary>
        public void AddData(List<byte> data, long dataStart, long dataLength, bool dataIsSigned)
        {
            for (long i = dataStart; i < dataStart + dataLength; i++)
            {
                byte sample = data[(int)i];
                this.Samples.Add(dataIsSigned ? (sbyte)sample : sample);
            }
        }
    }
}
