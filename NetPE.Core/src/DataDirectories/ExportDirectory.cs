/*
 * Reads the export directory table, the DLL name, and the address, name pointer and ordinal tables
 * into one list of ExportEntry objects, each holding its ordinal, address, name and forwarder.
 * Write does the reverse at the RVAs stored in the fields and entries, which it never
 * recalculates. Only the function and name counts are derived afresh, from the highest ordinal and
 * from the entries that have a name. GetTotalSize adds up the table, the address slots, the name
 * pointers, the ordinals and every string, and also serves as the directory size.
 */
using System;
using System.Collections.Generic;
using NetPE.Core.Pe;

namespace NetPE.Core.DataDirectories
{
    /// <summary>
    /// The export directory table, the DLL name and the exports. Save writes the table, the
    /// address, name pointer and ordinal tables and every string at the RVAs that they name.
    /// </summary>
    public class ExportDirectory : DataDirectory
    {
        /// <summary>
        /// The table's function and name counts are not kept here; Write derives them from the
        /// exports list.
        /// </summary>
        private uint characteristics, timeDateStamp, ordinalBase;
        private ushort majorVersion, minorVersion;
        private Rva nameRva, addressOfFunctions, addressOfNames, addressOfNameOrdinals;
        private string name = "";
        private List<ExportEntry> exports = new List<ExportEntry>();

        internal ExportDirectory(DataDirectoryEntry entry)
            : base(entry)
        {
        }

        public uint Characteristics { get { return characteristics; } set { characteristics = value; } }
        public uint TimeDateStamp { get { return timeDateStamp; } set { timeDateStamp = value; } }
        public ushort MajorVersion { get { return majorVersion; } set { majorVersion = value; } }
        public ushort MinorVersion { get { return minorVersion; } set { minorVersion = value; } }
        public Rva NameRva { get { return nameRva; } set { nameRva = value; } }
        public string Name { get { return name; } set { name = value; } }
        public uint OrdinalBase { get { return ordinalBase; } set { ordinalBase = value; } }
        public Rva AddressOfFunctions { get { return addressOfFunctions; } set { addressOfFunctions = value; } }
        public Rva AddressOfNames { get { return addressOfNames; } set { addressOfNames = value; } }
        public Rva AddressOfNameOrdinals { get { return addressOfNameOrdinals; } set { addressOfNameOrdinals = value; } }
        public List<ExportEntry> Exports { get { return exports; } set { exports = value; } }

        /// <summary>
        /// One export: its ordinal, the RVA that it exports, and its name and forwarder, empty
        /// where it has none. A forwarder is the string at Address, inside the directory.
        /// </summary>
        public class ExportEntry
        {
            private uint ordinal;
            private Rva address, nameRva;
            private string name = "", forwarder = "";

            public uint Ordinal { get { return ordinal; } set { ordinal = value; } }
            public Rva Address { get { return address; } set { address = value; } }
            public Rva NameRva { get { return nameRva; } set { nameRva = value; } }
            public string Name { get { return name; } set { name = value; } }
            public string Forwarder { get { return forwarder; } set { forwarder = value; } }

            /// <summary>
            /// The name, or the ordinal of an export that has none.
            /// </summary>
            public override string ToString()
            {
                return name != "" ? name : ordinal.ToString();
            }
        }

        /// <summary>
        /// This is the number of slots needed in the address table: highest ordinal minus
        /// OrdinalBase, plus one. With base 1 and ordinals 1, 3 and 4 this is 4, leaving slot 2
        /// empty; an empty list gives 0.
        /// </summary>
        private uint FunctionCount
        {
            get
            {
                uint n = 0;
                foreach (ExportEntry e in exports)
                    n = Math.Max(n, e.Ordinal - ordinalBase + 1);
                return n;
            }
        }

        protected override void Read(VirtualReader r)
        {
            characteristics = r.ReadUInt32();
            timeDateStamp = r.ReadUInt32();
            majorVersion = r.ReadUInt16();
            minorVersion = r.ReadUInt16();
            nameRva = r.ReadRva();
            ordinalBase = r.ReadUInt32();
            uint functions = r.ReadUInt32();
            uint names = r.ReadUInt32();
            addressOfFunctions = r.ReadRva();
            addressOfNames = r.ReadRva();
            addressOfNameOrdinals = r.ReadRva();
            // The 40-byte table has been read in full, so the stream is free to move to the DLL
            // name.
            r.BaseStream.Position = nameRva;
            name = r.ReadZeroTerminatedString();

            // The array is indexed by slot, which is ordinal minus base; slots whose address is
            // zero stay null and produce no export.
            ExportEntry[] byIndex = new ExportEntry[functions];
            for (uint i = 0; i < functions; i++)
            {
                r.BaseStream.Position = addressOfFunctions + i * 4;
                Rva addr = r.ReadRva();
                if (addr == 0)
                    continue;
                ExportEntry e = new ExportEntry();
                e.Ordinal = ordinalBase + i;
                e.Address = addr;
                // An address that falls inside the export directory's own range points at a
                // forwarder string rather than at code or data.
                if (addr >= Entry.Address && addr < Entry.Address + Entry.Size)
                {
                    r.BaseStream.Position = addr;
                    e.Forwarder = r.ReadZeroTerminatedString();
                }
                byIndex[i] = e;
            }
            for (uint i = 0; i < names; i++)
            {
                r.BaseStream.Position = addressOfNameOrdinals + i * 2;
                // The ordinal table holds slot indexes, not biased ordinals, so it indexes byIndex
                // directly; name i pairs with ordinal-table entry i.
                ExportEntry e = byIndex[r.ReadUInt16()];
                r.BaseStream.Position = addressOfNames + i * 4;
                e.NameRva = r.ReadRva();
                r.BaseStream.Position = e.NameRva;
                e.Name = r.ReadZeroTerminatedString();
                // Named exports enter the list first, in name-table order.
                exports.Add(e);
            }
            // The exports with no name follow, in ordinal order. Contains compares by reference,
            // since ExportEntry does not override Equals.
            foreach (ExportEntry e in byIndex)
                if (e != null && !exports.Contains(e))
                    exports.Add(e);
        }

        protected override void Write(VirtualWriter w)
        {
            uint functions = FunctionCount;
            // FindAll keeps list order, so the name pointer and ordinal tables are written in the
            // order the exports list holds.
            List<ExportEntry> named = exports.FindAll(delegate(ExportEntry e) { return e.Name != ""; });
            w.Write(characteristics);
            w.Write(timeDateStamp);
            w.Write(majorVersion);
            w.Write(minorVersion);
            w.Write(nameRva);
            w.Write(ordinalBase);
            w.Write(functions);
            w.Write((uint)named.Count);
            w.Write(addressOfFunctions);
            w.Write(addressOfNames);
            w.Write(addressOfNameOrdinals);
            w.BaseStream.Position = nameRva;
            w.WriteZeroTerminatedString(name);
            // Every slot is zeroed first so that ordinals with no export read back as zero, which
            // is how Read recognises gaps.
            for (uint i = 0; i < functions; i++)
            {
                w.BaseStream.Position = addressOfFunctions + i * 4;
                w.Write((uint)0);
            }
            foreach (ExportEntry e in exports)
            {
                // The slot index is the ordinal minus OrdinalBase, so ordinal 5 with base 1 writes
                // at addressOfFunctions + 16.
                w.BaseStream.Position = addressOfFunctions + (e.Ordinal - ordinalBase) * 4;
                w.Write(e.Address);
                if (e.Forwarder != "")
                {
                    // The forwarder string goes at the export's own Address, which for a forwarder
                    // lies inside the directory.
                    w.BaseStream.Position = e.Address;
                    w.WriteZeroTerminatedString(e.Forwarder);
                }
            }
            for (int i = 0; i < named.Count; i++)
            {
                w.BaseStream.Position = addressOfNames + i * 4;
                w.Write(named[i].NameRva);
                w.BaseStream.Position = addressOfNameOrdinals + i * 2;
                // This is written as a slot index, the inverse of how Read uses the ordinal table.
                w.Write((ushort)(named[i].Ordinal - ordinalBase));
                w.BaseStream.Position = named[i].NameRva;
                w.WriteZeroTerminatedString(named[i].Name);
            }
        }

        /// <summary>
        /// The export entry covers all of the export data, so both sizes are the same.
        /// </summary>
        public override uint GetDirectorySize()
        {
            return GetTotalSize();
        }

        public override uint GetTotalSize()
        {
            // The total starts with 40 bytes of table, 4 bytes per address slot, and the DLL name.
            uint size = 40 + FunctionCount * 4 + StringSize(name);
            foreach (ExportEntry e in exports)
            {
                if (e.Name != "")
                    size += 6 + StringSize(e.Name);
                if (e.Forwarder != "")
                    size += StringSize(e.Forwarder);
            }
            return size;
        }
    }
}
