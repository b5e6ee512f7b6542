/*
 * Encodes an InstructionCollection back into a CIL byte stream. Each instruction's opcode is
 * written as one or two bytes, then its operand in the width its OperandType demands,
 * little-endian through BinaryWriter. Branch and switch targets are held as Instruction
 * references, so their relative distances are recomputed here with the collection's ComputeOffset.
 * ComputeOffset uses the same opcode and operand sizes, and the two must agree or jumps land
 * mid-instruction. Operand types with no case here add no bytes after the opcode.
 */
using System.IO;

namespace NetPE.Disasm.CIL
{
    public static class Assembler
    {
        public static byte[] Assemble(InstructionCollection insts)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);
            foreach (Instruction inst in insts)
            {
                uint opSize;
                // Codes below 0xff take one byte; larger codes are written high byte first, so
                // 0xfe01 becomes fe 01.
                if (inst.OpCode.Code < 0xff)
                {
                    bw.Write((byte)inst.OpCode.Code);
                    opSize = 1;
                }
                else
                {
                    bw.Write((byte)(inst.OpCode.Code >> 8));
                    bw.Write((byte)inst.OpCode.Code);
                    opSize = 2;
                }
                OperandType operandType = inst.OpCode.OperandType;
                switch (operandType)
                {
                    case OperandType.InlineBrTarget:
                    {
                        // Targets are relative to the end of the branch. A one-byte branch at
                        // offset 10 aimed at offset 30 writes 30 - (10 + 1 + 4) = 15. A backward
                        // target wraps in unsigned arithmetic, which gives the two's-complement
                        // bit pattern of the negative distance.
                        bw.Write(insts.ComputeOffset(inst.Operand.Value as Instruction) - (insts.ComputeOffset(inst) + opSize + 4));
                        break;
                    }
                    case OperandType.InlineField:
                    case OperandType.InlineMethod:
                    case OperandType.InlineSig:
                    case OperandType.InlineString:
                    case OperandType.InlineTok:
                    case OperandType.InlineType:
                    {
                        bw.Write((inst.Operand.Value as Core.Metadata.MetadataToken).Value);
                        break;
                    }
                    case OperandType.InlineI:
                    {
                        // Each unboxing cast needs the exact boxed type, the one the Disassembler
                        // stores; a boxed int here would throw InvalidCastException.
                        bw.Write((uint)inst.Operand.Value);
                        break;
                    }
                    case OperandType.InlineI8:
                    {
                        bw.Write((ulong)inst.Operand.Value);
                        break;
                    }
                    case OperandType.InlineR:
                    {
                        bw.Write((double)inst.Operand.Value);
                        break;
                    }
                    case OperandType.InlineSwitch:
                    {
                        Instruction[] swLabelInsts = inst.Operand.Value as Instruction[];
                        bw.Write((uint)swLabelInsts.Length);
                        // Switch targets count from the end of the whole instruction, past the
                        // count and the table. A one-byte switch at 0 with two labels measures
                        // from 0 + 1 + 4 + 8 = 13.
                        uint relOffset = insts.ComputeOffset(inst) + opSize + 4 + (uint)(swLabelInsts.Length * 4);
                        foreach (Instruction i in swLabelInsts)
                        {
                            bw.Write(insts.ComputeOffset(i) - relOffset);
                        }
                        break;
                    }
                    case OperandType.InlineVar:
                    {
                        bw.Write((ushort)inst.Operand.Value);
                        break;
                    }
                    case OperandType.InlineParam:
                    {
                        bw.Write((ushort)inst.Operand.Value);
                        break;
                    }
                    case OperandType.ShortInlineBrTarget:
                    {
                        // The sbyte cast keeps only the low byte of the distance.
                        bw.Write((sbyte)(insts.ComputeOffset(inst.Operand.Value as Instruction) - (insts.ComputeOffset(inst) + opSize + 1)));
                        break;
                    }
                    case OperandType.ShortInlineI:
                    {
                        bw.Write((byte)inst.Operand.Value);
                        break;
                    }
                    case OperandType.ShortInlineR:
                    {
                        bw.Write((float)inst.Operand.Value);
                        break;
                    }
                    case OperandType.ShortInlineVar:
                    {
                        bw.Write((byte)inst.Operand.Value);
                        break;
                    }
                    case OperandType.ShortInlineParam:
                    {
                        bw.Write((byte)inst.Operand.Value);
                        break;
                    }
                }
            }
            return ms.ToArray();
        }
    }
}
