/*
 * Supplies the fixed scale factors, pressure and setting limits and block sizes used when decoding
 * AutoSV UDFv2 data, each as a read-only static property that returns a constant.
 */
namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv2.AutoSV
{
    internal static class AutoSVGlobals
    {
        /// <summary>
        /// Converts a raw pulse-duration byte to seconds: a raw 37 becomes 3.7 and is rounded to 4
        /// seconds by the super-compliance parser.
        /// </summary>
        internal static float PRESSURE_PULSE_SCALE
        {
            get { return 0.1f; }
        }

        /// <summary>
        /// Lower bound in every pressure validation done by the super-compliance parser, whatever
        /// the FCV.
        /// </summary>
        internal static float MIN_PRESSURE
        {
            get { return 4.0f; }
        }
        internal static float TIMED_BREATH_SCALE
        {
            get { return 0.1f; }
        }
        /// <summary>
        /// Multiplies the two-byte periodic breathing duration, so a raw 90 means 180 seconds.
        /// </summary>
        internal static int PERIODIC_BREATHING_SCALE
        {
            get { return 2; }
        }
        internal static int LARGE_LEAK_SCALE
        {
            get { return 2; }
        }
        /// <summary>
        /// Multiplies the one-byte average tidal volume, so a raw 45 is reported as 450.
        /// </summary>
        internal static uint TIDAL_VOLUME_SCALE
        {
            get { return 10; }
        }
        internal static float PRESSURE_SCALE_FCV0_AND_FCV1
        {
            get { return 0.1f; }
        }
        internal static float PRESSURE_SCALE_FCV2
        {
            get { return 0.125f; }
        }
        internal static float MAX_PRESSURE_FCV0_AND_FCV1
        {
            get { return 25f; }
        }
        internal static float MAX_PRESSURE_FCV2
        {
            get { return 30f; }
        }
        internal static int MAX_AMBIENT_HUMIDITY
        {
            get { return 100; }
        }
        internal static int MAX_RAMP_TIME
        {
            get { return 45; }
        }
        internal static int RAMP_TIME_MULTIPLES
        {
            get { return 5; }
        }
        internal static int MAX_HEATED_TUBE_SETTING
        {
            get { return 5; }
        }
        internal static int MAX_HUMIDITY_LEVEL_SETTING
        {
            get { return 3; }
        }
        /// <summary>
        /// Upper limit for the unpacked FCV0 humidifier setting; a present humidifier above it
        /// makes parsing throw.
        /// </summary>
        internal static int MAX_HUMIDIFIER_SETTING
        {
            get { return 5; }
        }
        internal static float INSPIRATORY_TIME_SCALE
        {
            get { return 0.1f; }
        }

        internal static int PRESCRIPTION_BLOCK_SIZE
        {
            get { return 14; }
        }

        internal static int CONNECTION_STATISTICS_BLOCK_SIZE
        {
            get { return 25; }
        }
    }
}
