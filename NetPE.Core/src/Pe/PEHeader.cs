/*
 * Holds the fixed-size COFF file header in typed fields and moves it to and from a binary stream.
 * Read and Write visit the same seven fields in the same order and widths, 2+2+4+4+4+2+2 = 20
 * bytes, so a header that is read and written back unchanged gives the same bytes. The enums only
 * put names on the raw machine and characteristics values. Any other number still round-trips,
 * because the casts keep the value whether or not it has a name.
 */
using System;
using System.IO;

namespace NetPE.Core.Pe
{
    public enum MachineType : ushort
    {
        Unknown = 0x0,
        I386 = 0x14c,
        R4000 = 0x166,
        WceMipsV2 = 0x169,
        SH3 = 0x1a2,
        SH4 = 0x1a6,
        Arm = 0x1c0,
        Thumb = 0x1c2,
        ArmNT = 0x1c4,
        PowerPC = 0x1f0,
        IA64 = 0x200,
        Mips16 = 0x266,
        Ebc = 0xebc,
        RiscV32 = 0x5032,
        RiscV64 = 0x5064,
        LoongArch64 = 0x6264,
        Amd64 = 0x8664,
        M32R = 0x9041,
        Arm64 = 0xaa64
    }

    [Flags]
    public enum ImageCharacteristics : ushort
    {
        RelocsStripped = 0x1,
        ExecutableImage = 0x2,
        LineNumsStripped = 0x4,
        LocalSymsStripped = 0x8,
        AggressiveWsTrim = 0x10,
        LargeAddressAware = 0x20,
        BytesReversedLo = 0x80,
        Machine32Bit = 0x100,
        DebugStripped = 0x200,
        RemovableRunFromSwap = 0x400,
        NetRunFromSwap = 0x800,
        System = 0x1000,
        Dll = 0x2000,
        UpSystemOnly = 0x4000,
        BytesReversedHi = 0x8000
    }

    /// <summary>
    /// The COFF file header. TimeDateStamp is kept as the seconds since 1970-01-01 UTC that the
    /// file holds and shown as a date.
    /// </summary>
    public class PEHeader
    {
        /// <summary>
        /// Both the getter and the setter count from this point, so a stored value of 3600 reads as
        /// one hour after it.
        /// </summary>
        private static readonly DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private MachineType machine;
        private ushort numberOfSections;
        /// <summary>
        /// The raw seconds as the file holds them; the DateTime property converts on every get and
        /// set, so nothing else is stored.
        /// </summary>
        private uint timeDateStamp;
        private uint pointerToSymbolTable;
        private uint numberOfSymbols;
        private ushort sizeOfOptionalHeader;
        private ImageCharacteristics characteristics;

        public MachineType Machine { get { return machine; } set { machine = value; } }
        public ushort NumberOfSections { get { return numberOfSections; } set { numberOfSections = value; } }
        public DateTime TimeDateStamp
        {
            get { return epoch.AddSeconds(timeDateStamp); }
            // Only whole seconds are kept: a value 90.7 seconds after the epoch is stored as 90
            // and reads back without the fraction.
            set { timeDateStamp = (uint)(value - epoch).TotalSeconds; }
        }
        public uint PointerToSymbolTable { get { return pointerToSymbolTable; } set { pointerToSymbolTable = value; } }
        public uint NumberOfSymbols { get { return numberOfSymbols; } set { numberOfSymbols = value; } }
        public ushort SizeOfOptionalHeader { get { return sizeOfOptionalHeader; } set { sizeOfOptionalHeader = value; } }
        public ImageCharacteristics Characteristics { get { return characteristics; } set { characteristics = value; } }

        /// <summary>
        /// Expects the reader at the first byte of the header and leaves it just past the 20 bytes,
        /// where the next structure begins.
        /// </summary>
        internal void Read(BinaryReader r)
        {
            machine = (MachineType)r.ReadUInt16();
            numberOfSections = r.ReadUInt16();
            timeDateStamp = r.ReadUInt32();
            pointerToSymbolTable = r.ReadUInt32();
            numberOfSymbols = r.ReadUInt32();
            sizeOfOptionalHeader = r.ReadUInt16();
            characteristics = (ImageCharacteristics)r.ReadUInt16();
        }

        internal void Write(BinaryWriter w)
        {
            // The casts pick the two-byte overloads, so each enum field takes exactly the two
            // bytes that Read takes back.
            w.Write((ushort)machine);
            w.Write(numberOfSections);
            w.Write(timeDateStamp);
            w.Write(pointerToSymbolTable);
            w.Write(numberOfSymbols);
            w.Write(sizeOfOptionalHeader);
            w.Write((ushort)characteristics);
        }
    }
}
