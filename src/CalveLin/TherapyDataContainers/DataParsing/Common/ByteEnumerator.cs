using System.Collections.Generic;

namespace CalveLin.TherapyDataContainers.DataParsing.Common
{
    /// <summary>A byte cursor over an enumerator of bytes.</summary>
    public class ByteEnumerator
    {
        private readonly IEnumerator<byte> enumerator;

        public ByteEnumerator(IEnumerator<byte> enumerator)
        {
            this.enumerator = enumerator;
        }

        /// <summary>The byte the cursor is on.</summary>
        public byte CurrentByte
        {
            get { return this.enumerator.Current; }
        }

        /// <summary>Moves to the next byte; false when there is none.</summary>
        public bool MoveNext()
        {
            return this.enumerator.MoveNext();
        }
    }
}
