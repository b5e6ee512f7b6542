using System.Text;

namespace NetPE.Core.Metadata.Heaps
{
    /// <summary>
    /// The #Strings heap: zero-terminated UTF-8 strings.
    /// </summary>
    public class StringsHeap : MetadataHeap
    {
        internal StringsHeap(MetadataStream str) : base(str) { }

        public string GetValue(StringToken token)
        {
            int start = (int)token.Token.Index;
            Check(start, 1);
            byte[] b = Stream.GetBuffer();
            int end = start;
            while (end < Stream.Length && b[end] != 0)
                end++;
            return Encoding.UTF8.GetString(b, start, end - start);
        }

        /// <summary>
        /// Appends value unless the token already reads it, and points the token at it.
        /// </summary>
        public void SetValue(StringToken token, string value)
        {
            if (GetValue(token) != value)
                token.Token.Index = Append(Encoding.UTF8.GetBytes(value + "\0"), false);
        }

        public StringToken Resolve(MetadataToken token)
        {
            return new StringToken(this, token);
        }
    }
}
