namespace NetPE.Core.Metadata
{
    /// <summary>
    /// A metadata token: its type in the high byte and a 1-based row or heap index in the low three
    /// bytes. For example 0x0A000012 is row 0x12 of the MemberRef table.
    /// </summary>
    public class MetadataToken
    {
        private MetadataTokenType type;
        private uint index;

        public MetadataToken(uint value)
        {
            type = (MetadataTokenType)(value >> 24);
            index = value & 0xFFFFFF;
        }

        public MetadataToken(MetadataTokenType type, uint index)
        {
            this.type = type;
            this.index = index;
        }

        public MetadataTokenType Type
        {
            get { return type; }
            set { type = value; }
        }

        public uint Index
        {
            get { return index; }
            set { index = value; }
        }

        public uint Value
        {
            get { return ((uint)type << 24) | index; }
        }

        public override string ToString()
        {
            return type.ToString() + "[" + index.ToString("x") + "]";
        }
    }
}
