using System;
using System.IO;
using NetPE.Core.DataDirectories;
using NetPE.Core.Pe;

namespace NetPE.Core
{
    /// <summary>
    /// A PE image or COFF object file read from disk. Save writes the headers and the sections
    /// back over the bytes that were read, then whatever followed the last section.
    /// </summary>
    public class PeFile
    {
        private PeFileType type;
        private byte[] image;
        private uint peOffset;
        private uint dataEnd;
        private byte[] overlay;
        private uint overlayAt;
        private DOSHeader dos;
        private PEHeader pe = new PEHeader();
        private OptionalHeader opt;
        private SectionHeaders sects;
        private CertificateDirectory certs;
        private bool certsLoaded;

        /// <summary>
        /// Reads the file; one that is neither an image nor a COFF object file throws
        /// BadImageFormatException.
        /// </summary>
        public PeFile(string path)
        {
            image = File.ReadAllBytes(path);
            BinaryReader r = new BinaryReader(new MemoryStream(image));
            try
            {
                if (image.Length >= 0x40 && BitConverter.ToUInt16(image, 0) == 0x5A4D)
                {
                    type = PeFileType.Type1;
                    dos = new DOSHeader();
                    dos.Read(r);
                    if (dos.e_lfanew > image.Length - 4 || BitConverter.ToUInt32(image, (int)dos.e_lfanew) != 0x4550)
                        throw new BadImageFormatException("The file has an MS-DOS header but no PE signature.");
                    peOffset = dos.e_lfanew + 4;
                }
                else
                    type = PeFileType.Type2;
                r.BaseStream.Position = peOffset;
                pe.Read(r);
                if (type == PeFileType.Type2 && (pe.Machine == MachineType.Unknown || !Enum.IsDefined(typeof(MachineType), pe.Machine)))
                    throw new BadImageFormatException("The file is neither a PE image nor a COFF object file.");
                if (type == PeFileType.Type1)
                {
                    opt = new OptionalHeader(this);
                    opt.Read(r);
                }
                r.BaseStream.Position = peOffset + 20 + pe.SizeOfOptionalHeader;
                sects = new SectionHeaders(this);
                for (int i = 0; i < pe.NumberOfSections; i++)
                {
                    Section s = new Section(sects);
                    s.Read(r);
                    sects.Add(s);
                }
                dataEnd = Math.Max((uint)r.BaseStream.Position, HeaderSize);
                foreach (Section s in sects)
                    if (s.PointerToRawData != 0)
                    {
                        byte[] d = new byte[s.SizeOfRawData];
                        Array.Copy(image, s.PointerToRawData, d, 0, d.Length);
                        s.Data = d;
                        dataEnd = Math.Max(dataEnd, s.PointerToRawData + s.SizeOfRawData);
                    }
            }
            catch (EndOfStreamException e)
            {
                throw new BadImageFormatException("The file ends inside its headers.", e);
            }
            catch (ArgumentException e)
            {
                throw new BadImageFormatException("A section lies outside the file.", e);
            }
            uint overlayEnd = (uint)image.Length;
            DataDirectoryEntry ce = opt == null ? null : opt.DataDirectories[DataDirectoryType.Certificate];
            if (ce != null)
            {
                certs = new CertificateDirectory(ce);
                // A table after the sections is kept apart from the rest of the overlay, so that
                // it is written back after it whatever its new size.
                if (ce.Address >= dataEnd && ce.Size != 0 && ce.Address + (ulong)ce.Size <= (ulong)image.Length)
                {
                    r.BaseStream.Position = ce.Address;
                    certs.ReadFrom(r);
                    certsLoaded = true;
                    overlayEnd = ce.Address;
                }
            }
            overlay = new byte[overlayEnd - dataEnd];
            Array.Copy(image, dataEnd, overlay, 0, overlay.Length);
            overlayAt = dataEnd;
        }

        public PeFileType Type
        {
            get { return type; }
        }

        public DOSHeader DOSHeader
        {
            get { return dos; }
        }

        public PEHeader PEHeader
        {
            get { return pe; }
        }

        public OptionalHeader OptionalHeader
        {
            get { return opt; }
        }

        public SectionHeaders SectionHeaders
        {
            get { return sects; }
        }

        /// <summary>
        /// The attribute certificate table, read from its file offset; null when the image has no
        /// certificate entry.
        /// </summary>
        public CertificateDirectory Certificates
        {
            get { return certs; }
        }

        /// <summary>
        /// The file's bytes. The headers part of the virtual space reads and writes those of the
        /// headers, which FlushHeaders and ReadHeaders keep one with the header objects.
        /// </summary>
        internal byte[] Image
        {
            get { return image; }
        }

        /// <summary>
        /// Writes the header objects into the headers part of the bytes.
        /// </summary>
        internal void FlushHeaders()
        {
            MemoryStream ms = new MemoryStream();
            ms.Write(image, 0, (int)HeaderSize);
            WriteHeaders(new BinaryWriter(ms));
            Array.Copy(ms.GetBuffer(), image, HeaderSize);
        }

        /// <summary>
        /// Reads the header objects back from the bytes, into the same objects.
        /// </summary>
        internal void ReadHeaders()
        {
            BinaryReader r = new BinaryReader(new MemoryStream(image));
            dos.Read(r);
            r.BaseStream.Position = peOffset;
            pe.Read(r);
            opt.Read(r);
            r.BaseStream.Position = peOffset + 20 + pe.SizeOfOptionalHeader;
            foreach (Section s in sects)
                s.Read(r);
        }

        /// <summary>
        /// The size of the headers as mapped in memory; an object file maps none.
        /// </summary>
        internal uint HeaderSize
        {
            get { return opt == null ? 0 : Math.Min(opt.WindowsSpecificFields.SizeOfHeaders, (uint)image.Length); }
        }

        internal uint FileAlignment
        {
            get { return opt == null ? 1 : opt.WindowsSpecificFields.FileAlignment; }
        }

        internal static uint Align(uint value, uint alignment)
        {
            return alignment == 0 ? value : (value + alignment - 1) / alignment * alignment;
        }

        /// <summary>
        /// A field that is 8 bytes wide in a PE32+ image and 4 in a PE32 one.
        /// </summary>
        internal static ulong ReadWide(BinaryReader r, bool wide)
        {
            return wide ? r.ReadUInt64() : r.ReadUInt32();
        }

        internal static void WriteWide(BinaryWriter w, bool wide, ulong v)
        {
            if (wide)
                w.Write(v);
            else
                w.Write((uint)v);
        }

        public void Save(string path)
        {
            MemoryStream ms = new MemoryStream();
            ms.Write(image, 0, (int)dataEnd);
            BinaryWriter w = new BinaryWriter(ms);
            uint end = Math.Max(peOffset + 20 + pe.SizeOfOptionalHeader + (uint)sects.Count * 40, HeaderSize);
            foreach (Section s in sects)
                if (s.PointerToRawData != 0)
                {
                    ms.Position = s.PointerToRawData;
                    w.Write(s.Data, 0, (int)Math.Min(s.Data.Length, s.SizeOfRawData));
                    w.Write(new byte[s.SizeOfRawData - Math.Min(s.Data.Length, s.SizeOfRawData)]);
                    end = Math.Max(end, s.PointerToRawData + s.SizeOfRawData);
                }
            ms.SetLength(end);
            ms.Position = end;
            w.Write(overlay);
            // A COFF symbol table kept after the sections moves with the rest of what follows them.
            if (pe.PointerToSymbolTable >= overlayAt)
                pe.PointerToSymbolTable = pe.PointerToSymbolTable - overlayAt + end;
            overlayAt = end;
            if (certs != null && (certsLoaded || certs.Count > 0))
            {
                DataDirectoryEntry ce = opt.DataDirectories[DataDirectoryType.Certificate];
                ce.Address = (Rva)(certs.Count == 0 ? 0 : (uint)ms.Position);
                ce.Size = certs.GetTotalSize();
                certs.WriteTo(w);
            }
            WriteHeaders(w);
            File.WriteAllBytes(path, ms.ToArray());
        }

        private void WriteHeaders(BinaryWriter w)
        {
            pe.NumberOfSections = (ushort)sects.Count;
            if (dos != null)
            {
                w.BaseStream.Position = 0;
                dos.Write(w);
                w.BaseStream.Position = peOffset - 4;
                w.Write(0x4550u);
            }
            w.BaseStream.Position = peOffset;
            pe.Write(w);
            if (opt != null)
                opt.Write(w);
            w.BaseStream.Position = peOffset + 20 + pe.SizeOfOptionalHeader;
            foreach (Section s in sects)
                s.Write(w);
        }
    }
}
