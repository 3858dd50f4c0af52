using System;
using System.Collections.Generic;

namespace CalveLin.TherapyDataContainers.PTD
{
    /// <summary>
    /// Collects the snore counts reported at each pressure of one pressure type.
    /// </summary>
    [Serializable]
    public class SnoreCounter
    {
        private readonly List<SnoreAtPressure> snoreAtPressureList = new List<SnoreAtPressure>();

        public SnoreCounter(PressureType type)
        {
            this.Type = type;
        }

        public PressureType Type { get; private set; }

        /// <summary>
        /// The counts in the order they were added; a pressure reported twice has two entries.
        /// </summary>
        public IList<SnoreAtPressure> SnoreAtPressureList
        {
            get { return this.snoreAtPressureList; }
        }

        public void AddSnoreAtPresure(uint pressure, uint snoreCount)
        {
            this.snoreAtPressureList.Add(new SnoreAtPressure(pressure, snoreCount));
        }

        /// <summary>
        /// A snore count at one whole pressure.
        /// </summary>
        [Serializable]
        public class SnoreAtPressure
        {
            public SnoreAtPressure(uint pressure, uint snoreCount)
            {
                this.Pressure = pressure;
                this.SnoreCount = snoreCount;
            }

            public uint Pressure { get; private set; }

            public uint SnoreCount { get; private set; }
        }
    }
}
