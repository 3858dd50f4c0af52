using System;
using System.Collections.Generic;

using CalveLin.TherapyDataContainers;
using CalveLin.TherapyDataContainers.DataParsing.Common;

using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyDataContainers.PTD.Statistics;
using CalveLin.TherapyDataContainers.PTD.Statistics.Histogram;

namespace CalveLin.TherapyParsing.UDF.Decoders
{
    /// <summary>
    /// Builds one session's pressure histogram. Every bin is created up front in the constructor,
    /// and counters are then added into the bin that matches the current working pressure.
    /// </summary>
    [Serializable]
    public abstract class UDFHistogramBuilder
    {
        private int currentCpapPressure;
        private int currentIpapPressure;
        private int currentEpapPressure;

        private PressureHistogram sessionHistogram = null;
        private bool isSessionInCpapMode = false;

        /// <summary>
        /// Subclass determines which Histogram counters get tracked during UDFv1 parsing.
        /// </summary>
        protected abstract List<HistogramCounterTypes> CounterTypesToTrack { get; }

        /// <summary>
        /// The pressure range is inclusive at both ends. In single-pressure mode it creates one
        /// Manual bin per pressure; otherwise it creates an Inspiratory and an Expiratory bin per
        /// pressure. For example, 4..25 gives 22 bins in CPAP mode or 44 bins in BiLevel mode. If
        /// low is greater than high, no bins are made.
        /// </summary>
        public UDFHistogramBuilder(DateTime sessionStartTime, TherapyModes therapyMode,
                                   int lowHistogramPressure, int highHistogramPressure)
        {
            // The mode is fixed before the loop, because it decides which pressure types the bins
            // get.
            this.isSessionInCpapMode = TherapyModeUtilities.IsSinglePressureMode(therapyMode);
            this.sessionHistogram    = new PressureHistogram(sessionStartTime);

            for(int pressure = lowHistogramPressure; pressure <= highHistogramPressure; pressure++)
            {
                if(this.isSessionInCpapMode)
                {
                    // This calls the abstract CounterTypesToTrack from the base constructor, so
                    // the subclass override runs before the subclass constructor body. The
                    // override must not depend on subclass instance state.
                    this.sessionHistogram.Add(CreateHistogramCountersAtPressure(pressure, PressureType.Manual));
                }
                else  // BiLevel
                {
                    this.sessionHistogram.Add(CreateHistogramCountersAtPressure(pressure, PressureType.Inspiratory));
                    this.sessionHistogram.Add(CreateHistogramCountersAtPressure(pressure, PressureType.Expiratory));
                }
            }
        }

        private HistogramCountersAtPressure CreateHistogramCountersAtPressure(int pressure, PressureType pressureType)
        {
            HistogramCountersAtPressure histogramCountersAtPressure = new HistogramCountersAtPressure(pressure, pressureType);
            // Each bin starts with every tracked counter at zero, so later increments always find
            // an existing counter.
            foreach(HistogramCounterTypes cType in this.CounterTypesToTrack)
            {
                histogramCountersAtPressure.Add(new HistogramCounterStatistic(cType, 0));
            }

            return histogramCountersAtPressure;
        }

        public int CpapPressure
        {
            get
            {
                return currentCpapPressure;
            }

            set
            {
                currentCpapPressure = value;
            }
        }

        public int IpapPressure
        {
            get
            {
                return currentIpapPressure;
            }

            set
            {
                currentIpapPressure = value;
            }
        }

        public int EpapPressure
        {
            get
            {
                return currentEpapPressure;
            }

            set
            {
                currentEpapPressure = value;
            }
        }

        public PressureHistogram PressureHistogram
        {
            get { return this.sessionHistogram; }
        }

        /// <summary>
        /// Keeps track of whether this session has been in a single pressure (CPAP) mode.  This property
        /// allows the mode to be set manually.
        /// </summary>
        public bool IsSessionInCpapMode
        {
            // Changing the mode after construction does not add bins. Switching to BiLevel on a
            // CPAP-built histogram leaves no Inspiratory or Expiratory bins to match, so
            // increments are silently dropped.
            get { return this.isSessionInCpapMode; }
            set { this.isSessionInCpapMode = value; }
        }

        /// <summary>
        /// Update Histogram->sessionHistogram using specifice counter type &
        /// current working pressure(depending on whether or not we're in cpap).
        /// </summary>
        /// <param name="counterType">
        /// Enum value indicating counter type.
        /// </param>
        /// <param name="increment">
        /// Amount to increment it by.
        /// </param>
        public void IncrementCounter(HistogramCounterTypes counterType, UInt32 increment)
        {
            // In BiLevel mode the same increment goes to both the IPAP bin and the EPAP bin.
            // Summing counters across all bins therefore counts BiLevel time twice.
            if(this.isSessionInCpapMode)
            {
                FindAndUpdateCounter(counterType, PressureType.Manual, this.currentCpapPressure, increment);
            }
            else
            {
                FindAndUpdateCounter(counterType, PressureType.Inspiratory, this.currentIpapPressure, increment);
                FindAndUpdateCounter(counterType, PressureType.Expiratory, this.currentEpapPressure, increment);
            }
        }

        /// <summary>
        /// Helper method that looks for a specific counter type at a specific pressure.
        /// If it is found, it is incremented by a specified amount.
        /// </summary>
        /// <param name="cType">
        /// The specific counter in the pressure setting we will increment.
        /// </param>
        /// <param name="pressureType">
        /// The pressure type for which we are incrementing the counter type.
        /// </param>
        /// <param name="pressure">
        /// The pressure setting for which we are incrementing the counter type.
        /// </param>
        /// <param name="increment">
        /// The amount to increment by.
        /// </param>
        public void FindAndUpdateCounter(HistogramCounterTypes cType, PressureType pressureType, int pressure,
                                         UInt32 increment)
        {
            // Only the first bin matching both pressure and type is updated. A pressure outside
            // the built range matches nothing, and the increment is silently ignored.
            foreach(HistogramCountersAtPressure countersAtPressure in this.sessionHistogram)
            {
                if((countersAtPressure.Pressure == pressure) && (countersAtPressure.HistogramPressureType == pressureType) )
                {
                    // This assumes the counter type is one of CounterTypesToTrack for this
                    // builder. What FindCounterInHistogram returns for any other type is not shown
                    // here.
                    countersAtPressure.FindCounterInHistogram(cType).StatValue += increment;
                    break;
                }
            }
        }
    }
}
