using System;

namespace NetPE.Core.Metadata.Heaps
{
    /// <summary>
    /// The #GUID heap: 16-byte GUIDs, numbered from 1.
    /// </summary>
    public class GUIDHeap : MetadataHeap
    {
        internal GUIDHeap(MetadataStream str) : base(str) { }

        public Guid GetValue(GUIDToken token)
        {
            long pos = ((long)token.Token.Index - 1) * 16;
            Check(pos, 16);
            byte[] b = new byte[16];
            Array.Copy(Stream.GetBuffer(), pos, b, 0, 16);
            return new Guid(b);
        }

        /// <summary>
        /// Writes the GUID in place; a token with index 0 gets a new GUID at the end.
        /// </summary>
        public void SetValue(GUIDToken token, Guid value)
        {
            if (token.Token.Index == 0)
                token.Token.Index = Append(value.ToByteArray(), false) / 16 + 1;
            else
            {
                Check(((long)token.Token.Index - 1) * 16, 16);
                Stream.Position = (token.Token.Index - 1) * 16;
                Stream.Write(value.ToByteArray(), 0, 16);
            }
        }

        public GUIDToken Resolve(MetadataToken token)
        {
            return new GUIDToken(this, token);
        }
    }
}
