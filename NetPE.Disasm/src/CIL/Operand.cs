/*
 * Wraps one CIL operand value and renders it as text by its runtime type. Tokens appear in
 * brackets, branch targets and switch tables through the target instructions' offset strings,
 * floating values in decimal, and anything else in hex.
 */
using System;

namespace NetPE.Disasm.CIL
{
    public class Operand
    {
        private object val;

        internal Operand(object val)
        {
            this.val = val;
        }

        public object Value
        {
            get { return val; }
        }

        public override string ToString()
        {
            if (val is Core.Metadata.MetadataToken)
            {
                // A token of 0x0a000001 prints as [0x0A000001].
                return "[0x" + (val as Core.Metadata.MetadataToken).Value.ToString("x8").ToUpper() + "]";
            }
            if (val is Instruction)
            {
                return (val as Instruction).GetOffsetString();
            }
            if (val is Instruction[])
            {
                System.Text.StringBuilder s = new System.Text.StringBuilder();
                foreach (Instruction i in val as Instruction[])
                {
                    s.Append(i.GetOffsetString()).Append(", ");
                }
                // Drops the trailing separator; Max keeps an empty table from giving a negative
                // length.
                return s.ToString().Substring(0, Math.Max(s.Length - 2, 0));
            }
            if (val is float || val is double)
            {
                return string.Format("{0}", val);
            }
            return string.Format("0x{0:x}", val);
        }
    }
}
