namespace NetPE.Disasm.CIL
{
    /// <summary>
    /// One CIL opcode. Two-byte opcodes carry 0xFE in the high byte of Code, for example ceq is
    /// 0xFE01.
    /// </summary>
    public class OpCode
    {
        private string name;
        private ushort code;
        private OperandType operandType;

        internal OpCode(string name, ushort code, OperandType operandType)
        {
            this.name = name;
            this.code = code;
            this.operandType = operandType;
        }

        public ushort Code
        {
            get { return code; }
        }

        public OperandType OperandType
        {
            get { return operandType; }
        }

        /// <summary>
        /// The ECMA-335 name, such as "ldarg.0" or "ldc.i4.s".
        /// </summary>
        public override string ToString()
        {
            return name;
        }
    }
}
