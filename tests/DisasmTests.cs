/*
 * Round-trips CIL and x86 machine code through the disassemblers and the CIL assembler. It checks
 * listing text, encoded bytes, opcode table entries, metadata token splitting, and how truncated
 * or undecodable input is handled. Every input is built from a hex string by Hex, so the expected
 * encodings can be read straight off the assertions.
 */
using System;
using System.IO;
using System.Linq;
using NetPE.Core.Metadata;
using NetPE.Disasm.CIL;
using Xunit;
using X86 = NetPE.Disasm.x86;

namespace NetPE.Tests
{
    public class DisasmTests
    {
        /// <summary>
        /// Spaces are stripped, then each two-character slice is parsed in base 16. Because Length
        /// / 2 rounds down, a trailing odd character is dropped.
        /// </summary>
        static byte[] Hex(string s)
        {
            s = s.Replace(" ", "");
            return Enumerable.Range(0, s.Length / 2).Select(i => Convert.ToByte(s.Substring(i * 2, 2), 16)).ToArray();
        }

        // ldstr, call, a backward br.s, ldc.i4.0, a switch with three targets, nop, ceq, pop, nop, ret
        const string Body = "72 01 00 00 70 28 05 00 00 0A 2B F4 16 45 03 00 00 00 00 00 00 00 01 00 00 00 04 00 00 00 00 FE 01 26 00 2A";

        [Fact]
        public void DisassemblesCilBodyAndAssemblesItBack()
        {
            InstructionCollection insts = Disassembler.Disassemble(Hex(Body));
            // Each line joins the offset label, the opcode name and, only when present, the
            // operand. An operand-less instruction therefore has no trailing space here, unlike
            // the second check below.
            string[] lines = insts.Select(i => i.GetOffsetString() + " " + i.OpCode + (i.Operand != null ? " " + i.Operand : "")).ToArray();
            // br.s at 0x0A has operand F4 (-12), counted from its end at 0x0C, which gives L_0000.
            // The switch at 0x0D takes 1 opcode byte, a 4-byte count and three 4-byte offsets, so
            // it ends at 0x1E; its offsets 0, 1 and 4 land on L_001E, L_001F and L_0022.
            Assert.Equal(new[] {
                "L_0000 ldstr [0x70000001]", "L_0005 call [0x0A000005]", "L_000A br.s L_0000", "L_000C ldc.i4.0",
                "L_000D switch L_001E, L_001F, L_0022", "L_001E nop", "L_001F ceq", "L_0021 pop", "L_0022 nop", "L_0023 ret" }, lines);
            // Reassembling the untouched collection must give back exactly the input bytes, so
            // short branch forms and switch offsets must be kept as read.
            Assert.Equal(Hex(Body), Assembler.Assemble(insts));
            // Two switches, the first with no targets.
            insts = Disassembler.Disassemble(Hex("45 00 00 00 00 45 01 00 00 00 00 00 00 00 2A"));
            // Here the operand is appended unconditionally, hence the trailing spaces. The empty
            // switch is five bytes long. The second switch ends at 0x0E, so its single zero offset
            // names L_000E.
            Assert.Equal(new[] { "switch ", "switch L_000E", "ret " }, insts.Select(i => i.OpCode + " " + i.Operand).ToArray());
        }

        [Fact]
        public void AssemblesInstructionsBuiltWithCilWorker()
        {
            // ret and pop are created before they are placed, so the switch and the branches can
            // name them as targets. The assembler must work out their offsets from their positions
            // in the list.
            InstructionCollection insts = new InstructionCollection();
            CilWorker w = insts.CreateWorker();
            Instruction ret = w.Create(OpCodes.Opcodes[0x2A]);
            Instruction pop = w.Create(OpCodes.Opcodes[0x26]);
            insts.Add(w.Create(OpCodes.Opcodes[0x02]));                                        // ldarg.0
            insts.Add(w.Create(OpCodes.Opcodes[0x45], new Instruction[] { ret, pop }));          // switch
            insts.Add(w.Create(OpCodes.Opcodes[0x38], ret));                                     // br (long, forward)
            insts.Add(pop);
            insts.Add(w.Create(OpCodes.Opcodes[0x20], 0x11223344u));                             // ldc.i4
            insts.Add(w.Create(OpCodes.Opcodes[0x28], new MetadataToken(MetadataTokenType.Method, 3))); // call
            insts.Add(w.Create(OpCodes.Opcodes[0x2B], pop));                                     // br.s (backward)
            insts.Add(w.Create(OpCodes.Opcodes[0xFE09], (ushort)1));                             // ldarg 1
            insts.Add(ret);
            // Offsets: ldarg.0 at 0, switch from 1 ending at 0x0E, br ending at 0x13, pop at 0x13,
            // ldc.i4 from 0x14, call from 0x19, br.s from 0x1E, ldarg from 0x20, ret at 0x24. So
            // the switch targets are 0x24-0x0E=0x16 and 0x13-0x0E=5, br jumps 0x11, and br.s jumps
            // 0x13-0x20=-13 (F3). Immediates and the 06000003 token are little-endian.
            Assert.Equal(Hex("02 45 02 00 00 00 16 00 00 00 05 00 00 00 38 11 00 00 00 26 20 44 33 22 11 28 03 00 00 06 2B F3 FE 09 01 00 2A"),
                Assembler.Assemble(insts));
        }

        [Fact]
        public void OpcodeTableHoldsOneAndTwoByteCodesWithOperandKinds()
        {
            // Two-byte opcodes are keyed by their full 0xFE-prefixed value, so the bare prefix
            // 0xFE is not an entry of its own.
            Assert.Equal("ceq", OpCodes.Opcodes[0xFE01].ToString());
            Assert.Equal(OperandType.ShortInlineI, OpCodes.Opcodes[0x1F].OperandType);       // ldc.i4.s
            Assert.Equal(OperandType.ShortInlineParam, OpCodes.Opcodes[0x0E].OperandType);   // ldarg.s
            Assert.Equal(OperandType.ShortInlineVar, OpCodes.Opcodes[0x11].OperandType);     // ldloc.s
            Assert.Equal(OperandType.InlineParam, OpCodes.Opcodes[0xFE0B].OperandType);      // starg
            Assert.Equal(OperandType.InlineTok, OpCodes.Opcodes[0xD0].OperandType);          // ldtoken
            Assert.False(OpCodes.Opcodes.ContainsKey(0xFE));
        }

        [Fact]
        public void TokensSplitIntoTypeAndIndex()
        {
            // The top byte selects the table (0x0A, MemberRef) and the low three bytes hold the
            // row index. Setting Type and Index recombines them: TypeRef (0x01) with index 7 gives
            // 0x01000007.
            MetadataToken t = new MetadataToken(0x0A000012);
            Assert.Equal(MetadataTokenType.MemberRef, t.Type);
            Assert.Equal(0x12u, t.Index);
            t.Type = MetadataTokenType.TypeRef;
            t.Index = 7;
            Assert.Equal(0x01000007u, t.Value);
        }

        [Fact]
        public void SwitchCountBeyondTheCodeIsRefused()
        {
            // The little-endian count FF FF 00 00 asks for 65535 four-byte targets, but only four
            // bytes follow, so reading runs past the end.
            Assert.Throws<EndOfStreamException>(() => Disassembler.Disassemble(Hex("45 FF FF 00 00 00 00 00 00")));
        }

        [Fact]
        public void DisassemblesX86WithAbsoluteCallTarget()
        {
            // The relative call at offset 6 is five bytes long with displacement 0, so its target
            // is the next address, 0x0B, printed as an absolute value. The lengths 1+2+3+5+1 add
            // up to the 12 input bytes.
            X86.InstructionCollection insts = X86.Disassembler.Disassemble(Hex("55 8B EC 83 EC 08 E8 00 00 00 00 C3"));
            Assert.Equal(new[] { "push ebp", "mov ebp,esp", "sub esp,8", "call 0x0000000B", "ret" },
                insts.Select(i => i.Mnemonic + (i.Operand1 != null ? " " + i.Operand1 : "") + (i.Operand2 != null ? "," + i.Operand2 : "")).ToArray());
            Assert.Equal(new uint[] { 1, 2, 3, 5, 1 }, insts.Select(i => i.Length).ToArray());
            Assert.Null(insts[4].Operand1);
        }

        [Fact]
        public void UndecodableX86ByteAdvancesByOne()
        {
            // The final 0F begins a two-byte opcode with nothing after it. It becomes a one-byte
            // db entry at offset 3 that holds the raw byte as its operand.
            X86.InstructionCollection insts = X86.Disassembler.Disassemble(Hex("0F 0B C3 0F"));
            Assert.Equal(new[] { "ud2", "ret", "db" }, insts.Select(i => i.Mnemonic).ToArray());
            Assert.Equal(3u, insts.ComputeOffset(insts[2]));
            Assert.Equal("0x0f", insts[2].Operand1.ToString());
        }
    }
}
