namespace NetPE.Core
{
    /// <summary>
    /// A relative virtual address: an offset from the image base. It prints as eight hex digits
    /// with no prefix, the form that the editors parse back.
    /// </summary>
    public struct Rva
    {
        private uint val;

        public Rva(uint val)
        {
            this.val = val;
        }

        public static explicit operator Rva(uint val)
        {
            return new Rva(val);
        }

        public static implicit operator uint(Rva rva)
        {
            return rva.val;
        }

        public override string ToString()
        {
            return val.ToString("x8");
        }
    }
}
