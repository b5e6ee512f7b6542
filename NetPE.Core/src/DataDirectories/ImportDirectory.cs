/*
 * Reads the 20-byte import descriptors up to the all-zero one, then reads each DLL's name and
 * thunk list. Each thunk becomes an ImportFunction that is either a hint/name reference or an
 * ordinal. Write puts the descriptors back followed by a zero descriptor. It then writes each
 * name, the lookup table when there is one, the address table and the hint/name entries, all at
 * the RVAs already stored. Thunk width follows the file's PE32+ flag in reading, writing and
 * sizing alike.
 */
using System.Collections.Generic;
using NetPE.Core.Pe;

namespace NetPE.Core.DataDirectories
{
    /// <summary>
    /// The import directory: one entry per DLL. Save writes the descriptors at the entry's
    /// address and the names and thunk tables at the RVAs that they name; thunks are 4 bytes wide
    /// in a PE32 image and 8 in a PE32+ one.
    /// </summary>
    public class ImportDirectory : ListDataDirectory<ImportDirectory.ImportDirectoryEntry>
    {
        internal ImportDirectory(DataDirectoryEntry entry)
            : base(entry)
        {
        }

        public class ImportDirectoryEntry
        {
            private Rva originalFirstThunk, nameRva, firstThunk;
            private uint timeDateStamp, forwarderChain;
            private string name = "";
            private List<ImportFunction> functions = new List<ImportFunction>();

            public Rva OriginalFirstThunk { get { return originalFirstThunk; } set { originalFirstThunk = value; } }
            public uint TimeDateStamp { get { return timeDateStamp; } set { timeDateStamp = value; } }
            public uint ForwarderChain { get { return forwarderChain; } set { forwarderChain = value; } }
            public Rva NameRva { get { return nameRva; } set { nameRva = value; } }
            public string Name { get { return name; } set { name = value; } }
            public Rva FirstThunk { get { return firstThunk; } set { firstThunk = value; } }
            public List<ImportFunction> Functions { get { return functions; } set { functions = value; } }

            public override string ToString()
            {
                return name;
            }
        }

        /// <summary>
        /// One imported function: by name, with its hint, from the hint/name entry at
        /// HintNameRva; or by Ordinal where HintNameRva is zero.
        /// </summary>
        public class ImportFunction
        {
            private Rva hintNameRva;
            private ushort hint, ordinal;
            private string name = "";

            public Rva HintNameRva { get { return hintNameRva; } set { hintNameRva = value; } }
            public ushort Hint { get { return hint; } set { hint = value; } }
            public string Name { get { return name; } set { name = value; } }
            public ushort Ordinal { get { return ordinal; } set { ordinal = value; } }
        }

        /// <summary>
        /// This is read from the owning file's optional header on every use, so thunk width always
        /// follows the header.
        /// </summary>
        private bool Wide
        {
            get { return Entry.File.OptionalHeader.IsPE32Plus; }
        }

        protected override void Read(VirtualReader r)
        {
            while (true)
            {
                ImportDirectoryEntry e = new ImportDirectoryEntry();
                e.OriginalFirstThunk = r.ReadRva();
                e.TimeDateStamp = r.ReadUInt32();
                e.ForwarderChain = r.ReadUInt32();
                e.NameRva = r.ReadRva();
                e.FirstThunk = r.ReadRva();
                // Only these three fields mark the end; TimeDateStamp and ForwarderChain are not
                // checked.
                if (e.OriginalFirstThunk == 0 && e.NameRva == 0 && e.FirstThunk == 0)
                    break;
                Add(e);
            }
            // Names and thunks are read in a second pass because seeking to them would lose the
            // place in the descriptor array.
            foreach (ImportDirectoryEntry e in this)
            {
                r.BaseStream.Position = e.NameRva;
                e.Name = r.ReadZeroTerminatedString();
                // The lookup table is preferred; the address table is read only when there is no
                // lookup table.
                long thunk = e.OriginalFirstThunk != 0 ? e.OriginalFirstThunk : e.FirstThunk;
                while (true)
                {
                    r.BaseStream.Position = thunk;
                    ulong v = PeFile.ReadWide(r, Wide);
                    if (v == 0)
                        break;
                    // Saves the place after this thunk before seeking to the hint/name entry.
                    thunk = r.BaseStream.Position;
                    ImportFunction f = new ImportFunction();
                    // A set top bit means an import by ordinal, kept in the low 16 bits: in a PE32
                    // image, 0x80000005 gives ordinal 5.
                    if ((v >> (Wide ? 63 : 31)) != 0)
                        f.Ordinal = (ushort)v;
                    else
                    {
                        // Otherwise the low 32 bits are the RVA of a 2-byte hint followed by the
                        // name string.
                        f.HintNameRva = (Rva)(uint)v;
                        r.BaseStream.Position = f.HintNameRva;
                        f.Hint = r.ReadUInt16();
                        f.Name = r.ReadZeroTerminatedString();
                    }
                    e.Functions.Add(f);
                }
            }
        }

        private void WriteThunks(VirtualWriter w, Rva at, List<ImportFunction> fs)
        {
            w.BaseStream.Position = at;
            foreach (ImportFunction f in fs)
            {
                // A function with a HintNameRva writes that RVA; any other writes its ordinal with
                // the top bit set, so ordinal 5 in PE32 becomes 0x80000005.
                PeFile.WriteWide(w, Wide, f.HintNameRva != 0 ? f.HintNameRva : (f.Ordinal | (Wide ? 1ul << 63 : 1ul << 31)));
            }
            // A zero thunk ends the table, which is where Read stops.
            PeFile.WriteWide(w, Wide, 0);
        }

        protected override void Write(VirtualWriter w)
        {
            foreach (ImportDirectoryEntry e in this)
            {
                w.Write(e.OriginalFirstThunk);
                w.Write(e.TimeDateStamp);
                w.Write(e.ForwarderChain);
                w.Write(e.NameRva);
                w.Write(e.FirstThunk);
            }
            // This is the all-zero descriptor that ends the array.
            w.Write(new byte[20]);
            foreach (ImportDirectoryEntry e in this)
            {
                w.BaseStream.Position = e.NameRva;
                w.WriteZeroTerminatedString(e.Name);
                // Both tables get the same thunk values; the lookup table is written only when the
                // descriptor has one.
                if (e.OriginalFirstThunk != 0)
                    WriteThunks(w, e.OriginalFirstThunk, e.Functions);
                WriteThunks(w, e.FirstThunk, e.Functions);
                foreach (ImportFunction f in e.Functions)
                    if (f.HintNameRva != 0)
                    {
                        w.BaseStream.Position = f.HintNameRva;
                        w.Write(f.Hint);
                        w.WriteZeroTerminatedString(f.Name);
                    }
            }
        }

        /// <summary>
        /// The descriptors and the null one that ends them.
        /// </summary>
        public override uint GetDirectorySize()
        {
            return (uint)(Count + 1) * 20;
        }

        public override uint GetTotalSize()
        {
            uint size = GetDirectorySize();
            uint thunk = Wide ? 8u : 4u;
            foreach (ImportDirectoryEntry e in this)
            {
                // Each table holds one thunk per function plus the zero one, counted twice when
                // there is a lookup table. For example, 3 functions in PE32+ with both tables take
                // 4 × 8 × 2 = 64 bytes.
                size += StringSize(e.Name) + (uint)(e.Functions.Count + 1) * thunk * (e.OriginalFirstThunk != 0 ? 2u : 1u);
                foreach (ImportFunction f in e.Functions)
                    if (f.HintNameRva != 0)
                        size += 2 + StringSize(f.Name);
            }
            return size;
        }
    }
}
