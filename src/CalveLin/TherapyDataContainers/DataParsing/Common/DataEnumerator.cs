using System;
using System.Collections.Generic;
using CalveLin.TherapyDataContainers.Exception;

namespace CalveLin.TherapyDataContainers.DataParsing.Common
{
    /// <summary>A cursor over a range of a byte list, with a separate look-ahead (peek) position.</summary>
    public class DataEnumerator
    {
        private readonly IList<byte> data;

        private readonly int end;

        private int position;

        private int peekPosition;

        /// <summary>
        /// Starts before data[start]; the first MoveNext or TryGetNext lands on data[start]. The
        /// range ends after length bytes, or at the end of the list if that comes first.
        /// </summary>
        public DataEnumerator(IList<byte> data, int start, int length)
        {
            this.data = data;
            this.end = Math.Min(start + length, data.Count);
            this.position = start - 1;
            this.peekPosition = this.position;
        }

        /// <summary>The byte the cursor is on.</summary>
        public byte CurrentByte
        {
            get { return this.data[this.position]; }
        }

        /// <summary>The index in the underlying list of the byte the cursor is on.</summary>
        public int CurrentPosition
        {
            get { return this.position; }
        }

        /// <summary>The byte the peek position is on.</summary>
        public byte PeekCurrent
        {
            get { return this.data[this.peekPosition]; }
        }

        /// <summary>Moves to the next byte; false, without moving, when the range is used up.</summary>
        public bool MoveNext()
        {
            if (this.position + 1 >= this.end)
            {
                return false;
            }

            this.MoveTo(this.position + 1);
            return true;
        }

        /// <summary>Moves to the next byte; a move past the end of the range throws a UdfException.</summary>
        public void TryMoveNext()
        {
            this.TryMove(1);
        }

        /// <summary>Moves count bytes on; a move past the end of the range throws a UdfException.</summary>
        public void TryMove(int count)
        {
            var target = this.position + count;
            if (target >= this.end)
            {
                throw new UdfException("Attempt to read past the end of the data", UDFParserErrorType.InvalidPacket, target);
            }

            this.MoveTo(target);
        }

        /// <summary>Moves to the next byte and returns it; a read past the end of the range throws a UdfException.</summary>
        public byte TryGetNext()
        {
            this.TryMove(1);
            return this.CurrentByte;
        }

        /// <summary>Puts the peek position on the cursor.</summary>
        public void SetPeekToCurrent()
        {
            this.peekPosition = this.position;
        }

        /// <summary>Moves the peek position to the next byte; false, without moving, past the end.</summary>
        public bool PeekMoveNext()
        {
            return this.PeekMove(1);
        }

        /// <summary>Moves the peek position count bytes on; false, without moving, past the end.</summary>
        public bool PeekMove(int count)
        {
            if (this.peekPosition + count >= this.end)
            {
                return false;
            }

            this.peekPosition += count;
            return true;
        }

        private void MoveTo(int target)
        {
            // Every move of the cursor brings the peek position along, so a look-ahead always
            // starts from the byte the cursor is on.
            this.position = target;
            this.peekPosition = target;
        }
    }
}
