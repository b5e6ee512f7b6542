/*
 * Models the PE optional header as three parts, standard fields, Windows-specific fields and data
 * directories, read and written in that fixed order. The standard part comes first because its
 * Magic decides the layout of the rest. IsPE32Plus, derived from Magic, controls whether
 * BaseOfData is present and, through PeFile.ReadWide and WriteWide, how wide the image base and
 * the stack and heap sizes are. The directory count comes from NumberOfRvaAndSizes, so the Windows
 * part must be read before the directories. The Subsystem and DllCharacteristics enums name the
 * 16-bit values stored in the Windows part.
 */
using System;
using System.IO;

namespace NetPE.Core.Pe
{
    /// <summary>
    /// Read and Write cast straight to and from the 16-bit field, so a number not listed here still
    /// round-trips as an unnamed value.
    /// </summary>
    public enum Subsystem : ushort
    {
        Unknown = 0,
        Native = 1,
        WindowsGui = 2,
        WindowsCui = 3,
        Os2Cui = 5,
        PosixCui = 7,
        NativeWindows = 8,
        WindowsCeGui = 9,
        EfiApplication = 10,
        EfiBootServiceDriver = 11,
        EfiRuntimeDriver = 12,
        EfiRom = 13,
        Xbox = 14,
        WindowsBootApplication = 16
    }

    /// <summary>
    /// Marked as flags so that several bits combine into one value. Bits with no name here are
    /// still kept, because Read and Write use raw casts.
    /// </summary>
    [Flags]
    public enum DllCharacteristics : ushort
    {
        HighEntropyVA = 0x20,
        DynamicBase = 0x40,
        ForceIntegrity = 0x80,
        NxCompat = 0x100,
        NoIsolation = 0x200,
        NoSEH = 0x400,
        NoBind = 0x800,
        AppContainer = 0x1000,
        WdmDriver = 0x2000,
        GuardCF = 0x4000,
        TerminalServerAware = 0x8000
    }

    /// <summary>
    /// The optional header of an image. Magic 0x20b (PE32+) makes ImageBase and the stack and
    /// heap sizes 8 bytes wide and drops BaseOfData; 0x10b (PE32) keeps them at 4 bytes.
    /// </summary>
    public class OptionalHeader
    {
        private StandardFieldsHeader std;
        private WindowsSpecificFieldsHeader win;
        private DataDirectoriesHeader dirs;

        internal OptionalHeader(PeFile file)
        {
            std = new StandardFieldsHeader();
            // The Windows part gets a back reference to this header so it can ask IsPE32Plus
            // during its own Read and Write. The directories get the file instead.
            win = new WindowsSpecificFieldsHeader(this);
            dirs = new DataDirectoriesHeader(file);
        }

        public StandardFieldsHeader StandardFields
        {
            get { return std; }
        }

        public WindowsSpecificFieldsHeader WindowsSpecificFields
        {
            get { return win; }
        }

        public DataDirectoriesHeader DataDirectories
        {
            get { return dirs; }
        }

        internal bool IsPE32Plus
        {
            // Any magic other than 0x20b is treated as PE32, not only 0x10b.
            get { return std.Magic == 0x20b; }
        }

        internal void Read(BinaryReader r)
        {
            // The order is fixed: Magic must be parsed before the Windows part asks IsPE32Plus,
            // and NumberOfRvaAndSizes must be known before the directories are read.
            std.Read(r);
            win.Read(r);
            dirs.Read(r, win.NumberOfRvaAndSizes);
        }

        internal void Write(BinaryWriter w)
        {
            std.Write(w);
            win.Write(w);
            // The layout written depends on Magic at the time of writing, so changing
            // StandardFields.Magic after a read changes which widths and fields are emitted.
            dirs.Write(w);
        }

        public class StandardFieldsHeader
        {
            private ushort magic;
            private byte majorLinkerVersion, minorLinkerVersion;
            private uint sizeOfCode, sizeOfInitializedData, sizeOfUninitializedData;
            private Rva addressOfEntryPoint, baseOfCode, baseOfData;

            public ushort Magic { get { return magic; } set { magic = value; } }
            public byte MajorLinkerVersion { get { return majorLinkerVersion; } set { majorLinkerVersion = value; } }
            public byte MinorLinkerVersion { get { return minorLinkerVersion; } set { minorLinkerVersion = value; } }
            public uint SizeOfCode { get { return sizeOfCode; } set { sizeOfCode = value; } }
            public uint SizeOfInitializedData { get { return sizeOfInitializedData; } set { sizeOfInitializedData = value; } }
            public uint SizeOfUninitializedData { get { return sizeOfUninitializedData; } set { sizeOfUninitializedData = value; } }
            public Rva AddressOfEntryPoint { get { return addressOfEntryPoint; } set { addressOfEntryPoint = value; } }
            public Rva BaseOfCode { get { return baseOfCode; } set { baseOfCode = value; } }
            /// <summary>
            /// PE32 only; a PE32+ header has no such field.
            /// </summary>
            public Rva BaseOfData { get { return baseOfData; } set { baseOfData = value; } }

            internal void Read(BinaryReader r)
            {
                magic = r.ReadUInt16();
                majorLinkerVersion = r.ReadByte();
                minorLinkerVersion = r.ReadByte();
                sizeOfCode = r.ReadUInt32();
                sizeOfInitializedData = r.ReadUInt32();
                sizeOfUninitializedData = r.ReadUInt32();
                addressOfEntryPoint = (Rva)r.ReadUInt32();
                baseOfCode = (Rva)r.ReadUInt32();
                // BaseOfData is read for every magic except 0x20b. For PE32+ it keeps whatever
                // value it held before, which is zero on a new header.
                if (magic != 0x20b)
                    baseOfData = (Rva)r.ReadUInt32();
            }

            internal void Write(BinaryWriter w)
            {
                w.Write(magic);
                w.Write(majorLinkerVersion);
                w.Write(minorLinkerVersion);
                w.Write(sizeOfCode);
                w.Write(sizeOfInitializedData);
                w.Write(sizeOfUninitializedData);
                w.Write((uint)addressOfEntryPoint);
                w.Write((uint)baseOfCode);
                // Mirrors Read. For PE32+ the BaseOfData value is dropped and the standard part is
                // written 4 bytes shorter.
                if (magic != 0x20b)
                    w.Write((uint)baseOfData);
            }
        }

        public class WindowsSpecificFieldsHeader
        {
            private OptionalHeader hdr;
            /// <summary>
            /// These are held as 64-bit values for either format; ReadWide and WriteWide pick the
            /// width stored in the file.
            /// </summary>
            private ulong imageBase;
            private uint sectionAlignment, fileAlignment;
            private ushort majorOperatingSystemVersion, minorOperatingSystemVersion, majorImageVersion, minorImageVersion, majorSubsystemVersion, minorSubsystemVersion;
            private uint win32VersionValue, sizeOfImage, sizeOfHeaders, checkSum;
            private Subsystem subsystem;
            private DllCharacteristics dllCharacteristics;
            private ulong sizeOfStackReserve, sizeOfStackCommit, sizeOfHeapReserve, sizeOfHeapCommit;
            private uint loaderFlags, numberOfRvaAndSizes;

            internal WindowsSpecificFieldsHeader(OptionalHeader hdr)
            {
                this.hdr = hdr;
            }

            public ulong ImageBase { get { return imageBase; } set { imageBase = value; } }
            public uint SectionAlignment { get { return sectionAlignment; } set { sectionAlignment = value; } }
            public uint FileAlignment { get { return fileAlignment; } set { fileAlignment = value; } }
            public ushort MajorOperatingSystemVersion { get { return majorOperatingSystemVersion; } set { majorOperatingSystemVersion = value; } }
            public ushort MinorOperatingSystemVersion { get { return minorOperatingSystemVersion; } set { minorOperatingSystemVersion = value; } }
            public ushort MajorImageVersion { get { return majorImageVersion; } set { majorImageVersion = value; } }
            public ushort MinorImageVersion { get { return minorImageVersion; } set { minorImageVersion = value; } }
            public ushort MajorSubsystemVersion { get { return majorSubsystemVersion; } set { majorSubsystemVersion = value; } }
            public ushort MinorSubsystemVersion { get { return minorSubsystemVersion; } set { minorSubsystemVersion = value; } }
            public uint Win32VersionValue { get { return win32VersionValue; } set { win32VersionValue = value; } }
            public uint SizeOfImage { get { return sizeOfImage; } set { sizeOfImage = value; } }
            public uint SizeOfHeaders { get { return sizeOfHeaders; } set { sizeOfHeaders = value; } }
            public uint CheckSum { get { return checkSum; } set { checkSum = value; } }
            public Subsystem Subsystem { get { return subsystem; } set { subsystem = value; } }
            public DllCharacteristics DllCharacteristics { get { return dllCharacteristics; } set { dllCharacteristics = value; } }
            public ulong SizeOfStackReserve { get { return sizeOfStackReserve; } set { sizeOfStackReserve = value; } }
            public ulong SizeOfStackCommit { get { return sizeOfStackCommit; } set { sizeOfStackCommit = value; } }
            public ulong SizeOfHeapReserve { get { return sizeOfHeapReserve; } set { sizeOfHeapReserve = value; } }
            public ulong SizeOfHeapCommit { get { return sizeOfHeapCommit; } set { sizeOfHeapCommit = value; } }
            public uint LoaderFlags { get { return loaderFlags; } set { loaderFlags = value; } }
            public uint NumberOfRvaAndSizes { get { return numberOfRvaAndSizes; } set { numberOfRvaAndSizes = value; } }

            internal void Read(BinaryReader r)
            {
                // Magic has already been parsed by this point, so IsPE32Plus is valid here.
                imageBase = PeFile.ReadWide(r, hdr.IsPE32Plus);
                sectionAlignment = r.ReadUInt32();
                fileAlignment = r.ReadUInt32();
                majorOperatingSystemVersion = r.ReadUInt16();
                minorOperatingSystemVersion = r.ReadUInt16();
                majorImageVersion = r.ReadUInt16();
                minorImageVersion = r.ReadUInt16();
                majorSubsystemVersion = r.ReadUInt16();
                minorSubsystemVersion = r.ReadUInt16();
                win32VersionValue = r.ReadUInt32();
                sizeOfImage = r.ReadUInt32();
                sizeOfHeaders = r.ReadUInt32();
                checkSum = r.ReadUInt32();
                // Both casts keep values that have no enum name, so unknown subsystems or flag
                // bits survive a read and write.
                subsystem = (Subsystem)r.ReadUInt16();
                dllCharacteristics = (DllCharacteristics)r.ReadUInt16();
                // The four reserve and commit sizes share ImageBase's width rule. Together with
                // ImageBase, this makes the PE32 form of this part 20 bytes shorter than the PE32+
                // form.
                sizeOfStackReserve = PeFile.ReadWide(r, hdr.IsPE32Plus);
                sizeOfStackCommit = PeFile.ReadWide(r, hdr.IsPE32Plus);
                sizeOfHeapReserve = PeFile.ReadWide(r, hdr.IsPE32Plus);
                sizeOfHeapCommit = PeFile.ReadWide(r, hdr.IsPE32Plus);
                loaderFlags = r.ReadUInt32();
                // This is read last so that OptionalHeader.Read can pass it on as the number of
                // data directories to read.
                numberOfRvaAndSizes = r.ReadUInt32();
            }

            internal void Write(BinaryWriter w)
            {
                // Writes the fields in exactly the order Read consumed them, with the same width
                // rule, so an unchanged header round-trips byte for byte.
                PeFile.WriteWide(w, hdr.IsPE32Plus, imageBase);
                w.Write(sectionAlignment);
                w.Write(fileAlignment);
                w.Write(majorOperatingSystemVersion);
                w.Write(minorOperatingSystemVersion);
                w.Write(majorImageVersion);
                w.Write(minorImageVersion);
                w.Write(majorSubsystemVersion);
                w.Write(minorSubsystemVersion);
                w.Write(win32VersionValue);
                w.Write(sizeOfImage);
                w.Write(sizeOfHeaders);
                w.Write(checkSum);
                w.Write((ushort)subsystem);
                w.Write((ushort)dllCharacteristics);
                PeFile.WriteWide(w, hdr.IsPE32Plus, sizeOfStackReserve);
                PeFile.WriteWide(w, hdr.IsPE32Plus, sizeOfStackCommit);
                PeFile.WriteWide(w, hdr.IsPE32Plus, sizeOfHeapReserve);
                PeFile.WriteWide(w, hdr.IsPE32Plus, sizeOfHeapCommit);
                w.Write(loaderFlags);
                // The stored value is written unchanged; nothing here recomputes it from the
                // current directories.
                w.Write(numberOfRvaAndSizes);
            }
        }
    }
}
