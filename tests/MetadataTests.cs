/*
 * Reads the metadata of the build containing Sample and checks streams, tables, coded tokens,
 * heaps and method bodies against what was compiled from it. It then edits heap values and table
 * cells and checks that they survive saving, and that an unchanged directory saves byte for byte.
 * Clr, Tables, Name and Row are shared with the tables-editor tests: Clr loads the CLR header
 * directory, Tables picks the #~ heap, and Row finds a row by its name column.
 */
using System;
using System.IO;
using System.Linq;
using NetPE.Core;
using NetPE.Core.DataDirectories;
using NetPE.Core.Metadata;
using NetPE.Core.Metadata.Heaps;
using NetPE.Core.Metadata.Methods;
using NetPE.Core.Metadata.Tables;
using NetPE.Core.Pe;
using NetPE.Disasm.CIL;
using Xunit;

namespace NetPE.Tests
{
    /// <summary>
    /// A method of the tests' own source with a try/catch, disassembled from this build's DLL.
    /// </summary>
    public static class Sample
    {
        /// <summary>
        /// This is the only method here with one catch clause. The tests look it up by the name
        /// Guarded, and look up FormatException by name as a TypeRef, so renaming either breaks
        /// them.
        /// </summary>
        public static int Guarded(string s)
        {
            try
            {
                return int.Parse(s);
            }
            catch (FormatException)
            {
                return -1;
            }
        }
    }

    public class MetadataTests
    {
        internal static CLRDirectory Clr(PeFile f)
        {
            return DirectoryTests.Load<CLRDirectory>(f, DataDirectoryType.CLRRuntimeHeader);
        }

        internal static TablesHeap Tables(CLRDirectory clr)
        {
            // Takes the first stream of Tables type; if that stream's heap is of another class,
            // the as-cast yields null.
            return clr.Metadata.First(s => s.Type == MetadataStreamType.Tables).Heap as TablesHeap;
        }

        internal static string Name(MetadataRow row, int col)
        {
            // The cell must hold a StringToken or the cast throws. The text is read from the heap
            // that the token belongs to.
            StringToken t = (StringToken)row[col];
            return ((StringsHeap)t.Container).GetValue(t);
        }

        internal static MetadataRow Row(TablesHeap h, TableType table, string name)
        {
            // MethodDef keeps its name in column 3, after RVA, implementation flags and Flags;
            // TypeDef and MemberRef keep it in column 1. First throws when no row has the name, so
            // a missing name fails the test rather than returning null.
            int col = table == TableType.MethodDef ? 3 : 1;
            return h[table].Rows.First(r => Name(r, col) == name);
        }

        [Fact]
        public void ReadsStreamsTablesAndTokens()
        {
            CLRDirectory clr = Clr(new PeFile(Files.Managed));
            Assert.Equal(CLRDirectory.RuntimeFlags.ILOnly, clr.Flags & CLRDirectory.RuntimeFlags.ILOnly);
            Assert.Equal("v4.0.30319", clr.Metadata.Version);
            Assert.Equal(new[] { "#~", "#Strings", "#US", "#GUID", "#Blob" }, clr.Metadata.Select(s => s.Name).ToArray());
            TablesHeap h = Tables(clr);
            // Column 2 of TypeDef is the namespace.
            Assert.Equal("NetPE.Tests", Name(Row(h, TableType.TypeDef, "Sample"), 2));
            Assert.Equal(typeof(StringToken), h[TableType.TypeDef].Columns[1].Type);
            Assert.Equal(typeof(MetadataToken), h[TableType.MemberRef].Columns[0].Type);

            // MemberRef column 0 is a coded parent index, decoded here into a full token. Its row
            // index is 1-based, hence the -1 when indexing Rows.
            MetadataToken parent = (MetadataToken)Row(h, TableType.MemberRef, "Parse")[0];
            Assert.Equal(MetadataTokenType.TypeRef, parent.Type);
            Assert.Equal("Int32", Name(h[TableType.TypeRef].Rows[(int)parent.Index - 1], 1));
            // The Module row's third column is a GUID heap token. The value read must equal the
            // runtime's module version id for this very assembly.
            Guid mvid = ((GUIDHeap)((GUIDToken)h[TableType.Module].Rows[0][2]).Container).GetValue((GUIDToken)h[TableType.Module].Rows[0][2]);
            Assert.Equal(typeof(Sample).Module.ModuleVersionId, mvid);
        }

        [Fact]
        public void DisassemblesTryCatchBody()
        {
            TablesHeap h = Tables(Clr(new PeFile(Files.Managed)));
            // ManagedMethodBody reads the body at the row's RVA into Codes and DataSections.
            // Single().Single() requires exactly one data section holding exactly one clause.
            ManagedMethodBody body = new ManagedMethodBody(Row(h, TableType.MethodDef, "Guarded"));
            InstructionCollection insts = Disassembler.Disassemble(body.Codes);
            ExceptionClause c = body.DataSections.Single().Single();
            Assert.Equal(ExceptionClauseFlags.Exception, c.Flags);
            MetadataToken caught = c.ClassToken.Token;
            Assert.Equal(MetadataTokenType.TypeRef, caught.Type);
            Assert.Equal("FormatException", Name(h[TableType.TypeRef].Rows[(int)caught.Index - 1], 1));

            // The try block is every instruction whose ComputeOffset lies in [TryOffset, TryOffset
            // + TryLength). nops are dropped so the check holds whether or not the compiler
            // emitted them.
            string[] tryBlock = insts.Where(i => insts.ComputeOffset(i) >= c.TryOffset && insts.ComputeOffset(i) < c.TryOffset + c.TryLength)
                .Select(i => i.OpCode.ToString()).ToArray();
            Assert.Equal(new[] { "ldarg.0", "call", "stloc.0", "leave.s" }, tryBlock.Where(n => n != "nop").ToArray());
            // The handler begins with pop, which discards the caught exception object, and it
            // begins exactly where the try block ends.
            Instruction handler = insts.First(i => insts.ComputeOffset(i) == c.HandlerOffset);
            Assert.Equal("pop", handler.OpCode.ToString());
            Assert.Equal(c.TryOffset + c.TryLength, c.HandlerOffset);
            Assert.Equal("leave.s", insts.Last(i => insts.ComputeOffset(i) < c.HandlerOffset + c.HandlerLength).OpCode.ToString());
        }

        [Fact]
        public void StringAndCellEditsSurviveSave()
        {
            PeFile f = new PeFile(Files.Managed);
            CLRDirectory clr = Clr(f);
            TablesHeap h = Tables(clr);
            // The type is renamed by setting the value its #Strings token refers to; the TypeDef
            // row itself is not touched.
            StringToken name = (StringToken)Row(h, TableType.TypeDef, "Sample")[1];
            ((StringsHeap)name.Container).SetValue(name, "Renamed1");
            MetadataRow guarded = Row(h, TableType.MethodDef, "Guarded");
            // Column 2 of MethodDef is Flags. The bit is OR-ed in and the result is cast back to
            // ushort so the cell keeps its type.
            guarded[2] = (ushort)((ushort)guarded[2] | 0x20);                         // Final
            // The directory is written into the in-memory image first. The check then runs on a
            // fresh reading of that image and again on the saved file after reopening.
            clr.Save(new VirtualWriter(f.SectionHeaders.GetVirtualStream()));
            Action<CLRDirectory> check = d =>
            {
                TablesHeap t = Tables(d);
                Assert.NotNull(Row(t, TableType.TypeDef, "Renamed1"));
                Assert.Equal(0x20, (ushort)Row(t, TableType.MethodDef, "Guarded")[2] & 0x20);
            };
            check(Clr(f));
            string dst = Files.Temp();
            f.Save(dst);
            check(Clr(new PeFile(dst)));
            // Every stream's length must stay a multiple of four even after a name grew.
            Assert.All(Clr(new PeFile(dst)).Metadata, x => Assert.Equal(0, x.Length % 4));      // ECMA-335 II.24.2.2
        }

        [Fact]
        public void UnchangedMetadataSavesByteForByte()
        {
            PeFile f = new PeFile(Files.Managed);
            CLRDirectory clr = Clr(f);
            // Parsing the heap here means Save re-serialises every row, so the byte-for-byte check
            // also covers the table encoding.
            Tables(clr);                                                         // rows read and written back
            // The size computed from the unchanged objects must equal the size recorded in the
            // data directory entry.
            Assert.Equal(clr.GetTotalSize(), f.OptionalHeader.DataDirectories.First(e => e.Type == DataDirectoryType.CLRRuntimeHeader).TotalSize);
            clr.Save(new VirtualWriter(f.SectionHeaders.GetVirtualStream()));
            string dst = Files.Temp();
            f.Save(dst);
            Assert.Equal(File.ReadAllBytes(Files.Managed), File.ReadAllBytes(dst));
        }

        [Fact]
        public void IndexWidthsFollowHeapSizes()
        {
            CLRDirectory clr = Clr(new PeFile(Files.Managed));
            TablesHeap h = Tables(clr);
            MetadataStream tables = clr.Metadata.First(s => s.Type == MetadataStreamType.Tables);
            long before = tables.Length;
            // Bits 0x01, 0x02 and 0x04 widen String, GUID and Blob indexes, so every row that
            // holds one grows.
            h.HeapSizes = 0x07;                                                  // every heap index 4 bytes
            clr.GetTotalSize();                                                  // writes the rows into the stream
            Assert.True(tables.Length > before);
            // Reassigning the name makes Heap return a new TablesHeap parsed from the rewritten
            // bytes, as NotSame confirms. The widened indexes must still decode names and coded
            // tokens.
            tables.Name = "#~";                                                  // the heap is read again
            TablesHeap again = (TablesHeap)tables.Heap;
            Assert.NotSame(h, again);
            Assert.Equal(0x07, again.HeapSizes);
            Assert.NotNull(Row(again, TableType.MethodDef, "Guarded"));
            Assert.Equal(MetadataTokenType.TypeRef, ((MetadataToken)Row(again, TableType.MemberRef, "Parse")[0]).Type);
        }

        [Fact]
        public void CodedIndexRefusesATableItCannotName()
        {
            PeFile f = new PeFile(Files.Managed);
            CLRDirectory clr = Clr(f);
            // Field is not a table that MemberRef's parent coded index can encode, so Save throws
            // instead of writing the cell.
            Row(Tables(clr), TableType.MemberRef, "Parse")[0] = new MetadataToken(MetadataTokenType.Field, 1);
            Assert.Throws<InvalidOperationException>(() => clr.Save(new VirtualWriter(f.SectionHeaders.GetVirtualStream())));
        }

        [Fact]
        public void HeapValuesAppendWithTheirEncodings()
        {
            CLRDirectory clr = Clr(new PeFile(Files.Managed));
            USHeap us = (USHeap)clr.Metadata.First(s => s.Type == MetadataStreamType.US).Heap;
            // Index 0 resolves to a token for a new value. After SetValue the stream's last byte
            // is the string's flag, so the string is written at the end of #US.
            USToken ut = us.Resolve(new MetadataToken(MetadataTokenType.String, 0));
            us.SetValue(ut, "caf\u00e9");
            Assert.Equal("caf\u00e9", us.GetValue(ut));
            MetadataStream usStream = clr.Metadata.First(s => s.Type == MetadataStreamType.US);
            // A user string ends with one flag byte. é is outside ASCII, so that byte is 1.
            Assert.Equal(1, usStream.GetBuffer()[usStream.Length - 1]);         // the non-ASCII flag

            BlobHeap blobs = (BlobHeap)clr.Metadata.First(s => s.Type == MetadataStreamType.Blob).Heap;
            BlobToken bt = blobs.Resolve(new MetadataToken(MetadataTokenType.Empty, 0));
            // 300 is 0x012C, too big for a one-byte length. It is stored as the two-byte form
            // 0x812C, so the byte at the token's index is 0x81.
            blobs.SetValue(bt, new byte[300]);
            Assert.Equal(300, blobs.GetValue(bt).Length);
            MetadataStream blobStream = clr.Metadata.First(s => s.Type == MetadataStreamType.Blob);
            Assert.Equal(0x81, blobStream.GetBuffer()[bt.Token.Index]);           // 300 as a 2-byte count

            GUIDHeap guids = (GUIDHeap)clr.Metadata.First(s => s.Type == MetadataStreamType.GUID).Heap;
            GUIDToken gt = guids.Resolve(new MetadataToken(MetadataTokenType.Empty, 0));
            Guid g = Guid.NewGuid();
            guids.SetValue(gt, g);
            // GUID indexes are 1-based and count 16-byte entries. Landing at 2 means the appended
            // GUID follows the one GUID already present.
            Assert.Equal(2u, gt.Token.Index);
            Assert.Equal(g, guids.GetValue(gt));
            // Index 9 points past the heap's end, so reading it runs out of data.
            Assert.Throws<EndOfStreamException>(() => guids.GetValue(guids.Resolve(new MetadataToken(MetadataTokenType.Empty, 9))));
        }

        [Fact]
        public void NativeBodyRunsToTheNextBody()
        {
            TablesHeap h = Tables(Clr(new PeFile(Files.Managed)));
            MetadataRow row = Row(h, TableType.MethodDef, "Guarded");
            uint start = (Rva)row[0];
            // The smallest MethodDef RVA above this one bounds the body. Min throws on an empty
            // sequence, so this needs Guarded not to be the body with the highest RVA.
            uint next = h[TableType.MethodDef].Rows.Select(r => (uint)(Rva)r[0]).Where(v => v > start).Min();
            // A NativeMethodBody has no header to give its size, so its Codes run from its RVA up
            // to the next method body.
            Assert.Equal(next - start, (uint)new NativeMethodBody(row).Codes.Length);
        }
    }
}
