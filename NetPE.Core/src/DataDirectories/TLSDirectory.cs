/*
 * Reads the TLS directory's four pointer-sized fields and two 32-bit fields, then follows
 * AddressOfCallBacks to collect callback addresses until a zero one. Pointer width comes from the
 * file's PE32+ flag. The callbacks address is turned into an RVA by subtracting the image base
 * before seeking. Write mirrors Read and ends the callback array with a zero.
 */
using System.Collections.Generic;
using NetPE.Core.Pe;

namespace NetPE.Core.DataDirectories
{
    /// <summary>
    /// The TLS directory. Its addresses are virtual addresses (image base included), 4 bytes wide
    /// in a PE32 image and 8 in a PE32+ one; Callbacks is the zero-ended array at
    /// AddressOfCallBacks.
    /// </summary>
    public class TLSDirectory : DataDirectory
    {
        private ulong startAddressOfRawData, endAddressOfRawData, addressOfIndex, addressOfCallBacks;
        private uint sizeOfZeroFill, characteristics;
        private List<ulong> callbacks = new List<ulong>();

        internal TLSDirectory(DataDirectoryEntry entry)
            : base(entry)
        {
        }

        public ulong StartAddressOfRawData { get { return startAddressOfRawData; } set { startAddressOfRawData = value; } }
        public ulong EndAddressOfRawData { get { return endAddressOfRawData; } set { endAddressOfRawData = value; } }
        public ulong AddressOfIndex { get { return addressOfIndex; } set { addressOfIndex = value; } }
        public ulong AddressOfCallBacks { get { return addressOfCallBacks; } set { addressOfCallBacks = value; } }
        public uint SizeOfZeroFill { get { return sizeOfZeroFill; } set { sizeOfZeroFill = value; } }
        public uint Characteristics { get { return characteristics; } set { characteristics = value; } }
        public List<ulong> Callbacks { get { return callbacks; } set { callbacks = value; } }

        private bool Wide
        {
            get { return Entry.File.OptionalHeader.IsPE32Plus; }
        }

        /// <summary>
        /// The callbacks field holds a virtual address, and subtracting ImageBase gives the RVA
        /// that the stream seeks to. With a base of 0x400000 and callbacks at 0x401000, this is
        /// 0x1000.
        /// </summary>
        private long CallbacksRva
        {
            get { return (long)(addressOfCallBacks - Entry.File.OptionalHeader.WindowsSpecificFields.ImageBase); }
        }

        protected override void Read(VirtualReader r)
        {
            startAddressOfRawData = PeFile.ReadWide(r, Wide);
            endAddressOfRawData = PeFile.ReadWide(r, Wide);
            addressOfIndex = PeFile.ReadWide(r, Wide);
            addressOfCallBacks = PeFile.ReadWide(r, Wide);
            sizeOfZeroFill = r.ReadUInt32();
            characteristics = r.ReadUInt32();
            // With no callbacks address, the list stays empty and nothing past the fixed fields is
            // read.
            if (addressOfCallBacks == 0)
                return;
            r.BaseStream.Position = CallbacksRva;
            // A zero entry ends the array and is not stored.
            for (ulong cb = PeFile.ReadWide(r, Wide); cb != 0; cb = PeFile.ReadWide(r, Wide))
                callbacks.Add(cb);
        }

        protected override void Write(VirtualWriter w)
        {
            PeFile.WriteWide(w, Wide, startAddressOfRawData);
            PeFile.WriteWide(w, Wide, endAddressOfRawData);
            PeFile.WriteWide(w, Wide, addressOfIndex);
            PeFile.WriteWide(w, Wide, addressOfCallBacks);
            w.Write(sizeOfZeroFill);
            w.Write(characteristics);
            // Callbacks are written only when the address is set; otherwise any in the list are
            // not written.
            if (addressOfCallBacks == 0)
                return;
            w.BaseStream.Position = CallbacksRva;
            foreach (ulong cb in callbacks)
                PeFile.WriteWide(w, Wide, cb);
            PeFile.WriteWide(w, Wide, 0);
        }

        public override uint GetDirectorySize()
        {
            // This is four pointers plus two 32-bit fields: 4 × 4 + 8 = 24, or 4 × 8 + 8 = 40.
            return Wide ? 40u : 24u;
        }

        public override uint GetTotalSize()
        {
            // Adds the callbacks and the ending zero: two callbacks in PE32 give 24 + 3 × 4 = 36.
            return GetDirectorySize() + (addressOfCallBacks == 0 ? 0 : (uint)(callbacks.Count + 1) * (Wide ? 8u : 4u));
        }
    }
}
