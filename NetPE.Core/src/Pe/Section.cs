/*
 * Holds one 40-byte section table entry together with the section's bytes, and converts the entry
 * to and from a binary stream. Read and Write cover the name and nine numeric fields in the same
 * order: 8 + 6×4 + 2×2 + 4 = 40 bytes. Data is a separate array that these two methods neither
 * read nor write. VirtualExtent gives other code the span of virtual space the section covers,
 * even when VirtualSize is zero.
 */
using System;
using System.IO;
using System.Text;

namespace NetPE.Core.Pe
{
    [Flags]
    public enum SectionFlags : uint
    {
        TypeNoPad = 0x8,
        CntCode = 0x20,
        CntInitializedData = 0x40,
        CntUninitializedData = 0x80,
        LnkOther = 0x100,
        LnkInfo = 0x200,
        LnkRemove = 0x800,
        LnkComdat = 0x1000,
        GpRel = 0x8000,
        LnkNRelocOvfl = 0x1000000,
        MemDiscardable = 0x2000000,
        MemNotCached = 0x4000000,
        MemNotPaged = 0x8000000,
        MemShared = 0x10000000,
        MemExecute = 0x20000000,
        MemRead = 0x40000000,
        MemWrite = 0x80000000
    }

    /// <summary>
    /// One section header and the section's raw data. Data is written back at PointerToRawData,
    /// cut or padded with zeros to SizeOfRawData.
    /// </summary>
    public class Section
    {
        private string name = "";
        private uint virtualSize;
        private Rva virtualAddress;
        private uint sizeOfRawData, pointerToRawData, pointerToRelocations, pointerToLinenumbers;
        private ushort numberOfRelocations, numberOfLinenumbers;
        private SectionFlags characteristics;
        /// <summary>
        /// Starts as an empty array rather than null, so a new section has zero bytes of data until
        /// Data is set.
        /// </summary>
        private byte[] data = new byte[0];

        /// <summary>
        /// A new, empty section for the given section table; the caller adds it there.
        /// </summary>
        public Section(SectionHeaders owner)
        {
        }

        public string Name { get { return name; } set { name = value; } }
        public uint VirtualSize { get { return virtualSize; } set { virtualSize = value; } }
        public Rva VirtualAddress { get { return virtualAddress; } set { virtualAddress = value; } }
        public uint SizeOfRawData { get { return sizeOfRawData; } set { sizeOfRawData = value; } }
        public uint PointerToRawData { get { return pointerToRawData; } set { pointerToRawData = value; } }
        public uint PointerToRelocations { get { return pointerToRelocations; } set { pointerToRelocations = value; } }
        public uint PointerToLinenumbers { get { return pointerToLinenumbers; } set { pointerToLinenumbers = value; } }
        public ushort NumberOfRelocations { get { return numberOfRelocations; } set { numberOfRelocations = value; } }
        public ushort NumberOfLinenumbers { get { return numberOfLinenumbers; } set { numberOfLinenumbers = value; } }
        public SectionFlags Characteristics { get { return characteristics; } set { characteristics = value; } }
        public byte[] Data { get { return data; } set { data = value; } }

        /// <summary>
        /// How far the section reaches in virtual space: VirtualSize, or the raw size where
        /// VirtualSize is zero, as in object files.
        /// </summary>
        internal uint VirtualExtent
        {
            // For example, VirtualSize 0 with SizeOfRawData 0x200 reaches 0x200 bytes, while
            // VirtualSize 0x1234 is used whatever the raw size is.
            get { return virtualSize != 0 ? virtualSize : sizeOfRawData; }
        }

        internal void Read(BinaryReader r)
        {
            // The name field is always 8 bytes and only trailing NULs are trimmed. A 5-byte name
            // padded with three zeros reads as 5 characters, and an 8-byte name with no NUL is
            // taken whole.
            name = Encoding.UTF8.GetString(r.ReadBytes(8)).TrimEnd('\0');
            virtualSize = r.ReadUInt32();
            virtualAddress = (Rva)r.ReadUInt32();
            sizeOfRawData = r.ReadUInt32();
            pointerToRawData = r.ReadUInt32();
            pointerToRelocations = r.ReadUInt32();
            pointerToLinenumbers = r.ReadUInt32();
            numberOfRelocations = r.ReadUInt16();
            numberOfLinenumbers = r.ReadUInt16();
            characteristics = (SectionFlags)r.ReadUInt32();
        }

        internal void Write(BinaryWriter w)
        {
            // The buffer starts all zero, so a shorter name is padded with NULs, and a name whose
            // UTF-8 form is longer than 8 bytes keeps only its first 8.
            byte[] n = new byte[8];
            byte[] b = Encoding.UTF8.GetBytes(name);
            Array.Copy(b, n, Math.Min(8, b.Length));
            w.Write(n);
            w.Write(virtualSize);
            // Rva goes out as its plain 32-bit value, mirroring the cast in Read.
            w.Write((uint)virtualAddress);
            w.Write(sizeOfRawData);
            w.Write(pointerToRawData);
            w.Write(pointerToRelocations);
            w.Write(pointerToLinenumbers);
            w.Write(numberOfRelocations);
            w.Write(numberOfLinenumbers);
            w.Write((uint)characteristics);
        }
    }
}
