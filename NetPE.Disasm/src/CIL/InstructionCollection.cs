/*
 * Keeps CIL instructions in order and derives each one's byte offset from the encoded sizes of the
 * instructions before it, since the offset is recomputed from those sizes and not kept. Assembler
 * and Disassembler both rely on this size table matching the bytes they write and read.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace NetPE.Disasm.CIL
{
    public class InstructionCollection : Collection<Instruction>
    {
        public CilWorker CreateWorker()
        {
            return new CilWorker(this);
        }

        public uint ComputeOffset(Instruction inst)
        {
            uint offset = 0;
            IEnumerator<Instruction> e = this.GetEnumerator();
            // Stops at the first element equal to inst; if inst is absent, the result is the size
            // of the whole collection. For ldc.i4.s followed by call, the call starts at 1 + 1 =
            // 2.
            while (e.MoveNext() && e.Current != inst)
            {
                switch (e.Current.OpCode.OperandType)
                {
                    case OperandType.InlineBrTarget:
                    case OperandType.InlineField:
                    case OperandType.InlineI:
                    case OperandType.InlineMethod:
                    case OperandType.InlineSig:
                    case OperandType.InlineString:
                    case OperandType.InlineTok:
                    case OperandType.InlineType:
                    case OperandType.ShortInlineR:
                        offset += 4;
                        break;
                    case OperandType.InlineI8:
                    case OperandType.InlineR:
                        offset += 8;
                        break;
                    case OperandType.InlineSwitch:
                        // A switch takes a four-byte count plus four bytes per label, read from
                        // its operand array, so that array must already be set.
                        offset += (uint)((1 + (e.Current.Operand.Value as Instruction[]).Length) * 4);
                        break;
                    case OperandType.InlineVar:
                    case OperandType.InlineParam:
                        offset += 2;
                        break;
                    case OperandType.ShortInlineBrTarget:
                    case OperandType.ShortInlineI:
                    case OperandType.ShortInlineVar:
                    case OperandType.ShortInlineParam:
                        offset += 1;
                        break;
                }
                if (e.Current.OpCode.Code < 0xff)
                {
                    offset += 1;
                }
                else
                {
                    offset += 2;
                }
            }
            return offset;
        }
    }
}
