namespace NetPE.Core.Relocs
{
    public enum RelocationType : byte
    {
        Absolute = 0,
        High = 1,
        Low = 2,
        HighLow = 3,
        HighAdj = 4,
        MachineSpecific5 = 5,
        Reserved = 6,
        MachineSpecific7 = 7,
        MachineSpecific8 = 8,
        MachineSpecific9 = 9,
        Dir64 = 10
    }

    /// <summary>
    /// One fixup of a base relocation block: its type (the high 4 bits of the 16-bit field) and
    /// its offset from the block's page (the low 12).
    /// </summary>
    public class RelocationEntry
    {
        private RelocationType type;
        private ushort offset;

        public RelocationType Type { get { return type; } set { type = value; } }
        public ushort Offset { get { return offset; } set { offset = value; } }

        public override string ToString()
        {
            return offset.ToString("x4");
        }
    }
}
