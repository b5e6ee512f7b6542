/*
 * Decodes a CIL byte stream into an InstructionCollection in two passes. The first pass reads each
 * opcode and its operand. It records branch and switch targets only as byte offsets, because the
 * instructions they point at may not exist yet. Once every instruction is in the collection,
 * ComputeOffset finds where each one starts, and the recorded branches and switch tables are
 * pointed at the matching Instruction objects. Operand values are boxed in the exact types
 * Assembler later unboxes, so a disassembled collection can be assembled again.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace NetPE.Disasm.CIL
{
    public static class Disassembler
    {
        public static InstructionCollection Disassemble(byte[] codes)
        {
            BinaryReader br = new BinaryReader(new MemoryStream(codes));
            InstructionCollection insts = new InstructionCollection();
            // Maps a target offset to every branch that jumps there, so several branches may share
            // one key.
            Dictionary<uint, List<Instruction>> lblRefs = new Dictionary<uint, List<Instruction>>();
            // Holds each switch instruction's absolute target offsets, in table order, until the
            // second pass.
            Dictionary<Instruction, uint[]> switchLabelRefs  = new Dictionary<Instruction, uint[]>();
            // Reads until all bytes are consumed; an operand cut off by the end of the array makes
            // BinaryReader throw EndOfStreamException.
            while (br.BaseStream.Position < codes.Length)
            {
                ushort code = br.ReadByte();
                // 0xfe starts a two-byte opcode: the next byte is appended, so fe 01 yields code
                // 0xfe01 for the table lookup.
                if (code == 0xfe)
                {
                    code = (ushort)((code << 8) + br.ReadByte());
                }
                OpCode opc = OpCodes.Opcodes[code];
                Instruction inst = new Instruction(insts, opc);
                switch (opc.OperandType)
                {
                    case OperandType.InlineBrTarget:
                    {
                        // Position is read before ReadUInt32 moves it, so adding 4 gives the end
                        // of the instruction. A one-byte br at 0 with operand 10 targets 1 + 4 +
                        // 10 = 15. A negative distance read as uint is carried in long and
                        // truncated by the uint cast back to the right offset.
                        uint offset = (uint)(br.BaseStream.Position + 4 + br.ReadUInt32());
                        if (!lblRefs.ContainsKey(offset))
                        {
                            lblRefs.Add(offset, new List<Instruction> { inst });
                        }
                        else
                        {
                            lblRefs[offset].Add(inst);
                        }
                        break;
                    }
                    case OperandType.InlineField:
                    case OperandType.InlineMethod:
                    {
                        uint token = br.ReadUInt32();
                        inst.Operand = new Operand(new Core.Metadata.MetadataToken(token));
                        break;
                    }
                    case OperandType.InlineI:
                    {
                        inst.Operand = new Operand(br.ReadUInt32());
                        break;
                    }
                    case OperandType.InlineI8:
                    {
                        inst.Operand = new Operand(br.ReadUInt64());
                        break;
                    }
                    case OperandType.InlineR:
                    {
                        inst.Operand = new Operand(br.ReadDouble());
                        break;
                    }
                    case OperandType.InlineSig:
                    {
                        uint token = br.ReadUInt32();
                        inst.Operand = new Operand(new Core.Metadata.MetadataToken(token));
                        break;
                    }
                    case OperandType.InlineString:
                    {
                        uint token = br.ReadUInt32();
                        inst.Operand = new Operand(new Core.Metadata.MetadataToken(token));
                        break;
                    }
                    case OperandType.InlineSwitch:
                    {
                        uint cases = br.ReadUInt32();
                        // Rejects a count larger than the remaining bytes can hold at four per
                        // label, before the array is allocated, so a corrupt count cannot request
                        // a huge allocation.
                        if (cases > (codes.Length - br.BaseStream.Position) / 4)
                        {
                            throw new EndOfStreamException();
                        }
                        uint[] labels = new uint[cases];
                        // Labels are relative to the end of the table: the position after the
                        // count plus four bytes per label.
                        uint relOffset = (uint)br.BaseStream.Position + cases * 4;
                        for (int i = 0; i < cases; i++)
                        {
                            labels[i] = relOffset + br.ReadUInt32();
                        }
                        // The targets are kept aside as offsets until every instruction exists.
                        // Meanwhile an array of the same length lets ComputeOffset measure it.
                        switchLabelRefs[inst] = labels;
                        inst.Operand = new Operand(new Instruction[cases]);
                        break;
                    }
                    case OperandType.InlineTok:
                    {
                        uint token = br.ReadUInt32();
                        inst.Operand = new Operand(new Core.Metadata.MetadataToken(token));
                        break;
                    }
                    case OperandType.InlineType:
                    {
                        uint token = br.ReadUInt32();
                        inst.Operand = new Operand(new Core.Metadata.MetadataToken(token));
                        break;
                    }
                    case OperandType.InlineVar:
                    {
                        inst.Operand = new Operand(br.ReadUInt16());
                        break;
                    }
                    case OperandType.InlineParam:
                    {
                        inst.Operand = new Operand(br.ReadUInt16());
                        break;
                    }
                    case OperandType.ShortInlineBrTarget:
                    {
                        // Works like the long form, but with a signed one-byte distance measured
                        // from after the operand byte.
                        uint offset = (uint)(br.BaseStream.Position + 1 + br.ReadSByte());
                        if (!lblRefs.ContainsKey(offset))
                        {
                            lblRefs.Add(offset, new List<Instruction> { inst });
                        }
                        else
                        {
                            lblRefs[offset].Add(inst);
                        }
                        break;
                    }
                    case OperandType.ShortInlineI:
                    {
                        // Read unsigned, matching the byte that Assembler unboxes.
                        inst.Operand = new Operand(br.ReadByte());
                        break;
                    }
                    case OperandType.ShortInlineR:
                    {
                        inst.Operand = new Operand(br.ReadSingle());
                        break;
                    }
                    case OperandType.ShortInlineVar:
                    {
                        inst.Operand = new Operand(br.ReadByte());
                        break;
                    }
                    case OperandType.ShortInlineParam:
                    {
                        inst.Operand = new Operand(br.ReadByte());
                        break;
                    }
                }
                // Branch instructions have no operand yet. A target offset that matches no
                // instruction start leaves the branch without one.
                insts.Add(inst);
             }
             // Offsets are stable in this second pass: branch operands do not affect
             // ComputeOffset, and every switch already holds an array of its final length. Each
             // instruction's start is looked up among the recorded targets. With n instructions
             // this calls ComputeOffset n times, and each call walks from the start.
             foreach (Instruction i in insts)
             {
                 uint offset = insts.ComputeOffset(i);
                 if (lblRefs.ContainsKey(offset))
                 {
                     foreach (Instruction j in lblRefs[offset])
                     {
                         j.Operand = new Operand(i);
                     }
                 }
             }
             foreach (Instruction i in switchLabelRefs.Keys)
             {
                 uint[] swLabel = switchLabelRefs[i];
                 Instruction[] swLabelInsts = new Instruction[swLabel.Length];
                 foreach (Instruction j in insts)
                 {
                     // A label offset that matches no instruction start leaves its slot null.
                     int index = Array.IndexOf<uint>(swLabel, insts.ComputeOffset(j));
                     if (index != -1)
                     {
                         swLabelInsts[index] = j;
                     }
                 }
                 // The resolved array has the placeholder's length, so offsets stay the same.
                 i.Operand = new Operand(swLabelInsts);
             }
             return insts;
        }
    }
}
