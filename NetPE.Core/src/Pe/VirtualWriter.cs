using System.IO;
using System.Text;

namespace NetPE.Core.Pe
{
    /// <summary>
    /// Writes the image's virtual space: the stream's position is an RVA.
    /// </summary>
    public class VirtualWriter : BinaryWriter
    {
        public VirtualWriter(VirtualStream str)
            : base(str)
        {
        }

        public void Write(Rva rva)
        {
            Write((uint)rva);
        }

        public void WriteZeroTerminatedString(string s)
        {
            Write(Encoding.UTF8.GetBytes(s));
            Write((byte)0);
        }
    }
}
