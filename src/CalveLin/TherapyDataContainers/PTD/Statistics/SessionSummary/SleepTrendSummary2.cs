/*
 * Holds one session's sleep-trend values as plain settable properties, beside the keyed statistics
 * inherited from SessionSummary.
 */
using System;

namespace CalveLin.TherapyDataContainers.PTD.Statistics.SessionSummary
{
    /// <summary>
    /// Sleep trend summary of one session of the Xpap family FC0/FC1 devices.
    /// </summary>
    [Serializable]
    public class SleepTrendSummary2 : TherapyDeviceSummary
    {
        /// <summary>
        /// The minimum settings start at float.MaxValue, so the first real setting always replaces
        /// them.
        /// </summary>
        public SleepTrendSummary2(TherapyModes therapyMode)
            : base(therapyMode)
        {
            // When no setting is ever written, float.MaxValue stays and is read back as the value,
            // so readers must treat it as absent.
            this.MinAPAPSetting = float.MaxValue;
            this.MinEPAPSetting = float.MaxValue;
            this.MinTitratedCPAP = float.MaxValue;
        }

        /// <summary>
        /// A TimeSpan despite the name, so its unit is whatever the TimeSpan holds, not minutes.
        /// </summary>
        public TimeSpan MinutesLargeLeak { get; set; }

        public TimeSpan MinutesVarBreathing { get; set; }

        /// <summary>
        /// Also a TimeSpan, not a count of seconds.
        /// </summary>
        public TimeSpan SecondsApnea { get; set; }

        public float ApneaIndex { get; set; }

        public float HypopneaIndex { get; set; }

        public float SevereSnoringIndex { get; set; }

        public float FlowLimitationIndex { get; set; }

        public float NRAHIndex { get; set; }

        public uint RampActivation { get; set; }

        public uint HumidifierSetting { get; set; }

        public float FlexSetting { get; set; }

        public float MaxLeak { get; set; }

        public float CPAPSetting { get; set; }

        public float EPAPSetting { get; set; }

        public float IPAPSetting { get; set; }

        /// <summary>
        /// Its counterpart MaxAPAPSetting starts at 0, so until both are set the pair is inverted,
        /// with the minimum above the maximum; MinEPAPSetting with MaxIPAPSetting and
        /// MinTitratedCPAP with MaxTitratedCPAP start the same way.
        /// </summary>
        public float MinAPAPSetting { get; set; }

        public float MaxAPAPSetting { get; set; }

        public float MinEPAPSetting { get; set; }

        public float MaxIPAPSetting { get; set; }

        public float MinTitratedCPAP { get; set; }

        public float MaxTitratedCPAP { get; set; }

        public float MaxTitratedEPAP { get; set; }

        public float MaxTitratedIPAP { get; set; }

        public float AvgLeak { get; set; }

        public float NinetyPctLeak { get; set; }

        public float AveragePressure { get; set; }

        public float NinetyPctPressure { get; set; }

        /// <summary>
        /// Lower-case as the pressure extractor writes it.
        /// </summary>
        public float ninetyPctEPAP { get; set; }

        /// <summary>
        /// Lower-case like ninetyPctEPAP; renaming either breaks code that sets it by this name.
        /// </summary>
        public float ninetyPctIPAP { get; set; }
    }
}
