using System.Collections.Generic;

namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN
{
    /// <summary>
    /// A named event with the values read for it from the device, as text.
    /// </summary>
    public class RawEvent
    {
        public RawEvent(string name)
        {
            this.Name = name;
            this.Data = new Dictionary<string, string>();
        }

        public string Name { get; private set; }

        public Dictionary<string, string> Data { get; private set; }

        /// <summary>
        /// Set when the device sent bytes for the event that were not decoded.
        /// </summary>
        public bool HasUnparsedData { get; set; }
    }
}
