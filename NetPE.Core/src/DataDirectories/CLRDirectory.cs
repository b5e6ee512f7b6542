/*
 * Models the CLR runtime header of a PE image as a DataDirectory. Read takes the 72-byte header,
 * copies each pointed-to blob from its RVA, parses the vtable fixups into Datas, and finally hands
 * the reader, positioned at the metadata RVA, to MetadataRoot. Write follows the same order. It
 * takes the metadata and fixup sizes from their current contents rather than from what was read,
 * and writes each blob back at the RVA it came from. GetTotalSize sums the same parts, so
 * DataDirectory.Load can record the total after Read.
 */
using System;
using System.Collections.ObjectModel;
using NetPE.Core.Metadata;
using NetPE.Core.Pe;

namespace NetPE.Core.DataDirectories
{
    /// <summary>
    /// The CLR runtime header and what it points at: the metadata, the managed resources, the
    /// strong name signature, the code manager table, the vtable fixups (Datas), the export
    /// address table jumps and the managed native header. Save writes each back at its RVA with
    /// its current size.
    /// </summary>
    public class CLRDirectory : DataDirectory
    {
        [Flags]
        public enum RuntimeFlags : uint
        {
            ILOnly = 0x1,
            Requires32Bit = 0x2,
            ILLibrary = 0x4,
            StrongNameSigned = 0x8,
            NativeEntryPoint = 0x10,
            TrackDebugData = 0x10000,
            Prefers32Bit = 0x20000
        }

        private uint size;
        private ushort majorRuntimeVersion, minorRuntimeVersion;
        private RuntimeFlags flags;
        private uint entryPoint;
        // The seven directories of the header in order: MetaData, Resources, StrongNameSignature,
        // CodeManagerTable, VTableFixups, ExportAddressTableJumps, ManagedNativeHeader.
        private Rva[] rvas = new Rva[7];
        /// <summary>
        /// Indexed like rvas. Slot 0 stays unused, since the metadata is parsed into the
        /// MetadataRoot instead; slot 4 holds the raw fixup bytes, while Datas holds them parsed.
        /// </summary>
        private byte[][] blobs = new byte[7][];
        private MetadataRoot metadata;
        private CLRDatas datas = new CLRDatas();

        internal CLRDirectory(DataDirectoryEntry entry)
            : base(entry)
        {
            // Made here so that Metadata is never null, even before Read fills it.
            metadata = new MetadataRoot(this);
        }

        public uint Size { get { return size; } set { size = value; } }
        public ushort MajorRuntimeVersion { get { return majorRuntimeVersion; } set { majorRuntimeVersion = value; } }
        public ushort MinorRuntimeVersion { get { return minorRuntimeVersion; } set { minorRuntimeVersion = value; } }
        public RuntimeFlags Flags { get { return flags; } set { flags = value; } }

        /// <summary>
        /// The entry point as a MethodDef or File token; the same field as EntryPointCodes, which
        /// the NativeEntryPoint flag selects instead.
        /// </summary>
        public MetadataToken EntryPointToken { get { return new MetadataToken(entryPoint); } set { entryPoint = value.Value; } }
        /// <summary>
        /// Shares entryPoint with EntryPointToken, so setting either one overwrites the other.
        /// </summary>
        public Rva EntryPointCodes { get { return (Rva)entryPoint; } set { entryPoint = value; } }

        public MetadataRoot Metadata { get { return metadata; } }
        public byte[] Resources { get { return blobs[1]; } }
        public byte[] StrongNameSignature { get { return blobs[2]; } }
        public byte[] CodeManagerTable { get { return blobs[3]; } }
        public byte[] ExportAddressTableJumps { get { return blobs[5]; } }
        public byte[] ManagedNativeHeader { get { return blobs[6]; } }
        public CLRDatas Datas { get { return datas; } }

        internal PeFile File
        {
            get { return Entry.File; }
        }

        protected override void Read(VirtualReader r)
        {
            size = r.ReadUInt32();
            majorRuntimeVersion = r.ReadUInt16();
            minorRuntimeVersion = r.ReadUInt16();
            // The declared sizes live only for this read; Write recomputes the metadata and fixup
            // sizes and uses the blob lengths for the rest.
            uint[] sizes = new uint[7];
            for (int i = 0; i < 7; i++)
            {
                rvas[i] = r.ReadRva();
                sizes[i] = r.ReadUInt32();
                // Flags and the entry point sit between the first (metadata) pair and the second,
                // giving 4+2+2+7*8+4+4 = 72 header bytes.
                if (i == 0)
                {
                    flags = (RuntimeFlags)r.ReadUInt32();
                    entryPoint = r.ReadUInt32();
                }
            }
            for (int i = 1; i < 7; i++)
            {
                r.BaseStream.Position = rvas[i];
                // A zero RVA reads an empty array, so later writes and size sums see length 0
                // rather than null.
                blobs[i] = r.ReadBytes(rvas[i] == 0 ? 0 : (int)sizes[i]);
            }
            r.BaseStream.Position = rvas[4];
            // Each fixup entry is 8 bytes (RVA, 16-bit count, 16-bit type), so a 24-byte directory
            // gives three entries; trailing bytes fewer than 8 are ignored.
            for (uint i = 0; i < sizes[4] / 8; i++)
            {
                CLRData d = new CLRData();
                d.Address = r.ReadRva();
                d.Count = r.ReadUInt16();
                d.Type = (CLRData.FixupTypes)r.ReadUInt16();
                datas.Add(d);
            }
            r.BaseStream.Position = rvas[0];
            metadata.Read(r);
        }

        protected override void Write(VirtualWriter w)
        {
            // Serialized before the header so that its length can be written as the metadata size.
            // DataDirectory.Save runs Write twice, first on a stream that only checks bounds, so
            // nothing here may change state between the two runs.
            byte[] md = metadata.ToArray();
            w.Write(size);
            w.Write(majorRuntimeVersion);
            w.Write(minorRuntimeVersion);
            for (int i = 0; i < 7; i++)
            {
                w.Write(rvas[i]);
                w.Write(i == 0 ? (uint)md.Length : i == 4 ? (uint)datas.Count * 8 : (uint)blobs[i].Length);
                if (i == 0)
                {
                    w.Write((uint)flags);
                    w.Write(entryPoint);
                }
            }
            for (int i = 1; i < 7; i++)
                if (i != 4 && blobs[i].Length != 0)
                {
                    w.BaseStream.Position = rvas[i];
                    w.Write(blobs[i]);
                }
            w.BaseStream.Position = rvas[4];
            foreach (CLRData d in datas)
            {
                w.Write(d.Address);
                w.Write(d.Count);
                w.Write((ushort)d.Type);
            }
            // The metadata goes last, at the RVA taken from the first pair, at whatever length it
            // now serializes to.
            w.BaseStream.Position = rvas[0];
            w.Write(md);
        }

        public override uint GetDirectorySize()
        {
            // The fixed header length traced in Read, which is what the entry's Size covers.
            return 72;
        }

        public override uint GetTotalSize()
        {
            // For example, 512 bytes of metadata, two fixups and no other blobs give 72 + 512 + 16
            // = 600.
            uint total = 72 + (uint)metadata.ToArray().Length + (uint)datas.Count * 8;
            for (int i = 1; i < 7; i++)
                if (i != 4)
                    total += (uint)blobs[i].Length;
            return total;
        }
    }

    /// <summary>
    /// The vtable fixups of the CLR header, listed by Address.
    /// </summary>
    public class CLRDatas : Collection<CLRData>
    {
    }

    /// <summary>
    /// One vtable fixup: Count slots at Address, each 4 or 8 bytes wide as Type says.
    /// </summary>
    public class CLRData
    {
        [Flags]
        public enum FixupTypes : ushort
        {
            Slot32Bit = 0x1,
            Slot64Bit = 0x2,
            FromUnmanaged = 0x4,
            FromUnmanagedRetainAppDomain = 0x8,
            CallMostDerived = 0x10
        }

        private Rva address;
        private ushort count;
        private FixupTypes type;

        public Rva Address { get { return address; } set { address = value; } }
        public ushort Count { get { return count; } set { count = value; } }
        public FixupTypes Type { get { return type; } set { type = value; } }
    }
}
