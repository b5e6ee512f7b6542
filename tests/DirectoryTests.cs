/*
 * xUnit tests for the data directories of sample files. Load finds a directory entry, builds its
 * class and reads it through a virtual view of the sections. RoundTrip edits one value, writes the
 * directory back into the section data, and checks it twice: once from the same in-memory file and
 * once from a copy saved to a temporary path. Most tests first assert parsed values and then
 * round-trip one or two edits on another file. The theory checks that saving unchanged directories
 * reproduces the file byte for byte, and the last test checks which entries are refused.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using NetPE.Core;
using NetPE.Core.DataDirectories;
using NetPE.Core.Pe;
using NetPE.Core.Relocs;
using Xunit;

namespace NetPE.Tests
{
    public class DirectoryTests
    {
        // The way DirectoryLocationEditor loads a directory.
        internal static T Load<T>(PeFile f, DataDirectoryType type) where T : DataDirectory
        {
            // First throws if the optional header has no entry of that type.
            DataDirectoryEntry e = f.OptionalHeader.DataDirectories.First(x => x.Type == type);
            // Reload runs before GetComponent. The last test shows Reload throwing for entries
            // with no known class or no location.
            e.Reload();
            T dd = e.GetComponent() as T;
            // Reads by RVA through the sections' virtual stream rather than by file offset.
            dd.Load(new VirtualReader(f.SectionHeaders.GetVirtualStream()));
            return dd;
        }

        // Edits one value, saves the directory, and checks it after a reload and in a saved file.
        static void RoundTrip<T>(string path, DataDirectoryType type, Action<T> edit, Action<T> check) where T : DataDirectory
        {
            PeFile f = new PeFile(path);
            T dd = Load<T>(f, type);
            edit(dd);
            // Writing through the virtual stream puts the edit into the sections. The first check
            // reads it back from there, and the second expects to find it in the saved file.
            dd.Save(new VirtualWriter(f.SectionHeaders.GetVirtualStream()));
            check(Load<T>(f, type));
            string dst = Files.Temp();
            f.Save(dst);
            // A fresh PeFile built from the saved path shows that the edit survived writing to
            // disk, not only to memory.
            check(Load<T>(new PeFile(dst), type));
        }

        [Fact]
        public void ExportsWithNamesOrdinalsAndForwarder()
        {
            ExportDirectory ex = Load<ExportDirectory>(new PeFile(Files.Data("native32.dll")), DataDirectoryType.ExportTable);
            Assert.Equal("native32.dll", ex.Name);
            // Each export is shown as name:ordinal:address:forwarder; the forwarder part is empty
            // for exports that are not forwarded.
            Assert.Equal(new[] { "add:1:000014c3:", "counter:2:00003008:", "ticks:3:0000705f:kernel32.GetTickCount" },
                ex.Exports.Select(e => e.Name + ":" + e.Ordinal + ":" + e.Address + ":" + e.Forwarder).ToArray());
            Assert.Equal(0x7bu, ex.GetDirectorySize());
            ex.Exports[0].Name = "";
            // With an empty name, the export is listed by its ordinal instead.
            Assert.Equal(new[] { "1", "counter", "ticks" }, ex.Exports.Select(e => e.ToString()));   // as the list shows them
            RoundTrip<ExportDirectory>(Files.Data("native64.dll"), DataDirectoryType.ExportTable,
                d => { d.Exports[0].Name = "sub"; d.Exports[1].Address = (Rva)0x3020; },
                d => { Assert.Equal("sub", d.Exports[0].Name); Assert.Equal(0x3020u, (uint)d.Exports[1].Address); });
        }

        [Fact]
        public void ImportsByNameWithHintsInPE32AndPE32Plus()
        {
            ImportDirectory im = Load<ImportDirectory>(new PeFile(Files.Managed), DataDirectoryType.ImportTable);
            Assert.Equal("mscoree.dll", im.Single().ToString());
            Assert.Equal("_CorDllMain", im[0].Functions.Single().Name);
            ImportDirectory im64 = Load<ImportDirectory>(new PeFile(Files.Data("native64.dll")), DataDirectoryType.ImportTable);
            Assert.Equal("KERNEL32.dll", im64[0].Name);
            Assert.Contains(im64[0].Functions, f => f.Name == "TlsGetValue");
            RoundTrip<ImportDirectory>(Files.Data("native32.dll"), DataDirectoryType.ImportTable,
                d => { d[0].Functions[2].Hint = 0x1234; d[0].TimeDateStamp = 5; },
                d => { Assert.Equal(0x1234, d[0].Functions[2].Hint); Assert.Equal("FreeLibrary", d[0].Functions[2].Name); Assert.Equal(5u, d[0].TimeDateStamp); });
        }

        [Fact]
        public void ResourceTreeDownToTheVersionData()
        {
            ResourceDirectory rd = Load<ResourceDirectory>(new PeFile(Files.Managed), DataDirectoryType.Resource);
            ResourceDirectory.ResourceEntry type = rd.Single();
            Assert.Equal(16u, type.ID);                                         // RT_VERSION
            ResourceDirectory.ResourceEntry leaf = type.Entries.Single().Entries.Single();
            Assert.Empty(leaf.Entries);
            // The 30 bytes at offset 6 are 15 UTF-16 characters. The 6 bytes before them are the
            // three 16-bit length and type fields that open a version resource.
            Assert.Equal("VS_VERSION_INFO", Encoding.Unicode.GetString(leaf.Data, 6, 30));
            // Writing 'X' at byte 6 replaces the first character of that key, so the check covers
            // the raw data bytes as well as the entry's fields.
            RoundTrip<ResourceDirectory>(Files.Managed, DataDirectoryType.Resource,
                d => { d.Single().Entries[0].Entries[0].CodePage = 1252; d.Single().Entries[0].Entries[0].Data[6] = (byte)'X'; },
                d => { Assert.Equal(1252u, d.Single().Entries[0].Entries[0].CodePage); Assert.Equal((byte)'X', d.Single().Entries[0].Entries[0].Data[6]); });
        }

        [Fact]
        public void RelocationBlocksAndEntries()
        {
            PeFile f = new PeFile(Files.Managed);
            RelocationDirectory rel = Load<RelocationDirectory>(f, DataDirectoryType.BaseReloc);
            RelocationDirectory.RelocationBlock b = rel.Single();
            uint entry = f.OptionalHeader.StandardFields.AddressOfEntryPoint + 2;     // the jmp's operand
            // For example, an entry point at 0x2380 puts the operand at 0x2382, which gives page
            // 0x2000 and offset 0x382.
            Assert.Equal(entry & ~0xfffu, (uint)b.PageRva);
            Assert.Equal(RelocationType.HighLow, b.Entries[0].Type);
            Assert.Equal(entry & 0xfff, b.Entries[0].Offset);
            // The entry prints as its offset in four lower-case hex digits.
            Assert.Equal((entry & 0xfff).ToString("x4"), b.Entries[0].ToString());
            // 12 bytes is an 8-byte block header plus one 2-byte entry, padded to a multiple of
            // four.
            Assert.Equal(12u, rel.GetDirectorySize());
            RoundTrip<RelocationDirectory>(Files.Data("native64.dll"), DataDirectoryType.BaseReloc,
                d => d[1].Entries[1].Offset = 0x123,
                d => { Assert.Equal(0x123, d[1].Entries[1].Offset); Assert.Equal(RelocationType.Dir64, d[1].Entries[1].Type); });
        }

        [Fact]
        public void DebugEntriesWithTheirData()
        {
            DebugDirectory dbg = Load<DebugDirectory>(new PeFile(Files.Managed), DataDirectoryType.DebugData);
            Assert.Equal(DebugType.CodeView, dbg.Entries[0].Type);
            Assert.Equal("RSDS", Encoding.ASCII.GetString(dbg.Entries[0].Data, 0, 4));
            // dbg was loaded from a separate PeFile, so its Data still holds the original byte,
            // and XOR-ing that byte again gives the expected edited value.
            RoundTrip<DebugDirectory>(Files.Managed, DataDirectoryType.DebugData,
                d => { d.Entries[0].MajorVersion = 7; d.Entries[0].Data[4] ^= 0xff; },
                d => { Assert.Equal(7, d.Entries[0].MajorVersion); Assert.Equal(dbg.Entries[0].Data[4] ^ 0xff, d.Entries[0].Data[4]); });
        }

        [Fact]
        public void TlsFieldsAndCallbacksIn4And8Bytes()
        {
            TLSDirectory t = Load<TLSDirectory>(new PeFile(Files.Data("native32.dll")), DataDirectoryType.TLSTable);
            Assert.Equal(0x61e8a000ul, t.StartAddressOfRawData);
            Assert.Equal(0x61e86044ul, t.AddressOfIndex);
            Assert.Equal(new ulong[] { 0x61e814b0, 0x61e815e0, 0x61e81590 }, t.Callbacks.ToArray());
            // 24 is the six 4-byte fields of a 32-bit TLS directory; 16 is the three 4-byte
            // callbacks plus the zero entry that ends the list.
            Assert.Equal(24u + 16, t.GetTotalSize());
            // After the edit there must still be three callbacks, and for the first callback only
            // its bits above the low 16 are compared.
            RoundTrip<TLSDirectory>(Files.Data("native64.dll"), DataDirectoryType.TLSTable,
                d => { d.SizeOfZeroFill = 0x40; d.Callbacks[0] += 0x10; },
                d => { Assert.Equal(0x40u, d.SizeOfZeroFill); Assert.Equal(3, d.Callbacks.Count); Assert.Equal(0x338a6u, d.Callbacks[0] >> 16); });
        }

        [Fact]
        public void CertificateTableAtItsFileOffset()
        {
            PeFile f = new PeFile(Files.Data("native32-signed.dll"));
            // Certificates are read at a file offset, not through the sections, so this test does
            // not use Load.
            CertificateDirectory.CertificateEntry c = f.Certificates.Single();
            Assert.Equal(CertificateType.PkcsSignedData, c.CertificateType);
            Assert.Equal(0x200, c.Revision);
            SignedData sd = c.LoadCertificate();
            Assert.Equal(1u, sd.SignerCount);
            sd.SignerCount = 0;
            byte[] n;
            // Re-encodes the signed data with no signer; these bytes replace the certificate's
            // data before the file is saved.
            sd.Save(out n);
            c.CertificateData = n;
            string dst = Files.Temp();
            f.Save(dst);

            PeFile g = new PeFile(dst);
            Assert.Equal(0u, g.Certificates.Single().LoadCertificate().SignerCount);
            DataDirectoryEntry e = g.OptionalHeader.DataDirectories.First(x => x.Type == DataDirectoryType.Certificate);
            // The certificate entry holds a file offset, so it is compared as a plain number.
            Assert.Equal(0x3400u, (uint)e.Address);
            // The size is the 8-byte certificate header plus the data, rounded up to a multiple of
            // 8. For n.Length 1001, (8 + 1001 + 7) / 8 * 8 = 1016.
            Assert.Equal((uint)(8 + n.Length + 7) / 8 * 8, e.Size);
            // The file must end right after the certificate table, so the table is the last thing
            // written.
            Assert.Equal(0x3400 + e.Size, new FileInfo(dst).Length);
        }

        [Theory]
        [InlineData(null, new[] { DataDirectoryType.ImportTable, DataDirectoryType.Resource, DataDirectoryType.BaseReloc, DataDirectoryType.DebugData })]
        [InlineData("native32.dll", new[] { DataDirectoryType.ExportTable, DataDirectoryType.ImportTable, DataDirectoryType.BaseReloc, DataDirectoryType.TLSTable })]
        [InlineData("native64.dll", new[] { DataDirectoryType.ExportTable, DataDirectoryType.ImportTable, DataDirectoryType.BaseReloc, DataDirectoryType.TLSTable })]
        public void DirectoriesSavedUnchangedChangeNoByte(string name, DataDirectoryType[] types)
        {
            // A null name selects Files.Managed.
            string src = name == null ? Files.Managed : Files.Data(name);
            PeFile f = new PeFile(src);
            foreach (DataDirectoryType t in types)
            {
                DataDirectory dd = Load<DataDirectory>(f, t);
                // Before anything is saved, the directory's computed size must equal the size the
                // entry records.
                Assert.Equal(dd.GetTotalSize(), f.OptionalHeader.DataDirectories.First(x => x.Type == t).TotalSize);
                dd.Save(new VirtualWriter(f.SectionHeaders.GetVirtualStream()));
            }
            string dst = Files.Temp();
            f.Save(dst);
            // Saving directories that were not edited must leave every byte as it was.
            Assert.Equal(File.ReadAllBytes(src), File.ReadAllBytes(dst));
        }

        [Fact]
        public void EntriesWithNoClassOrNoLocationAreRefused()
        {
            PeFile f = new PeFile(Files.Data("native64.dll"));
            DataDirectoryEntry pdata = f.OptionalHeader.DataDirectories.First(x => x.Type == DataDirectoryType.Exception);
            // The Exception entry has no directory class here, so Reload throws
            // NotSupportedException.
            Assert.Throws<NotSupportedException>(() => pdata.Reload());
            DataDirectoryEntry empty = f.OptionalHeader.DataDirectories.First(x => x.Type == DataDirectoryType.Resource);
            // The test expects the Resource entry of this file to have no location, which Reload
            // refuses with InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => empty.Reload());
            // Giving the entry an address and a size is not enough, because the test expects this
            // location to be refused as well.
            empty.Address = (Rva)0x7fff0000;
            empty.Size = 0x10;
            Assert.Throws<InvalidOperationException>(() => empty.Reload());
        }
    }
}
