using System.IO;
using NetPE.Core.Metadata.Heaps;

namespace NetPE.Core.Metadata
{
    public enum MetadataStreamType
    {
        Tables,
        Strings,
        US,
        GUID,
        Blob,
        Unknown
    }

    /// <summary>
    /// One stream of the metadata root: its bytes, which grow as they are written, its name, and
    /// the heap that reads them, chosen by the name.
    /// </summary>
    public class MetadataStream : MemoryStream
    {
        private MetadataRoot root;
        private string name = "";
        private object heap;

        public MetadataStream(MetadataRoot root)
        {
            this.root = root;
        }

        public string Name
        {
            get { return name; }
            set { name = value; heap = null; }
        }

        internal MetadataRoot Root
        {
            get { return root; }
        }

        public MetadataStreamType Type
        {
            get
            {
                switch (name)
                {
                    case "#~":
                    case "#-":
                        return MetadataStreamType.Tables;
                    case "#Strings":
                        return MetadataStreamType.Strings;
                    case "#US":
                        return MetadataStreamType.US;
                    case "#GUID":
                        return MetadataStreamType.GUID;
                    case "#Blob":
                        return MetadataStreamType.Blob;
                    default:
                        return MetadataStreamType.Unknown;
                }
            }
        }

        /// <summary>
        /// The heap over this stream, made on first use; null for an unknown stream.
        /// </summary>
        public object Heap
        {
            get
            {
                if (heap == null)
                    switch (Type)
                    {
                        case MetadataStreamType.Tables:
                            heap = new TablesHeap(this);
                            break;
                        case MetadataStreamType.Strings:
                            heap = new StringsHeap(this);
                            break;
                        case MetadataStreamType.US:
                            heap = new USHeap(this);
                            break;
                        case MetadataStreamType.GUID:
                            heap = new GUIDHeap(this);
                            break;
                        case MetadataStreamType.Blob:
                            heap = new BlobHeap(this);
                            break;
                    }
                return heap;
            }
        }

        /// <summary>
        /// Writes a tables heap that has been read back into the stream's bytes.
        /// </summary>
        internal void Commit()
        {
            TablesHeap h = heap as TablesHeap;
            if (h != null)
            {
                byte[] b = h.ToArray();
                SetLength(0);
                Write(b, 0, b.Length);
            }
        }
    }
}
