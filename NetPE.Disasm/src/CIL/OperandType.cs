namespace NetPE.Disasm.CIL
{
    /// <summary>
    /// The kind of operand that follows an opcode. Param kinds are the argument numbers of ldarg,
    /// ldarga and starg; Var kinds are local numbers.
    /// </summary>
    public enum OperandType
    {
        InlineNone,
        InlineBrTarget,
        InlineField,
        InlineI,
        InlineI8,
        InlineMethod,
        InlineR,
        InlineSig,
        InlineString,
        InlineSwitch,
        InlineTok,
        InlineType,
        InlineVar,
        InlineParam,
        ShortInlineBrTarget,
        ShortInlineI,
        ShortInlineR,
        ShortInlineVar,
        ShortInlineParam
    }
}
