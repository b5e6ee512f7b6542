/*
 * Renders one operand of a decoded x86 instruction in Intel syntax, passing the instruction's
 * offset in its collection so libdasm can format position-dependent operands.
 */
namespace NetPE.Disasm.x86
{
    public class Operand
    {
        private InstructionCollection coll;
        private Instruction inst;
        private libdasm.OPERAND op;

        internal Operand(InstructionCollection coll, Instruction inst, libdasm.OPERAND op)
        {
            this.coll = coll;
            this.op = op;
            this.inst = inst;
        }
    
        public override string ToString()
        {
            return libdasm.libdasm.get_operand_string(inst.InstructionInternal, op, libdasm.Format.FORMAT_INTEL, coll.ComputeOffset(inst));
        }
    }
}
