using System.Collections.Generic;

namespace CalveLin.TherapyParsing.BitArgumentParser
{
    /// <summary>
    /// One parsed record: its format ID and the bytes of each argument by name.
    /// </summary>
    public class DataRecord
    {
        public DataRecord()
        {
            this.Arguments = new Dictionary<string, List<byte>>();
        }

        public uint FormatID { get; set; }

        public Dictionary<string, List<byte>> Arguments { get; set; }
    }
}
