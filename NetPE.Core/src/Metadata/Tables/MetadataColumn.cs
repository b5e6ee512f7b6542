namespace NetPE.Core.Metadata.Tables
{
    /// <summary>
    /// One column of a table. Type is the type of its cells: ushort, uint, Rva, a heap token
    /// class, or MetadataToken for a table or coded index.
    /// </summary>
    public class MetadataColumn
    {
        private int index;
        private string name;
        private System.Type type;
        internal char kind;
        internal TableType[] tables;
        internal int bits;

        internal MetadataColumn(int index, string name, System.Type type)
        {
            this.index = index;
            this.name = name;
            this.type = type;
        }

        public int Index
        {
            get { return index; }
        }

        public string Name
        {
            get { return name; }
        }

        public System.Type Type
        {
            get { return type; }
        }
    }
}
