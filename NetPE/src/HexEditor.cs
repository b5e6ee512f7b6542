using System;
using System.IO;

namespace NetPE
{
    /// <summary>
    /// The byte[] twin of StreamHexEditor: its Object is a byte array. Typed bytes go into that
    /// array itself; Resize makes a longer or shorter copy, which Object then returns.
    /// </summary>
    public class HexEditor : StreamHexEditor
    {
        public new object Object
        {
            get
            {
                ArrayStream s = base.Object as ArrayStream;
                return s == null ? base.Object : s.Bytes;
            }
            set { base.Object = value; }
        }

        /// <summary>
        /// A byte array, however it was assigned, is wrapped in a stream for the hex view.
        /// </summary>
        protected override void RefreshData()
        {
            byte[] b = base.Object as byte[];
            if (b != null)
                base.Object = new ArrayStream(b);
            else
                base.RefreshData();
        }

        private class ArrayStream : Stream
        {
            private byte[] bytes;
            private long pos;

            public ArrayStream(byte[] bytes)
            {
                this.bytes = bytes;
            }

            public byte[] Bytes { get { return bytes; } }
            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return true; } }
            public override bool CanWrite { get { return true; } }
            public override long Length { get { return bytes.Length; } }
            public override long Position { get { return pos; } set { pos = value; } }

            public override void Flush()
            {
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                return pos = offset + (origin == SeekOrigin.Current ? pos : origin == SeekOrigin.End ? bytes.Length : 0);
            }

            public override void SetLength(long value)
            {
                Array.Resize(ref bytes, (int)value);
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int n = (int)Math.Max(0, Math.Min(count, bytes.Length - pos));
                Array.Copy(bytes, pos, buffer, offset, n);
                pos += n;
                return n;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                Array.Copy(buffer, offset, bytes, pos, count);
                pos += count;
            }
        }
    }
}
