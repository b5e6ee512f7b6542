/*
 * Holds the metadata root header and its list of MetadataStream objects, and moves them between
 * the on-disk layout and memory. Read parses the header and every stream header first, then seeks
 * to each stream's offset from the root's start and fills the matching stream with its bytes.
 * ToArray writes the header and works out each stream's offset from the total header size. It
 * commits each stream before writing that stream's header, then writes the stream bodies in the
 * same order. Find lets a heap reach its sibling streams by kind.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using NetPE.Core.DataDirectories;

namespace NetPE.Core.Metadata
{
    /// <summary>
    /// The metadata root: its header and its streams, in the order of the stream headers. When
    /// written, the streams follow the headers one after another, each padded to 4 bytes.
    /// </summary>
    public class MetadataRoot : Collection<MetadataStream>
    {
        /// <summary>
        /// The owning CLR directory. TablesHeap walks from it to the file's section headers.
        /// </summary>
        private CLRDirectory dir;
        private uint signature, reserved;
        private ushort majorVersion, minorVersion, flags;
        private string version = "";

        internal MetadataRoot(CLRDirectory dir)
        {
            this.dir = dir;
        }

        public uint Signature { get { return signature; } set { signature = value; } }
        public ushort MajorVersion { get { return majorVersion; } set { majorVersion = value; } }
        public ushort MinorVersion { get { return minorVersion; } set { minorVersion = value; } }
        public uint Reserved { get { return reserved; } set { reserved = value; } }
        public string Version { get { return version; } set { version = value; } }
        public ushort Flags { get { return flags; } set { flags = value; } }

        internal CLRDirectory Directory
        {
            get { return dir; }
        }

        /// <summary>
        /// The first stream of the given kind, or null.
        /// </summary>
        internal MetadataStream Find(MetadataStreamType type)
        {
            foreach (MetadataStream s in this)
                if (s.Type == type)
                    return s;
            return null;
        }

        internal void Read(BinaryReader r)
        {
            long start = r.BaseStream.Position;
            signature = r.ReadUInt32();
            majorVersion = r.ReadUInt16();
            minorVersion = r.ReadUInt16();
            reserved = r.ReadUInt32();
            // The version is a length-prefixed UTF-8 string padded with zeros. The zeros are
            // trimmed here, and Padded rebuilds them on write.
            version = Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32())).TrimEnd('\0');
            flags = r.ReadUInt16();
            int count = r.ReadUInt16();
            uint[] offsets = new uint[count];
            uint[] sizes = new uint[count];
            for (int i = 0; i < count; i++)
            {
                offsets[i] = r.ReadUInt32();
                sizes[i] = r.ReadUInt32();
                MetadataStream s = new MetadataStream(this);
                StringBuilder name = new StringBuilder();
                // Each stream name is read one byte at a time up to its zero terminator, so it is
                // read as single-byte characters.
                for (char c = (char)r.ReadByte(); c != 0; c = (char)r.ReadByte())
                    name.Append(c);
                // Skips the name's zero padding so the next header starts on a 4-byte boundary.
                // For example, "#~" uses 3 bytes with its terminator and skips 3 - 6 % 4 = 1 more;
                // "#Strings" uses 9 and skips 3.
                r.BaseStream.Position += 3 - (name.Length + 4) % 4;
                s.Name = name.ToString();
                Add(s);
            }
            // Bodies are read in a second pass, after all headers, because offsets are relative to
            // the root's start and need not follow header order. Each stream is rewound so later
            // readers start at its beginning.
            for (int i = 0; i < count; i++)
            {
                r.BaseStream.Position = start + offsets[i];
                byte[] b = r.ReadBytes((int)sizes[i]);
                this[i].Write(b, 0, b.Length);
                this[i].Position = 0;
            }
        }

        private static byte[] Padded(string s)
        {
            byte[] b = Encoding.UTF8.GetBytes(s);
            // Rounds up past the length, so there is always at least one zero to act as the
            // terminator. For example, "#~" becomes 4 bytes, "#Blob" becomes 8, and a 4-byte name
            // also becomes 8.
            System.Array.Resize(ref b, (b.Length + 4) / 4 * 4);
            return b;
        }

        internal byte[] ToArray()
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write(signature);
            w.Write(majorVersion);
            w.Write(minorVersion);
            w.Write(reserved);
            byte[] v = Padded(version);
            w.Write(v.Length);
            w.Write(v);
            w.Write(flags);
            w.Write((ushort)Count);
            // The first body starts after the root header plus every stream header, each of which
            // is 8 bytes of offset and size followed by its padded name.
            uint offset = (uint)ms.Length;
            foreach (MetadataStream s in this)
                offset += 8 + (uint)Padded(s.Name).Length;
            foreach (MetadataStream s in this)
            {
                // Each stream is committed before its Length is used for the size in its header,
                // and before its bytes are written below.
                s.Commit();
                // The size is rounded up to 4, so 13 bytes are recorded as 16. This matches the
                // zero padding written after each body, which keeps every later offset correct.
                uint size = (uint)(s.Length + 3) / 4 * 4;
                w.Write(offset);
                w.Write(size);
                w.Write(Padded(s.Name));
                offset += size;
            }
            foreach (MetadataStream s in this)
            {
                w.Write(s.ToArray());
                w.Write(new byte[(4 - s.Length % 4) % 4]);
            }
            return ms.ToArray();
        }
    }
}
