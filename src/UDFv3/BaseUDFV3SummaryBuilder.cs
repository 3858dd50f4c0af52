using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyDataContainers;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv3
{
    /// <summary>
    /// Class for building the UDF v3 Summary.
    /// </summary>
    public abstract class BaseUDFV3SummaryBuilder
    {
        /// <summary>
        /// Sets the therapy to mode.
        /// </summary>
        /// <param name="mode">The mode.</param>
        public abstract void SetMode(TherapyModes mode);

        /// <summary>
        /// Sets the therapy variant.
        /// </summary>
        /// <param name="modeVariant">The mode variant.</param>
        public abstract void SetVariant(TherapyModeVariantFlags modeVariant);

        /// <summary>
        /// Sets the statistic for a single value.
        /// </summary>
        /// <param name="setting">Setting Type .</param>
        /// <param name="value">value.</param>
        public abstract void SetStatistic(CounterTypes setting, uint value);

        /// <summary>
        /// Set the statistic for a single value.
        /// </summary>
        /// <param name="setting">Setting Type .</param>
        /// <param name="value">value.</param>
        public abstract void SetStatistic(MMAPTypes setting, float value);

        /// <summary>
        /// set the Time At statistic.
        /// </summary>
        /// <param name="setting">Time at type</param>
        /// <param name="value">Time at value</param>
        public abstract void SetStatistic(TimeAtTypes setting, System.TimeSpan value);

        /// <summary>
        /// Computes the index.
        /// </summary>
        /// <param name="totalHours">The total hours.</param>
        /// <param name="counter">The counter.</param>
        /// <returns>compute the In range index</returns>
        protected static float ComputeIndex(float totalHours, uint counter)
        {
            // If no hours are recorded, the index is 0 rather than a division by zero that would
            // give infinity or NaN.
            if (0f == totalHours)
            {
                return 0f;
            }
            else
            {
                // The index is counts per hour. For example, 30 counts over 7.5 hours gives 4.0.
                return ((float)counter) / totalHours;
            }
        }
    }
}
