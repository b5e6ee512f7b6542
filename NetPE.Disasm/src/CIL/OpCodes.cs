using System;
using System.Collections.Generic;
using System.Reflection;
using Emit = System.Reflection.Emit;

namespace NetPE.Disasm.CIL
{
    /// <summary>
    /// Every ECMA-335 opcode by its code. The names, codes and operand kinds are taken from the
    /// framework's own System.Reflection.Emit table; argument operands get the Param kinds, and
    /// "no." is added because that table lacks it.
    /// </summary>
    public static class OpCodes
    {
        private static Dictionary<ushort, OpCode> opcodes = Build();

        public static Dictionary<ushort, OpCode> Opcodes
        {
            get { return opcodes; }
        }

        private static Dictionary<ushort, OpCode> Build()
        {
            Dictionary<ushort, OpCode> ret = new Dictionary<ushort, OpCode>();
            foreach (FieldInfo f in typeof(Emit.OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                Emit.OpCode op = (Emit.OpCode)f.GetValue(null);
                // The prefixN entries are reserved encodings, not instructions.
                if (op.Name.StartsWith("prefix"))
                    continue;
                OperandType type = (OperandType)Enum.Parse(typeof(OperandType), op.OperandType.ToString());
                if (op.Name.StartsWith("ldarg") || op.Name.StartsWith("starg"))
                {
                    if (type == OperandType.InlineVar)
                        type = OperandType.InlineParam;
                    else if (type == OperandType.ShortInlineVar)
                        type = OperandType.ShortInlineParam;
                }
                ret[(ushort)op.Value] = new OpCode(op.Name, (ushort)op.Value, type);
            }
            ret[0xFE19] = new OpCode("no.", 0xFE19, OperandType.ShortInlineI);
            return ret;
        }
    }
}
