/*
 * Gives byte-array access to the #Blob heap through BlobToken values. Reading decodes the length
 * prefix at the token's index and copies that many bytes out of the stream's buffer. Writing
 * appends the value and points the token at the new entry.
 */
namespace NetPE.Core.Metadata.Heaps
{
    /// <summary>
    /// The #Blob heap: byte arrays, each preceded by its length in compressed form.
    /// </summary>
    public class BlobHeap : MetadataHeap
    {
        internal BlobHeap(MetadataStream str) : base(str) { }

        public byte[] GetValue(BlobToken token)
        {
            int pos = (int)token.Token.Index;
            Check(pos, 1);
            uint n = ReadCompressed(ref pos);
            // ReadCompressed has moved pos past the length prefix, so this check covers the data
            // bytes themselves.
            Check(pos, n);
            byte[] ret = new byte[n];
            System.Array.Copy(Stream.GetBuffer(), pos, ret, 0, n);
            return ret;
        }

        public void SetValue(BlobToken token, byte[] value)
        {
            token.Token.Index = Append(value, true);
        }

        public BlobToken Resolve(MetadataToken token)
        {
            return new BlobToken(this, token);
        }
    }
}
