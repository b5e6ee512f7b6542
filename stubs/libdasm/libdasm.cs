// Stand-in for the third-party libdasm x86 decoder, whose C# port is not part of this project.
// It holds only the members that the disassembler calls and hands the decoding and the
// Intel-syntax text on to the Iced package.
using Iced.Intel;

namespace NetPE.Disasm.x86.libdasm
{
    public enum Mode
    {
        MODE_32
    }

    public enum Format
    {
        FORMAT_INTEL
    }

    /// <summary>
    /// One operand of an instruction, by its position.
    /// </summary>
    public class OPERAND
    {
        internal int index;

        internal OPERAND(int index)
        {
            this.index = index;
        }
    }

    /// <summary>
    /// One decoded instruction: its bytes, length, mnemonic and up to three operands (null where
    /// absent).
    /// </summary>
    public class INSTRUCTION
    {
        public uint length;
        public string mnemonic;
        public OPERAND op1;
        public OPERAND op2;
        public OPERAND op3;
        internal byte[] bytes;
    }

    public static class libdasm
    {
        private static Iced.Intel.Instruction Decode(byte[] data, uint offset, uint ip)
        {
            Decoder dec = Decoder.Create(32, new ByteArrayCodeReader(data, (int)offset, data.Length - (int)offset));
            dec.IP = ip;
            return dec.Decode();
        }

        private static IntelFormatter CreateFormatter()
        {
            IntelFormatter f = new IntelFormatter();
            f.Options.HexPrefix = "0x";
            f.Options.HexSuffix = null;
            return f;
        }

        /// <summary>
        /// Decodes the instruction at offset in 32-bit mode and returns its length. A byte that
        /// starts no valid instruction is returned as a one-byte "db" so that decoding goes on.
        /// </summary>
        public static uint get_instruction(out INSTRUCTION inst, byte[] addr, uint offset, Mode mode)
        {
            Iced.Intel.Instruction i = Decode(addr, offset, offset);
            inst = new INSTRUCTION();
            if (i.IsInvalid)
            {
                inst.length = 1;
                inst.mnemonic = "db";
                inst.op1 = new OPERAND(-1);
            }
            else
            {
                inst.length = (uint)i.Length;
                StringOutput o = new StringOutput();
                IntelFormatter f = CreateFormatter();
                f.FormatMnemonic(i, o);
                inst.mnemonic = o.ToStringAndReset();
                int count = f.GetOperandCount(i);
                inst.op1 = count > 0 ? new OPERAND(0) : null;
                inst.op2 = count > 1 ? new OPERAND(1) : null;
                inst.op3 = count > 2 ? new OPERAND(2) : null;
            }
            inst.bytes = new byte[inst.length];
            System.Array.Copy(addr, offset, inst.bytes, 0, inst.length);
            return inst.length;
        }

        /// <summary>
        /// The operand in Intel syntax, with relative targets made absolute from the instruction's
        /// address offset.
        /// </summary>
        public static string get_operand_string(INSTRUCTION inst, OPERAND op, Format format, uint offset)
        {
            if (op.index < 0)
                return "0x" + inst.bytes[0].ToString("x2");
            StringOutput o = new StringOutput();
            CreateFormatter().FormatOperand(Decode(inst.bytes, 0, offset), o, op.index);
            return o.ToStringAndReset();
        }
    }
}
