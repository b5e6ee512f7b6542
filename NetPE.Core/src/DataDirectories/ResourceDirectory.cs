/*
 * Walks the resource tree recursively from the directory's address. Each table is a 16-byte header
 * plus 8-byte entries, and each entry names a string or an ID and points at either a subtable or a
 * 16-byte data entry whose RVA locates the bytes. Every entry keeps the raw offsets it was read
 * from. Write recurses the same way, placing each table, name and data entry back at those offsets
 * and each Data at its DataRva. Only the counts, the name-length prefix and each data size are
 * recomputed from the objects; offsets and RVAs are taken as stored.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using NetPE.Core.Pe;

namespace NetPE.Core.DataDirectories
{
    /// <summary>
    /// The resource tree: directory tables of named or numbered entries, down to data leaves.
    /// Offsets inside the tree count from the directory's address; Save writes every table,
    /// name, data entry and data back where it was read.
    /// </summary>
    public class ResourceDirectory : DataDirectory, IEnumerable<ResourceDirectory.ResourceEntry>
    {
        /// <summary>
        /// Holds the root table's header fields in file order; the two version fields are 16 bits
        /// in the file but held as uint.
        /// </summary>
        private uint[] hdr = new uint[4];
        private List<ResourceEntry> entries = new List<ResourceEntry>();

        internal ResourceDirectory(DataDirectoryEntry entry)
            : base(entry)
        {
        }

        public uint Characteristics { get { return hdr[0]; } set { hdr[0] = value; } }
        public uint TimeDateStamp { get { return hdr[1]; } set { hdr[1] = value; } }
        public ushort MajorVersion { get { return (ushort)hdr[2]; } set { hdr[2] = value; } }
        public ushort MinorVersion { get { return (ushort)hdr[3]; } set { hdr[3] = value; } }

        /// <summary>
        /// One entry of a directory table: a subdirectory with its own Entries, or a data leaf
        /// with its Data and CodePage. Name is empty for an entry known by its ID.
        /// </summary>
        public class ResourceEntry
        {
            private string name = "";
            private uint id, codePage;
            private Rva dataRva;
            /// <summary>
            /// This is null for a subdirectory entry, since only leaves are read into it.
            /// </summary>
            private byte[] data;
            private List<ResourceEntry> entries = new List<ResourceEntry>();
            /// <summary>
            /// These keep the raw layout from Read. named and directory are the high bits of the
            /// entry's two fields, and the offsets count from the directory's address. Write reuses
            /// them as they are, so a new entry needs them set before saving.
            /// </summary>
            internal bool named, directory;
            internal uint nameOffset, offset, reserved;
            internal uint[] hdr = new uint[4];

            public string Name { get { return name; } set { name = value; } }
            public uint ID { get { return id; } set { id = value; } }
            public Rva DataRva { get { return dataRva; } set { dataRva = value; } }
            public byte[] Data { get { return data; } set { data = value; } }
            public uint CodePage { get { return codePage; } set { codePage = value; } }
            public List<ResourceEntry> Entries { get { return entries; } }

            public override string ToString()
            {
                return named ? name : id.ToString();
            }
        }

        protected override void Read(VirtualReader r)
        {
            ReadTable(r, 0, hdr, entries);
        }

        private void ReadTable(VirtualReader r, uint offset, uint[] h, List<ResourceEntry> list)
        {
            uint root = Entry.Address;
            r.BaseStream.Position = root + offset;
            h[0] = r.ReadUInt32();
            h[1] = r.ReadUInt32();
            h[2] = r.ReadUInt16();
            h[3] = r.ReadUInt16();
            // The named and ID entry counts are read separately and added, since a single array
            // holding both kinds follows.
            int count = r.ReadUInt16() + r.ReadUInt16();
            // All entry fields are read up front, because reading names and subtables moves the
            // stream away from the table.
            uint[] fields = new uint[count * 2];
            for (int i = 0; i < fields.Length; i++)
                fields[i] = r.ReadUInt32();
            for (int i = 0; i < count; i++)
            {
                ResourceEntry e = new ResourceEntry();
                // The high bit of the first field marks a name offset instead of an ID; the high
                // bit of the second marks a subtable instead of a data entry. The low 31 bits are
                // offsets from the directory's address.
                e.named = (fields[i * 2] & 0x80000000) != 0;
                e.directory = (fields[i * 2 + 1] & 0x80000000) != 0;
                e.offset = fields[i * 2 + 1] & 0x7fffffff;
                if (e.named)
                {
                    e.nameOffset = fields[i * 2] & 0x7fffffff;
                    r.BaseStream.Position = root + e.nameOffset;
                    // The string starts with its length in UTF-16 code units, so a length of 4
                    // reads 8 bytes.
                    e.Name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadUInt16() * 2));
                }
                else
                    e.ID = fields[i * 2];
                if (e.directory)
                    ReadTable(r, e.offset, e.hdr, e.Entries);
                else
                {
                    r.BaseStream.Position = root + e.offset;
                    e.DataRva = r.ReadRva();
                    uint size = r.ReadUInt32();
                    e.CodePage = r.ReadUInt32();
                    e.reserved = r.ReadUInt32();
                    // DataRva is an RVA, not an offset from the directory's address.
                    r.BaseStream.Position = e.DataRva;
                    e.Data = r.ReadBytes((int)size);
                }
                list.Add(e);
            }
        }

        protected override void Write(VirtualWriter w)
        {
            WriteTable(w, 0, hdr, entries);
        }

        private void WriteTable(VirtualWriter w, uint offset, uint[] h, List<ResourceEntry> list)
        {
            uint root = Entry.Address;
            w.BaseStream.Position = root + offset;
            w.Write(h[0]);
            w.Write(h[1]);
            w.Write((ushort)h[2]);
            w.Write((ushort)h[3]);
            // The counts come from the named flag, not from Name, so the header stays in step with
            // how each entry is encoded below.
            w.Write((ushort)list.FindAll(delegate(ResourceEntry e) { return e.named; }).Count);
            w.Write((ushort)list.FindAll(delegate(ResourceEntry e) { return !e.named; }).Count);
            foreach (ResourceEntry e in list)
            {
                // Entries go out in list order, which after Read is the file's order.
                w.Write(e.named ? e.nameOffset | 0x80000000 : e.ID);
                w.Write(e.directory ? e.offset | 0x80000000 : e.offset);
            }
            foreach (ResourceEntry e in list)
            {
                if (e.named)
                {
                    w.BaseStream.Position = root + e.nameOffset;
                    // The length is in UTF-16 code units, matching the 2 bytes per unit that
                    // GetBytes produces.
                    w.Write((ushort)e.Name.Length);
                    w.Write(Encoding.Unicode.GetBytes(e.Name));
                }
                if (e.directory)
                    WriteTable(w, e.offset, e.hdr, e.Entries);
                else
                {
                    w.BaseStream.Position = root + e.offset;
                    w.Write(e.DataRva);
                    // The size field is taken from Data.Length, so replacing Data updates it, but
                    // Data is still written at the same DataRva.
                    w.Write((uint)e.Data.Length);
                    w.Write(e.CodePage);
                    w.Write(e.reserved);
                    w.BaseStream.Position = e.DataRva;
                    w.Write(e.Data);
                }
            }
        }

        private static uint Measure(List<ResourceEntry> list)
        {
            // Counts a 16-byte table header plus 8 bytes per entry, then each name's 2-byte length
            // and characters, then each subtree or each 16-byte data entry with its data. For
            // example, one ID leaf of 100 bytes under the root gives 16 + 8 + 16 + 100 = 140.
            uint size = 16 + (uint)list.Count * 8;
            foreach (ResourceEntry e in list)
            {
                if (e.named)
                    size += 2 + (uint)e.Name.Length * 2;
                size += e.directory ? Measure(e.Entries) : 16 + (uint)e.Data.Length;
            }
            return size;
        }

        /// <summary>
        /// The resource entry covers the whole tree and its data, so both sizes are the same.
        /// </summary>
        public override uint GetDirectorySize()
        {
            return GetTotalSize();
        }

        public override uint GetTotalSize()
        {
            return Measure(entries);
        }

        /// <summary>
        /// Enumerates only the root table's entries; deeper ones are reached through each entry's
        /// Entries.
        /// </summary>
        public IEnumerator<ResourceEntry> GetEnumerator()
        {
            return entries.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return entries.GetEnumerator();
        }
    }
}
