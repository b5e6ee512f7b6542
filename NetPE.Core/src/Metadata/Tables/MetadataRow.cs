namespace NetPE.Core.Metadata.Tables
{
    /// <summary>
    /// One row of a table, its cells indexed by MetadataColumn.Index.
    /// </summary>
    public class MetadataRow
    {
        private MetadataTable table;
        private object[] cells;

        /// <summary>
        /// A new row of the table with every cell zero.
        /// </summary>
        public MetadataRow(MetadataTable table)
        {
            this.table = table;
            cells = new object[table.Columns.Length];
            foreach (MetadataColumn c in table.Columns)
                cells[c.Index] = table.Heap.Decode(c, 0);
        }

        public MetadataTable Table
        {
            get { return table; }
        }

        public object this[int index]
        {
            get { return cells[index]; }
            set { cells[index] = value; }
        }
    }
}
