/*
 * Parses the #~ stream into MetadataTable objects and serializes them back. The constructor reads
 * the header, uses the valid bitmask to learn which tables exist and how many rows each has, then
 * reads every row column by column. Width picks 2 or 4 bytes for each column, and Decode turns
 * each raw value into a typed cell. ToArray runs the same path backwards through Encode and Width,
 * taking row counts from the current Rows so that index widths follow any edits. Heap-index cells
 * are tied to the #Strings, #GUID and #Blob streams found on the same metadata root.
 */
using System;
using System.IO;
using NetPE.Core.Metadata.Tables;
using NetPE.Core.Pe;

namespace NetPE.Core.Metadata.Heaps
{
    /// <summary>
    /// The #~ stream: the tables header and the tables. Rows are read when the heap is made and
    /// written back into the stream when the metadata is saved. Index widths follow HeapSizes and
    /// the row counts: a heap index is 4 bytes when its HeapSizes bit is set, a table index when
    /// the table has 2^16 rows or more, a coded index when a table it can name has 2^(16 - tag
    /// bits) rows or more.
    /// </summary>
    public class TablesHeap
    {
        private MetadataStream str;
        private uint reserved;
        private byte majorVersion, minorVersion, heapSizes, reserved2;
        private ulong sorted;
        private MetadataTable[] tables = new MetadataTable[64];
        /// <summary>
        /// Set when the original stream had bytes after its last row; ToArray then writes one extra
        /// zero byte before the alignment padding.
        /// </summary>
        private bool trailing;

        internal TablesHeap(MetadataStream str)
        {
            this.str = str;
            BinaryReader r = new BinaryReader(new MemoryStream(str.ToArray()));
            reserved = r.ReadUInt32();
            majorVersion = r.ReadByte();
            minorVersion = r.ReadByte();
            heapSizes = r.ReadByte();
            reserved2 = r.ReadByte();
            ulong valid = r.ReadUInt64();
            sorted = r.ReadUInt64();
            uint[] counts = new uint[64];
            // Row counts follow the header in ascending table order, one uint for each set bit of
            // valid. For example, valid = 0x7 gives counts for Module, TypeRef and TypeDef, in
            // that order.
            for (int i = 0; i < 64; i++)
                if (((valid >> i) & 1) != 0)
                {
                    // Bits above GenericParamConstraint (0x2C) have no schema entry, so the parse
                    // stops here instead of misreading every row after it.
                    if (i > (int)TableType.GenericParamConstraint)
                        throw new NotSupportedException("Unknown metadata table " + i + ".");
                    counts[i] = r.ReadUInt32();
                    tables[i] = new MetadataTable(this, (TableType)i);
                }
            // Every count must be known before any row is read, because a column's width can
            // depend on another table's row count. Tables are laid out in table-number order,
            // which is the order this array is walked.
            foreach (MetadataTable t in tables)
                if (t != null)
                    for (uint n = 0; n < counts[(int)t.Type]; n++)
                    {
                        MetadataRow row = new MetadataRow(t);
                        foreach (MetadataColumn c in t.Columns)
                            row[c.Index] = Decode(c, Width(c, counts) == 2 ? r.ReadUInt16() : r.ReadUInt32());
                        t.Rows.Add(row);
                    }
            // Anything left unread, such as a zero byte or padding, marks the stream as trailing.
            trailing = r.BaseStream.Position < r.BaseStream.Length;
        }

        public uint Reserved { get { return reserved; } set { reserved = value; } }
        public byte MajorVersion { get { return majorVersion; } set { majorVersion = value; } }
        public byte MinorVersion { get { return minorVersion; } set { minorVersion = value; } }
        public byte HeapSizes { get { return heapSizes; } set { heapSizes = value; } }
        public byte Reserved2 { get { return reserved2; } set { reserved2 = value; } }
        public ulong Sorted { get { return sorted; } set { sorted = value; } }

        /// <summary>
        /// The table of the given type, or null where the heap has none.
        /// </summary>
        public MetadataTable this[TableType type]
        {
            // Setting a table makes ToArray count its rows and set its bit in valid. Setting null
            // drops the table from the written stream.
            get { return tables[(int)type]; }
            set { tables[(int)type] = value; }
        }

        internal VirtualStream GetVirtualStream()
        {
            return GetSections().GetVirtualStream();
        }

        internal SectionHeaders GetSections()
        {
            return str.Root.Directory.File.SectionHeaders;
        }

        /// <summary>
        /// Returns the heap of the first stream of that kind, or null when the root has none.
        /// Decode passes the result to the token without checking it.
        /// </summary>
        private object HeapOf(MetadataStreamType type)
        {
            MetadataStream s = str.Root.Find(type);
            return s == null ? null : s.Heap;
        }

        /// <summary>
        /// Takes the row counts as a parameter so that reading can use the header's counts and
        /// writing can use the live Rows counts. For example, a TypeDefOrRef column has 2 tag bits,
        /// so it widens to 4 bytes once TypeDef, TypeRef or TypeSpec reaches 2^14 = 16384 rows.
        /// </summary>
        private int Width(MetadataColumn c, uint[] counts)
        {
            switch (c.kind)
            {
                case '2': return 2;
                case 'S': return (heapSizes & 1) != 0 ? 4 : 2;
                case 'G': return (heapSizes & 2) != 0 ? 4 : 2;
                case 'B': return (heapSizes & 4) != 0 ? 4 : 2;
                case 'T':
                case 'C':
                    foreach (TableType t in c.tables)
                        if ((int)t >= 0 && counts[(int)t] >= (1u << (16 - c.bits)))
                            return 4;
                    return 2;
                // The '4' and 'R' kinds are always 4 bytes wide.
                default: return 4;
            }
        }

        /// <summary>
        /// The cell for a column's raw value.
        /// </summary>
        internal object Decode(MetadataColumn c, uint v)
        {
            switch (c.kind)
            {
                case '2': return (ushort)v;
                case '4': return v;
                case 'R': return (Rva)v;
                case 'S': return new StringToken(HeapOf(MetadataStreamType.Strings), new MetadataToken(MetadataTokenType.Empty, v));
                case 'G': return new GUIDToken(HeapOf(MetadataStreamType.GUID), new MetadataToken(MetadataTokenType.Empty, v));
                case 'B': return new BlobToken(HeapOf(MetadataStreamType.Blob), new MetadataToken(MetadataTokenType.Empty, v));
            }
            // The low c.bits bits select the table from c.tables, and the rest is the row index.
            // For example, a TypeDefOrRef value 0x0D gives tag 1 (TypeRef) and row 3. A tag past
            // the end of the list, or one marked None, becomes an Empty token.
            uint tag = v & ((1u << c.bits) - 1);
            int table = tag < c.tables.Length ? (int)c.tables[tag] : -1;
            return new MetadataToken(table < 0 ? MetadataTokenType.Empty : (MetadataTokenType)table, v >> c.bits);
        }

        /// <summary>
        /// Reverses Decode. Each cell must hold the CLR type that MetadataTable chose for the
        /// column kind, or the cast throws InvalidCastException.
        /// </summary>
        private uint Encode(MetadataColumn c, object cell)
        {
            switch (c.kind)
            {
                case '2': return (ushort)cell;
                case '4': return (uint)cell;
                case 'R': return (Rva)cell;
                case 'S':
                case 'G':
                case 'B': return ((MetadataTokenProvider)cell).Token.Index;
            }
            MetadataToken tkn = (MetadataToken)cell;
            // An Empty token is looked up as None, so it can only be encoded in a coded index that
            // has an unused tag. In CustomAttributeType it takes the first None, which is tag 0.
            int tag = Array.IndexOf(c.tables, tkn.Type == MetadataTokenType.Empty ? (TableType)(-1) : (TableType)tkn.Type);
            if (tag < 0)
                throw new InvalidOperationException("A " + tkn.Type + " token cannot stand in column " + c.Name + ".");
            // For example, MemberRef row 5 in a CustomAttributeType column (3 tag bits, tag 3)
            // encodes as (5 << 3) | 3 = 43.
            return (tkn.Index << c.bits) | (uint)tag;
        }

        internal byte[] ToArray()
        {
            // Counts come from the current Rows, not from the counts read at load, so added or
            // removed rows change both the header and the index widths.
            uint[] counts = new uint[64];
            ulong valid = 0;
            foreach (MetadataTable t in tables)
                if (t != null)
                {
                    counts[(int)t.Type] = (uint)t.Rows.Count;
                    valid |= 1ul << (int)t.Type;
                }
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write(reserved);
            w.Write(majorVersion);
            w.Write(minorVersion);
            w.Write(heapSizes);
            w.Write(reserved2);
            w.Write(valid);
            w.Write(sorted);
            // Counts are written in table-number order, matching the set bits of valid.
            foreach (MetadataTable t in tables)
                if (t != null)
                    w.Write(counts[(int)t.Type]);
            foreach (MetadataTable t in tables)
                if (t != null)
                    foreach (MetadataRow row in t.Rows)
                        foreach (MetadataColumn c in t.Columns)
                        {
                            uint v = Encode(c, row[c.Index]);
                            if (Width(c, counts) == 2)
                                w.Write((ushort)v);
                            else
                                w.Write(v);
                        }
            // Some compilers end the rows with a zero byte before the padding; a stream that had
            // bytes after its rows keeps one.
            w.Write(new byte[(4 - (ms.Length + (trailing ? 1 : 0)) % 4) % 4 + (trailing ? 1 : 0)]);
            // The result length is always a multiple of 4. For example, with 40 bytes of rows and
            // header, a non-trailing stream gets no padding, while a trailing one gets 4 zeros:
            // the extra byte plus 3 to restore alignment.
            return ms.ToArray();
        }
    }
}
