using System;
using NetPE.Core.Pe;

namespace NetPE.Core.DataDirectories
{
    /// <summary>
    /// One entry of the optional header's data directories: where the directory lies, and the
    /// directory itself once Reload has made it and Load has filled it.
    /// </summary>
    public class DataDirectoryEntry : VirtualLocation
    {
        private PeFile file;
        private DataDirectoryType type;
        private uint totalSize;
        private DataDirectory component;

        internal DataDirectoryEntry(PeFile file, DataDirectoryType type)
        {
            this.file = file;
            this.type = type;
        }

        public DataDirectoryType Type
        {
            get { return type; }
        }

        /// <summary>
        /// The total size of the directory and its data as measured when it was last loaded.
        /// </summary>
        public uint TotalSize
        {
            get { return totalSize; }
            internal set { totalSize = value; }
        }

        internal PeFile File
        {
            get { return file; }
        }

        /// <summary>
        /// Makes a fresh, empty directory of this entry's type, ready to load.
        /// </summary>
        public void Reload()
        {
            if (Address == 0 || Size == 0 || Address + (ulong)Size > (ulong)file.SectionHeaders.GetVirtualStream().Length)
                throw new InvalidOperationException("The " + type + " directory lies outside the image.");
            switch (type)
            {
                case DataDirectoryType.ExportTable:
                    component = new ExportDirectory(this);
                    break;
                case DataDirectoryType.ImportTable:
                    component = new ImportDirectory(this);
                    break;
                case DataDirectoryType.Resource:
                    component = new ResourceDirectory(this);
                    break;
                case DataDirectoryType.BaseReloc:
                    component = new RelocationDirectory(this);
                    break;
                case DataDirectoryType.DebugData:
                    component = new DebugDirectory(this);
                    break;
                case DataDirectoryType.TLSTable:
                    component = new TLSDirectory(this);
                    break;
                case DataDirectoryType.CLRRuntimeHeader:
                    component = new CLRDirectory(this);
                    break;
                default:
                    throw new NotSupportedException("No class reads the " + type + " directory.");
            }
        }

        public override object GetComponent()
        {
            return component;
        }
    }
}
