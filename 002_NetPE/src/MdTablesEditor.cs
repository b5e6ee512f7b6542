using System;
using System.Drawing;
using System.Windows.Forms;
using NetPE.Core.Metadata;
using NetPE.Core.Metadata.Heaps;
using NetPE.Core.Metadata.Tables;
using NetPE.Dialogs;

namespace NetPE
{
    /// <summary>
    /// Editor for the tables heap: the tables present on the left, each node tagged with its
    /// table, and the selected table's rows on the right, one grid column per table column.
    /// </summary>
    public class MdTablesEditor : BaseEditor
    {
        internal TreeView treeView1;
        internal DataGridView grid;
        private MetadataTable table;

        public MdTablesEditor()
        {
            SplitContainer can = new SplitContainer();
            can.BackColor = Color.White;
            can.Dock = DockStyle.Fill;

            treeView1 = new TreeView();
            treeView1.BackColor = Color.Black;
            treeView1.ForeColor = Color.White;
            treeView1.BorderStyle = BorderStyle.None;
            treeView1.Dock = DockStyle.Fill;
            treeView1.HideSelection = false;
            treeView1.AfterSelect += new TreeViewEventHandler(TableSelected);
            treeView1.ContextMenuStrip = new ContextMenuStrip();
            treeView1.ContextMenuStrip.Items.Add("New Table...", null, new EventHandler(NewTable));

            grid = new DataGridView();
            grid.BackgroundColor = Color.Black;
            grid.ForeColor = Color.Black;
            grid.BorderStyle = BorderStyle.None;
            grid.Dock = DockStyle.Fill;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.VirtualMode = true;
            grid.CellValueNeeded += new DataGridViewCellValueEventHandler(CellValueNeeded);

            can.Panel1.Controls.Add(treeView1);
            can.Panel2.Controls.Add(grid);
            can.Panel2.BackColor = Color.Black;
            Controls.Add(can);
        }

        protected override void RefreshData()
        {
            TablesHeap h = Object as TablesHeap;
            treeView1.Nodes.Clear();
            foreach (TableType t in Enum.GetValues(typeof(TableType)))
                if (h[t] != null)
                {
                    TreeNode n = new TreeNode(t.ToString());
                    n.Tag = h[t];
                    treeView1.Nodes.Add(n);
                }
            ShowTable(null);
        }

        private void NewTable(object sender, EventArgs e)
        {
            new NewTableDialog(this).ShowDialog();
        }

        private void TableSelected(object sender, TreeViewEventArgs e)
        {
            ShowTable(e.Node.Tag as MetadataTable);
        }

        private void ShowTable(MetadataTable t)
        {
            table = t;
            if (grid.ColumnCount > 0)
                grid.RowCount = 0;
            grid.Columns.Clear();
            if (t == null)
                return;
            foreach (MetadataColumn c in t.Columns)
                grid.Columns.Add(c.Name, c.Name);
            grid.RowCount = t.Rows.Count;
        }

        /// <summary>
        /// Numbers show as hex, names as their text from the #Strings heap, tokens and other heap
        /// indexes as their own text.
        /// </summary>
        internal static string CellText(object cell)
        {
            if (cell is ushort)
                return ((ushort)cell).ToString("x4");
            if (cell is uint)
                return ((uint)cell).ToString("x8");
            StringToken s = cell as StringToken;
            if (s != null)
                try
                {
                    return ((StringsHeap)s.Container).GetValue(s);
                }
                catch (Exception)
                {
                    return "Wrong Token";
                }
            return cell.ToString();
        }

        private void CellValueNeeded(object sender, DataGridViewCellValueEventArgs e)
        {
            if (table != null && e.RowIndex < table.Rows.Count)
                e.Value = CellText(table.Rows[e.RowIndex][e.ColumnIndex]);
        }
    }
}
