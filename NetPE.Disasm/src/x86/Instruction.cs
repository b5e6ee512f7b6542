/*
 * Wraps one libdasm decoded instruction and exposes its length, its mnemonic and up to three
 * operands.
 */
namespace NetPE.Disasm.x86
{
    /// <summary>
    /// One decoded x86 instruction; absent operands are null.
    /// </summary>
    public class Instruction
    {
        /// <summary>
        /// Length and Mnemonic read through to this value on every call.
        /// </summary>
        private libdasm.INSTRUCTION inst;
        private Operand op1;
        private Operand op2;
        private Operand op3;

        /// <summary>
        /// Each operand is wrapped only if the decoded instruction has it, so a two-operand
        /// instruction leaves Operand3 null. Every wrapper receives the collection and this
        /// instruction.
        /// </summary>
        public Instruction(InstructionCollection coll, libdasm.INSTRUCTION inst)
        {
            this.inst = inst;
            if (inst.op1 != null)
                op1 = new Operand(coll, this, inst.op1);
            if (inst.op2 != null)
                op2 = new Operand(coll, this, inst.op2);
            if (inst.op3 != null)
                op3 = new Operand(coll, this, inst.op3);
        }

        public libdasm.INSTRUCTION InstructionInternal
        {
            get { return inst; }
        }

        public uint Length
        {
            get { return inst.length; }
        }

        public string Mnemonic
        {
            get { return inst.mnemonic; }
        }

        public Operand Operand1
        {
            get { return op1; }
        }

        public Operand Operand2
        {
            get { return op2; }
        }

        public Operand Operand3
        {
            get { return op3; }
        }
    }
}
