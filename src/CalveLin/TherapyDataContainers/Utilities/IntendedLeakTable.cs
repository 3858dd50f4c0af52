namespace CalveLin.TherapyDataContainers.Utilities
{
    /// <summary>
    /// Intended (mask vent) leak in L/min over pressure in cmH2O.
    /// </summary>
    public static class IntendedLeakTable
    {
        /// <summary>
        /// Pressure step between two entries of the table, in cmH2O.
        /// </summary>
        private const float PRESSURE_STEP = 2f;

        /// <summary>
        /// Intended leak at 0, 2, 4 ... 30 cmH2O, in L/min.
        /// </summary>
        private static readonly float[] leakAtPressure =
        {
            0f, 15.6f, 22f, 26.9f, 31.1f, 34.8f, 38.1f, 41.2f,
            44f, 46.7f, 49.2f, 51.6f, 53.9f, 56.1f, 58.2f, 60.2f
        };

        /// <summary>
        /// Returns the intended leak at the given pressure, interpolated linearly between the
        /// table entries and held at the first or last entry outside the table.
        /// </summary>
        public static float GetIntendedLeakAtPressure(float pressure)
        {
            var last = leakAtPressure.Length - 1;
            var position = pressure / PRESSURE_STEP;

            if (position <= 0f)
            {
                return leakAtPressure[0];
            }

            if (position >= last)
            {
                return leakAtPressure[last];
            }

            var index = (int)position;
            var fraction = position - index;

            return leakAtPressure[index] + ((leakAtPressure[index + 1] - leakAtPressure[index]) * fraction);
        }
    }
}
