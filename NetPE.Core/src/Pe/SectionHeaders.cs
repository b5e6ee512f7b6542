using System.Collections.ObjectModel;

namespace NetPE.Core.Pe
{
    /// <summary>
    /// The section table, in file order.
    /// </summary>
    public class SectionHeaders : Collection<Section>
    {
        private PeFile file;

        internal SectionHeaders(PeFile file)
        {
            this.file = file;
        }

        internal PeFile File
        {
            get { return file; }
        }

        /// <summary>
        /// The image as it is mapped in memory, over these sections.
        /// </summary>
        public VirtualStream GetVirtualStream()
        {
            return new VirtualStream(this, false);
        }
    }
}
