/*
 * Reads the debug directory as a run of 28-byte entries, then follows each entry's
 * AddressOfRawData to load the bytes it describes. Write puts the entries back in the same order,
 * then writes each entry's Data at its address. Headers are handled in one pass and data in a
 * second, because seeking to the data moves the stream away from the entry table. Sizes come from
 * the entry count and the loaded data lengths, not from any size field that was read.
 */
using System.Collections.Generic;
using NetPE.Core.Pe;

namespace NetPE.Core.DataDirectories
{
    /// <summary>
    /// Values read from the Type field are cast straight to this enum, so a number not listed here
    /// is kept as that number rather than rejected.
    /// </summary>
    public enum DebugType : uint
    {
        Unknown = 0,
        Coff = 1,
        CodeView = 2,
        Fpo = 3,
        Misc = 4,
        Exception = 5,
        Fixup = 6,
        OmapToSrc = 7,
        OmapFromSrc = 8,
        Borland = 9,
        Reserved10 = 10,
        Clsid = 11,
        Repro = 16,
        EmbeddedPortablePdb = 17,
        PdbChecksum = 19,
        ExDllCharacteristics = 20
    }

    /// <summary>
    /// The debug directory: its 28-byte entries, each with the data it points at in memory.
    /// </summary>
    public class DebugDirectory : DataDirectory
    {
        private List<DebugEntry> entries = new List<DebugEntry>();

        internal DebugDirectory(DataDirectoryEntry entry)
            : base(entry)
        {
        }

        public List<DebugEntry> Entries { get { return entries; } set { entries = value; } }

        /// <summary>
        /// One debug entry. Data is what lies at AddressOfRawData, SizeOfData bytes; it is empty
        /// for data that is not mapped (AddressOfRawData zero).
        /// </summary>
        public class DebugEntry
        {
            private uint characteristics, timeDateStamp, sizeOfData, pointerToRawData;
            private ushort majorVersion, minorVersion;
            private DebugType type;
            private Rva addressOfRawData;
            private byte[] data = new byte[0];

            public uint Characteristics { get { return characteristics; } set { characteristics = value; } }
            public uint TimeDateStamp { get { return timeDateStamp; } set { timeDateStamp = value; } }
            public ushort MajorVersion { get { return majorVersion; } set { majorVersion = value; } }
            public ushort MinorVersion { get { return minorVersion; } set { minorVersion = value; } }
            public DebugType Type { get { return type; } set { type = value; } }
            public uint SizeOfData { get { return sizeOfData; } set { sizeOfData = value; } }
            public Rva AddressOfRawData { get { return addressOfRawData; } set { addressOfRawData = value; } }
            public uint PointerToRawData { get { return pointerToRawData; } set { pointerToRawData = value; } }
            public byte[] Data { get { return data; } set { data = value; } }
        }

        protected override void Read(VirtualReader r)
        {
            // Only whole 28-byte entries are read: a Size of 56 gives two entries, and a Size of
            // 60 also gives two, with the last 4 bytes skipped.
            for (uint i = 0; i < Entry.Size / 28; i++)
            {
                DebugEntry e = new DebugEntry();
                e.Characteristics = r.ReadUInt32();
                e.TimeDateStamp = r.ReadUInt32();
                e.MajorVersion = r.ReadUInt16();
                e.MinorVersion = r.ReadUInt16();
                e.Type = (DebugType)r.ReadUInt32();
                e.SizeOfData = r.ReadUInt32();
                e.AddressOfRawData = r.ReadRva();
                e.PointerToRawData = r.ReadUInt32();
                entries.Add(e);
            }
            // This runs after the whole table is read, since each seek leaves the stream at the
            // data rather than at the next entry.
            foreach (DebugEntry e in entries)
                if (e.AddressOfRawData != 0)
                {
                    r.BaseStream.Position = e.AddressOfRawData;
                    // SizeOfData as read decides how many bytes are taken; the data is never
                    // located through PointerToRawData.
                    e.Data = r.ReadBytes((int)e.SizeOfData);
                }
        }

        protected override void Write(VirtualWriter w)
        {
            foreach (DebugEntry e in entries)
            {
                w.Write(e.Characteristics);
                w.Write(e.TimeDateStamp);
                w.Write(e.MajorVersion);
                w.Write(e.MinorVersion);
                w.Write((uint)e.Type);
                // SizeOfData is written as stored, not taken from Data.Length.
                w.Write(e.SizeOfData);
                w.Write(e.AddressOfRawData);
                w.Write(e.PointerToRawData);
            }
            // This is a second pass for the same reason as in Read: the table is written
            // contiguously before any seek to data.
            foreach (DebugEntry e in entries)
                if (e.AddressOfRawData != 0)
                {
                    w.BaseStream.Position = e.AddressOfRawData;
                    w.Write(e.Data);
                }
        }

        public override uint GetDirectorySize()
        {
            // Example: three entries give 84 bytes.
            return (uint)entries.Count * 28;
        }

        public override uint GetTotalSize()
        {
            uint size = GetDirectorySize();
            // Entries read with a zero AddressOfRawData keep the empty array and add nothing. Two
            // entries with 0x1C and 0 data bytes give 56 + 28 = 84.
            foreach (DebugEntry e in entries)
                size += (uint)e.Data.Length;
            return size;
        }
    }
}
