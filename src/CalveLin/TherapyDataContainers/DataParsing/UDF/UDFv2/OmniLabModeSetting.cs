namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// Allowed range and step of one prescription setting of a version 2 ventilator mode and mode attribute.
    /// </summary>
    public class OmniLabModeSetting
    {
        /// <summary>Therapy mode the setting belongs to.</summary>
        public OmnilabTherapyModeCodes Mode { get; set; }

        /// <summary>Mode attribute the setting belongs to.</summary>
        public OmnilabModeAttributeCodes Attribute { get; set; }

        /// <summary>Name of the setting.</summary>
        public string SettingName { get; set; }

        /// <summary>Lowest allowed value.</summary>
        public decimal MinValue { get; set; }

        /// <summary>Highest allowed value.</summary>
        public decimal MaxValue { get; set; }

        /// <summary>Step between allowed values.</summary>
        public decimal Resolution { get; set; }
    }
}
