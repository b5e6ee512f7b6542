using System.Collections.Generic;
using System.IO;
using System.Text;

namespace NetPE.Core.Pe
{
    /// <summary>
    /// Reads the image's virtual space: the stream's position is an RVA.
    /// </summary>
    public class VirtualReader : BinaryReader
    {
        public VirtualReader(VirtualStream str)
            : base(str)
        {
        }

        public Rva ReadRva()
        {
            return (Rva)ReadUInt32();
        }

        public string ReadZeroTerminatedString()
        {
            List<byte> bytes = new List<byte>();
            byte b;
            while ((b = ReadByte()) != 0)
                bytes.Add(b);
            return Encoding.UTF8.GetString(bytes.ToArray());
        }
    }
}
