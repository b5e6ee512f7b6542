using NetPE.Core.Pe;

namespace NetPE.Core.DataDirectories
{
    /// <summary>
    /// The contents of one data directory. Load reads the directory at its entry's address and
    /// the data that it points at; Save writes them back where they were read from.
    /// </summary>
    public abstract class DataDirectory
    {
        private DataDirectoryEntry entry;

        protected DataDirectory(DataDirectoryEntry entry)
        {
            this.entry = entry;
        }

        public DataDirectoryType Type
        {
            get { return entry.Type; }
        }

        protected DataDirectoryEntry Entry
        {
            get { return entry; }
        }

        public void Load(VirtualReader r)
        {
            r.BaseStream.Position = entry.Address;
            Read(r);
            entry.TotalSize = GetTotalSize();
        }

        /// <summary>
        /// Writes the directory once to a stream that only checks, so that one that reaches past
        /// the file's data throws IOException before any byte is written; then for real.
        /// </summary>
        public void Save(VirtualWriter w)
        {
            foreach (VirtualWriter to in new VirtualWriter[] { new VirtualWriter(new VirtualStream(entry.File.SectionHeaders, true)), w })
            {
                to.BaseStream.Position = entry.Address;
                Write(to);
            }
        }

        protected abstract void Read(VirtualReader r);

        protected abstract void Write(VirtualWriter w);

        /// <summary>
        /// The bytes of the directory and of all the data it points at.
        /// </summary>
        public abstract uint GetTotalSize();

        /// <summary>
        /// The bytes of the directory table alone: what the entry's Size covers.
        /// </summary>
        public abstract uint GetDirectorySize();

        /// <summary>
        /// The bytes of a zero-terminated UTF-8 string.
        /// </summary>
        protected static uint StringSize(string s)
        {
            return (uint)System.Text.Encoding.UTF8.GetByteCount(s) + 1;
        }
    }
}
