/*
 * Parses base relocation blocks until no full header fits before the end of the directory. Each
 * block is an 8-byte header of page RVA and block size, followed by 16-bit entries. Write rebuilds
 * each block's size from its entry count, so adding or removing entries needs no size bookkeeping.
 */
using System.Collections.Generic;
using NetPE.Core.Pe;
using NetPE.Core.Relocs;

namespace NetPE.Core.DataDirectories
{
    /// <summary>
    /// The base relocation blocks, one per 4 KiB page, written back one after another from the
    /// directory's address; zeros fill the rest of what the entry covered, where a reader of the
    /// section stops, so that no deleted block is read again.
    /// </summary>
    public class RelocationDirectory : ListDataDirectory<RelocationDirectory.RelocationBlock>
    {
        internal RelocationDirectory(DataDirectoryEntry entry)
            : base(entry)
        {
        }

        public class RelocationBlock
        {
            private Rva pageRva;
            private List<RelocationEntry> entries = new List<RelocationEntry>();

            public Rva PageRva { get { return pageRva; } set { pageRva = value; } }
            public List<RelocationEntry> Entries { get { return entries; } set { entries = value; } }
        }

        protected override void Read(VirtualReader r)
        {
            long end = Entry.Address + Entry.Size;
            // Stops when fewer than 8 bytes remain, so a short tail is never taken for a block
            // header.
            while (r.BaseStream.Position + 8 <= end)
            {
                RelocationBlock b = new RelocationBlock();
                b.PageRva = r.ReadRva();
                uint size = r.ReadUInt32();
                // The block size counts its own 8-byte header. A size of 18 gives i = 8, 10, 12,
                // 14 and 16, which is five entries; a size below 10 gives none.
                for (uint i = 8; i + 2 <= size; i += 2)
                {
                    ushort v = r.ReadUInt16();
                    RelocationEntry e = new RelocationEntry();
                    // The top 4 bits are the type and the low 12 bits the offset within the page:
                    // 0xA123 gives type 10 and offset 0x123.
                    e.Type = (RelocationType)(v >> 12);
                    e.Offset = (ushort)(v & 0xfff);
                    b.Entries.Add(e);
                }
                Add(b);
            }
        }

        protected override void Write(VirtualWriter w)
        {
            foreach (RelocationBlock b in this)
            {
                w.Write(b.PageRva);
                // For example, five entries give a size of 18.
                w.Write((uint)(8 + b.Entries.Count * 2));
                foreach (RelocationEntry e in b.Entries)
                    w.Write((ushort)(((int)e.Type << 12) | (e.Offset & 0xfff)));
            }
            // Pads only when the blocks are shorter than the entry's Size; blocks that are longer
            // are written in full.
            if (GetDirectorySize() < Entry.Size)
                w.Write(new byte[Entry.Size - GetDirectorySize()]);
        }

        public override uint GetDirectorySize()
        {
            uint size = 0;
            foreach (RelocationBlock b in this)
                size += 8 + (uint)b.Entries.Count * 2;
            return size;
        }

        public override uint GetTotalSize()
        {
            // Blocks hold no data elsewhere, so the total is the blocks themselves.
            return GetDirectorySize();
        }
    }
}
