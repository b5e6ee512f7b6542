using System.IO;

namespace NetPE.Core.Metadata.Heaps
{
    /// <summary>
    /// A heap read and written directly in its stream's bytes. New values are appended at the
    /// end, so a value that other rows share keeps its old text.
    /// </summary>
    public abstract class MetadataHeap
    {
        private MetadataStream str;

        internal MetadataHeap(MetadataStream str)
        {
            this.str = str;
        }

        protected MetadataStream Stream
        {
            get { return str; }
        }

        /// <summary>
        /// The count at pos in ECMA-335's compressed form (1, 2 or 4 bytes); pos moves past it.
        /// </summary>
        protected uint ReadCompressed(ref int pos)
        {
            byte[] b = str.GetBuffer();
            uint v = b[pos];
            if ((v & 0x80) == 0)
            {
                pos += 1;
                return v;
            }
            if ((v & 0x40) == 0)
            {
                v = ((v & 0x3f) << 8) | b[pos + 1];
                pos += 2;
                return v;
            }
            v = ((v & 0x1f) << 24) | ((uint)b[pos + 1] << 16) | ((uint)b[pos + 2] << 8) | b[pos + 3];
            pos += 4;
            return v;
        }

        /// <summary>
        /// Appends data, preceded by its length in compressed form when prefixed, and returns
        /// the index where it starts.
        /// </summary>
        protected uint Append(byte[] data, bool prefixed)
        {
            uint index = (uint)str.Length;
            str.Position = index;
            uint n = (uint)data.Length;
            if (prefixed && n < 0x80)
                str.WriteByte((byte)n);
            else if (prefixed && n < 0x4000)
                str.Write(new byte[] { (byte)(0x80 | (n >> 8)), (byte)n }, 0, 2);
            else if (prefixed)
                str.Write(new byte[] { (byte)(0xc0 | (n >> 24)), (byte)(n >> 16), (byte)(n >> 8), (byte)n }, 0, 4);
            str.Write(data, 0, data.Length);
            return index;
        }

        /// <summary>
        /// Throws unless count bytes from pos lie inside the heap.
        /// </summary>
        protected void Check(long pos, long count)
        {
            if (pos < 0 || pos + count > str.Length)
                throw new EndOfStreamException("The index lies outside the " + str.Name + " heap.");
        }
    }
}
