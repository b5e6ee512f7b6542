/*
 * Opens PE32, PE32+ and COFF object samples and checks the parsed header, directory and section
 * values. It then checks that saving reproduces each file byte for byte. It also checks that edits
 * made through header objects, the virtual stream and the section list reach the saved bytes, with
 * section counts, sizes and the symbol-table pointer kept consistent. Each test that saves writes
 * to a fresh temporary path and reopens the result as a new PeFile.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using NetPE.Core;
using NetPE.Core.DataDirectories;
using NetPE.Core.Pe;
using Xunit;

namespace NetPE.Tests
{
    public class PeFileTests
    {
        /// <summary>
        /// First throws if the image has no entry of that type.
        /// </summary>
        static DataDirectoryEntry Entry(PeFile f, DataDirectoryType t)
        {
            return f.OptionalHeader.DataDirectories.First(e => e.Type == t);
        }

        [Fact]
        public void OpensPE32Image()
        {
            PeFile f = new PeFile(Files.Data("native32.dll"));
            // Type1 is an image with DOS, PE and optional headers; the object file below is Type2
            // and has no DOS or optional header.
            Assert.Equal(PeFileType.Type1, f.Type);
            Assert.Equal(0x5A4D, f.DOSHeader.e_magic);
            Assert.Equal(MachineType.I386, f.PEHeader.Machine);
            Assert.True((f.PEHeader.Characteristics & ImageCharacteristics.Dll) != 0);
            // 0x10b is the PE32 optional-header magic; the PE32+ test expects 0x20b.
            Assert.Equal(0x10b, f.OptionalHeader.StandardFields.Magic);
            Assert.Equal(0x61e80000ul, f.OptionalHeader.WindowsSpecificFields.ImageBase);
            Assert.Equal(new[] { ".text", ".data", ".rdata", ".eh_fram", ".bss", ".edata", ".idata", ".CRT", ".tls", ".reloc" },
                f.SectionHeaders.Select(s => s.Name).ToArray());
            Assert.Equal(16, f.OptionalHeader.DataDirectories.Count());
            Assert.Equal(0x7000u, (uint)Entry(f, DataDirectoryType.ExportTable).Address);
            Assert.Equal(0x7bu, Entry(f, DataDirectoryType.ExportTable).Size);
            Assert.Equal(0x4048u, (uint)Entry(f, DataDirectoryType.TLSTable).Address);
            Assert.Equal(0x18u, Entry(f, DataDirectoryType.TLSTable).Size);
        }

        [Fact]
        public void OpensPE32PlusImageWithWideFields()
        {
            PeFile f = new PeFile(Files.Data("native64.dll"));
            // In PE32+ ImageBase and the stack and heap sizes are 8 bytes wide, so an ImageBase
            // above 32 bits must come through whole.
            OptionalHeader.WindowsSpecificFieldsHeader w = f.OptionalHeader.WindowsSpecificFields;
            Assert.Equal(MachineType.Amd64, f.PEHeader.Machine);
            Assert.Equal(0x20b, f.OptionalHeader.StandardFields.Magic);
            Assert.Equal(0x1320u, (uint)f.OptionalHeader.StandardFields.AddressOfEntryPoint);
            Assert.Equal(0x338a60000ul, w.ImageBase);
            Assert.Equal(0x200000ul, w.SizeOfStackReserve);
            Assert.Equal(0xd000u, w.SizeOfImage);
            Assert.Equal(Subsystem.WindowsCui, w.Subsystem);
            Assert.Equal(DllCharacteristics.HighEntropyVA | DllCharacteristics.DynamicBase | DllCharacteristics.NxCompat, w.DllCharacteristics);
            Assert.Equal(16u, w.NumberOfRvaAndSizes);
            Assert.Equal(0x2e00u, f.SectionHeaders.Last().PointerToRawData);
        }

        [Fact]
        public void OpensCoffObjectWithoutImageHeaders()
        {
            PeFile f = new PeFile(Files.Data("native32.o"));
            Assert.Equal(PeFileType.Type2, f.Type);
            // An object file starts straight with the COFF file header, so these header properties
            // are null.
            Assert.Null(f.DOSHeader);
            Assert.Null(f.OptionalHeader);
            Assert.Equal(".CRT$XLB", f.SectionHeaders[3].Name);
            Assert.Equal(0x104u, f.SectionHeaders[0].PointerToRawData);
        }

        [Theory]
        [InlineData("native32.dll")]
        [InlineData("native64.dll")]
        [InlineData("native32-signed.dll")]
        [InlineData("native32.o")]
        public void SavesUnchangedFileByteForByte(string name)
        {
            string src = Files.Data(name);
            string dst = Files.Temp();
            // Each sample is opened and saved with no changes; the output must equal the source
            // exactly, with nothing padded or reordered.
            new PeFile(src).Save(dst);
            Assert.Equal(File.ReadAllBytes(src), File.ReadAllBytes(dst));
        }

        [Fact]
        public void HeaderFieldAndSectionByteSurviveSave()
        {
            PeFile f = new PeFile(Files.Data("native32.dll"));
            DOSHeader dos = f.DOSHeader;
            DataDirectoryEntry tls = Entry(f, DataDirectoryType.TLSTable);
            // Edits come in by three routes: header objects, a section write through the virtual
            // stream, and raw writes into the header bytes further down.
            f.PEHeader.TimeDateStamp = new DateTime(2020, 5, 17, 8, 30, 0);
            f.OptionalHeader.WindowsSpecificFields.MajorImageVersion = 0x1234;
            VirtualStream vs = f.SectionHeaders.GetVirtualStream();
            // Address 0x3004 lies four bytes into the second section. After reopening it appears
            // at SectionHeaders[1].Data offset 4 and at raw file offset 0x1a00 + 4.
            vs.Position = 0x3004;
            vs.Write(new byte[] { 0xAB, 0xCD }, 0, 2);

            // The header objects and the headers part of the virtual space are one set of bytes.
            long opt = dos.e_lfanew + 24;
            // The optional header starts after the 4-byte signature and the 20-byte file header.
            // MajorImageVersion sits 44 bytes into it, so the value set through the object is
            // visible in the stream.
            vs.Position = opt + 44;
            Assert.Equal(0x1234, new VirtualReader(vs).ReadUInt16());       // MajorImageVersion
            vs.Position = 0x4E;
            vs.Write(new byte[] { 0x74, 0x48 }, 0, 2);                        // in the DOS stub
            // PE32 data directories start 96 bytes into the optional header, 8 bytes each. Entry 9
            // is TLS, and its Size follows its 4-byte RVA.
            vs.Position = opt + 96 + 9 * 8 + 4;
            new VirtualWriter(vs).Write(0x20u);                               // the TLS entry's Size
            // Raw writes do not replace the header objects: the same DOSHeader and entry instances
            // read the new bytes. The stub starts at 0x40, after the 64-byte DOS header, so 0x4F
            // is Stub[0xF].
            Assert.Same(dos, f.DOSHeader);
            Assert.Equal((byte)'H', dos.Stub[0xF]);
            Assert.Same(tls, Entry(f, DataDirectoryType.TLSTable));
            Assert.Equal(0x20u, tls.Size);
            string dst = Files.Temp();
            f.Save(dst);

            PeFile g = new PeFile(dst);
            Assert.Equal(new DateTime(2020, 5, 17, 8, 30, 0), g.PEHeader.TimeDateStamp);
            Assert.Equal(0x1234, g.OptionalHeader.WindowsSpecificFields.MajorImageVersion);
            Assert.Equal(0x20u, Entry(g, DataDirectoryType.TLSTable).Size);
            Assert.Equal(new byte[] { 0xAB, 0xCD }, g.SectionHeaders[1].Data.Skip(4).Take(2).ToArray());
            byte[] raw = File.ReadAllBytes(dst);
            Assert.Equal(0xAB, raw[0x1a00 + 4]);
            Assert.Equal("tH", Encoding.ASCII.GetString(raw, 0x4E, 2));
        }

        [Fact]
        public void SymbolTableAfterTheSectionsIsPointedAtWhereItMoves()
        {
            // native32.dll given a COFF symbol table after its sections, as a build that keeps
            // symbols has one.
            byte[] raw = File.ReadAllBytes(Files.Data("native32.dll"));
            // Twenty-two distinct bytes, so their exact position in the saved file can be checked.
            byte[] symbols = Enumerable.Range(1, 22).Select(i => (byte)i).ToArray();
            // e_lfanew at 0x3c points to the signature; PointerToSymbolTable is 4 + 8 bytes past
            // it. It is set to the old file end, where the symbols are appended.
            BitConverter.GetBytes(raw.Length).CopyTo(raw, BitConverter.ToInt32(raw, 0x3c) + 12);
            string src = Files.Temp();
            File.WriteAllBytes(src, raw.Concat(symbols).ToArray());
            PeFile f = new PeFile(src);
            // Saves, reopens, and requires both the header pointer and the bytes from that offset
            // to the end to show the symbols.
            Action<uint> saved = at =>
            {
                string dst = Files.Temp();
                f.Save(dst);
                Assert.Equal(at, new PeFile(dst).PEHeader.PointerToSymbolTable);
                Assert.Equal(symbols, File.ReadAllBytes(dst).Skip((int)at).ToArray());
            };
            // A section with raw data at 0x3400 and size 0x200 ends at 0x3600, so the symbol table
            // must move to follow it.
            Section s = new Section(f.SectionHeaders);
            s.VirtualAddress = (Rva)0xc000;
            s.PointerToRawData = 0x3400;
            s.SizeOfRawData = 0x200;
            f.SectionHeaders.Add(s);
            saved(0x3600);
            // With the added section and .reloc both removed, the last raw data ends at 0x3200,
            // and the symbols move down to it.
            f.SectionHeaders.Remove(s);
            f.SectionHeaders.RemoveAt(9);                                     // .reloc, the last
            saved(0x3200);
        }

        [Fact]
        public void AddedSectionIsCountedAndWritten()
        {
            PeFile f = new PeFile(Files.Data("native32.dll"));
            Section s = new Section(f.SectionHeaders);
            s.Name = "newSect";
            s.VirtualAddress = (Rva)0xc000;
            s.VirtualSize = 0x10;
            s.PointerToRawData = 0x3400;
            s.SizeOfRawData = 0x200;
            // Only three bytes are given for 0x200 bytes of raw size. The saved section is
            // zero-filled after them, and the file ends at 0x3400 + 0x200.
            s.Data = new byte[] { 1, 2, 3 };
            f.SectionHeaders.Add(s);
            string dst = Files.Temp();
            f.Save(dst);

            PeFile g = new PeFile(dst);
            // The header's section count follows the list, going from 10 to 11.
            Assert.Equal(11, g.PEHeader.NumberOfSections);
            Assert.Equal("newSect", g.SectionHeaders[10].Name);
            Assert.Equal(new byte[] { 1, 2, 3, 0 }, g.SectionHeaders[10].Data.Take(4).ToArray());
            Assert.Equal(0x3600, new FileInfo(dst).Length);
        }

        [Fact]
        public void VirtualStreamMapsHeadersSectionsAndGaps()
        {
            PeFile f = new PeFile(Files.Data("native32.dll"));
            // Stream positions are RVAs. Headers map from 0 up to the first section, each section
            // maps from its VirtualAddress, and gaps read as zeros.
            VirtualStream vs = f.SectionHeaders.GetVirtualStream();
            VirtualReader r = new VirtualReader(vs);
            Assert.Equal(0x5A4D, r.ReadUInt16());                 // headers below the first section
            vs.Position = 0x2404;                                 // .text ends at 0x2404: a gap follows
            Assert.Equal(0u, r.ReadUInt32());
            vs.Position = 0x7046;
            Assert.Equal("native32.dll", r.ReadZeroTerminatedString());
            vs.Position = 0x6000;                                 // .bss has no raw data
            // .bss has no bytes in the file, so a write there throws IOException.
            Assert.Throws<IOException>(() => vs.WriteByte(1));
            // Length ends at .reloc's virtual end, 0xb000 + 0x1dc.
            Assert.Equal(0xb1dcL, vs.Length);

            // Growing to 0xc100 extends the last section. VirtualSize becomes 0xc100 - 0xb000 =
            // 0x1100, SizeOfRawData rounds up to 0x1200, and SizeOfImage rounds up to 0xd000.
            vs.SetLength(0xc100);                                 // grows .reloc
            Section reloc = f.SectionHeaders.Last();
            Assert.Equal(0x1100u, reloc.VirtualSize);
            Assert.Equal(0x1200u, reloc.SizeOfRawData);
            Assert.Equal(0xd000u, f.OptionalHeader.WindowsSpecificFields.SizeOfImage);
            // 0xc0ff is offset 0x10ff in .reloc, inside the grown part, and the byte written there
            // must survive the save.
            vs.Position = 0xc0ff;
            vs.WriteByte(0x5A);
            string dst = Files.Temp();
            f.Save(dst);
            Assert.Equal(0x5A, new PeFile(dst).SectionHeaders.Last().Data[0x10ff]);
        }

        [Fact]
        public void RefusesFilesThatAreNotPE()
        {
            // Three kinds of non-PE input are tried: plain text; an MZ header whose e_lfanew of
            // 0x40 points at zeros instead of a PE signature; and three bytes starting with the
            // I386 machine value but too short for a COFF header.
            string txt = Files.Temp();
            File.WriteAllText(txt, "just some text, not a PE file at all");
            Assert.Throws<BadImageFormatException>(() => new PeFile(txt));
            byte[] mz = new byte[0x80];
            mz[0] = 0x4D; mz[1] = 0x5A; mz[0x3C] = 0x40;
            File.WriteAllBytes(txt, mz);
            Assert.Throws<BadImageFormatException>(() => new PeFile(txt));
            File.WriteAllBytes(txt, new byte[] { 0x4C, 0x01, 0x01 });
            Assert.Throws<BadImageFormatException>(() => new PeFile(txt));
        }
    }
}
