using System.Collections;
using System.Collections.Generic;
using System.IO;
using NetPE.Core.DataDirectories;

namespace NetPE.Core.Pe
{
    /// <summary>
    /// The data directory entries at the end of the optional header, one for each of
    /// NumberOfRvaAndSizes, in DataDirectoryType order.
    /// </summary>
    public class DataDirectoriesHeader : IEnumerable<DataDirectoryEntry>
    {
        private PeFile file;
        private List<DataDirectoryEntry> entries = new List<DataDirectoryEntry>();

        internal DataDirectoriesHeader(PeFile file)
        {
            this.file = file;
        }

        /// <summary>
        /// The entry of the given type, or null when the header has fewer entries.
        /// </summary>
        internal DataDirectoryEntry this[DataDirectoryType type]
        {
            get { return (int)type < entries.Count ? entries[(int)type] : null; }
        }

        /// <summary>
        /// Reads the entries; one that was read before is read again into the same object.
        /// </summary>
        internal void Read(BinaryReader r, uint count)
        {
            for (int i = 0; i < count; i++)
            {
                if (i == entries.Count)
                    entries.Add(new DataDirectoryEntry(file, (DataDirectoryType)i));
                entries[i].Address = (Rva)r.ReadUInt32();
                entries[i].Size = r.ReadUInt32();
            }
        }

        internal void Write(BinaryWriter w)
        {
            foreach (DataDirectoryEntry e in entries)
            {
                w.Write((uint)e.Address);
                w.Write(e.Size);
            }
        }

        public IEnumerator<DataDirectoryEntry> GetEnumerator()
        {
            return entries.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return entries.GetEnumerator();
        }
    }
}
