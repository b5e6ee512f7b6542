using System.Text;

namespace NetPE.Core.Metadata.Heaps
{
    /// <summary>
    /// The #US heap: the user strings that ldstr loads, in UTF-16, each preceded by its length
    /// and followed by a byte that is 1 when a character needs more than 8-bit handling.
    /// </summary>
    public class USHeap : MetadataHeap
    {
        internal USHeap(MetadataStream str) : base(str) { }

        public string GetValue(USToken token)
        {
            int pos = (int)token.Token.Index;
            Check(pos, 1);
            uint n = ReadCompressed(ref pos);
            Check(pos, n);
            return Encoding.Unicode.GetString(Stream.GetBuffer(), pos, (int)n & ~1);
        }

        public void SetValue(USToken token, string value)
        {
            byte flag = 0;
            foreach (char c in value)
                if (c > 0x7e || (c >= 1 && c <= 8) || (c >= 0xe && c <= 0x1f) || c == 0x27 || c == 0x2d)
                    flag = 1;
            byte[] b = Encoding.Unicode.GetBytes(value + "\0");
            b[b.Length - 2] = flag;
            System.Array.Resize(ref b, b.Length - 1);
            token.Token.Index = Append(b, true);
        }

        public USToken Resolve(MetadataToken token)
        {
            return new USToken(this, token);
        }
    }
}
