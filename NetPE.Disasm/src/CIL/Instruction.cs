namespace NetPE.Disasm.CIL
{
    /// <summary>
    /// One CIL instruction of an InstructionCollection, which gives it its offset.
    /// </summary>
    public class Instruction
    {
        private InstructionCollection coll;
        private OpCode opcode;
        private Operand operand;

        internal Instruction(InstructionCollection coll, OpCode opcode)
        {
            this.coll = coll;
            this.opcode = opcode;
        }

        public OpCode OpCode
        {
            get { return opcode; }
        }

        public Operand Operand
        {
            get { return operand; }
            set { operand = value; }
        }

        /// <summary>
        /// "L_" and the offset as four upper-case hex digits, for example "L_001A".
        /// </summary>
        public string GetOffsetString()
        {
            return "L_" + coll.ComputeOffset(this).ToString("X4");
        }
    }
}
