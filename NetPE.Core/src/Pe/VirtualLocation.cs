namespace NetPE.Core.Pe
{
    /// <summary>
    /// A range of the image's virtual space and the component that it holds.
    /// </summary>
    public abstract class VirtualLocation
    {
        private Rva address;
        private uint size;

        public Rva Address
        {
            get { return address; }
            set { address = value; }
        }

        public uint Size
        {
            get { return size; }
            set { size = value; }
        }

        public abstract object GetComponent();
    }
}
