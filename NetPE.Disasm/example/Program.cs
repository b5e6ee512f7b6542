/*
 * A command-line sample that turns hex text from the arguments into bytes, disassembles them as
 * CIL or x86, and prints one line per instruction. For CIL it also passes the decoded collection
 * to the assembler. The last line then shows whether decoding and encoding reproduce the input.
 */
using System;
using System.Globalization;
using NetPE.Disasm.CIL;

namespace NetPE.Disasm.Example
{
    /// <summary>
    /// Prints the CIL listing of the hex bytes given as arguments, then assembles the listing back
    /// and prints its bytes. With --x86 first, prints the x86 listing instead.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            bool native = args.Length > 0 && args[0] == "--x86";
            // The arguments after the optional flag are joined and stripped of spaces, so "0A 2A"
            // becomes "0A2A" whether it is given as one argument or two. With only "--x86", the
            // count is zero and the text is empty.
            string hex = string.Join("", args, native ? 1 : 0, args.Length - (native ? 1 : 0)).Replace(" ", "");
            if (hex.Length == 0 || hex.Length % 2 != 0)
            {
                Console.Error.WriteLine("usage: NetPE.Disasm.Example.exe [--x86] <hex bytes>");
                return 1;
            }
            // Each pair of hex digits becomes one byte, so "002A" gives 0x00 and 0x2A; a non-hex
            // pair makes byte.Parse throw.
            byte[] codes = new byte[hex.Length / 2];
            for (int i = 0; i < codes.Length; i++)
                codes[i] = byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber);

            if (native)
            {
                x86.InstructionCollection xs = x86.Disassembler.Disassemble(codes);
                foreach (x86.Instruction ins in xs)
                {
                    // The offset comes from the collection and is printed as four upper-case hex
                    // digits, such as L_000A.
                    string line = "L_" + xs.ComputeOffset(ins).ToString("X4") + ": " + ins.Mnemonic;
                    if (ins.Operand1 != null)
                        line += " " + ins.Operand1;
                    if (ins.Operand2 != null)
                        line += ", " + ins.Operand2;
                    if (ins.Operand3 != null)
                        line += ", " + ins.Operand3;
                    Console.WriteLine(line);
                }
                return 0;
            }

            InstructionCollection insts = Disassembler.Disassemble(codes);
            foreach (Instruction ins in insts)
                Console.WriteLine(ins.GetOffsetString() + ": " + ins.OpCode + (ins.Operand != null ? " " + ins.Operand : ""));
            // BitConverter yields "00-2A"; the dashes become spaces so the output matches the
            // input style.
            Console.WriteLine("assembled: " + BitConverter.ToString(Assembler.Assemble(insts)).Replace('-', ' '));
            return 0;
        }
    }
}
