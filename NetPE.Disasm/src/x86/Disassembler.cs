/*
 * Splits a byte array into consecutive 32-bit x86 instructions with libdasm, starting at offset 0
 * and advancing by each decoded length until the array is consumed.
 */
namespace NetPE.Disasm.x86
{
    public static class Disassembler
    {
        public static InstructionCollection Disassemble(byte[] codes)
        {
            InstructionCollection insts = new InstructionCollection();
            for (uint offset = 0; offset < codes.Length; )
            {
                libdasm.INSTRUCTION instInternal;
                uint size = libdasm.libdasm.get_instruction(out instInternal, codes, offset, libdasm.Mode.MODE_32);
                Instruction inst = new Instruction(insts, instInternal);
                insts.Add(inst);
                offset += size;
            }
            return insts;
        }
    }
}
