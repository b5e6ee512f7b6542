/*
 * Shows and edits the metadata tables of the TablesHeap held in Object. RefreshData adds a tree
 * node for each table the heap has, and selecting a node passes its table to ShowTable. ShowTable
 * stores that table in the shared table field and rebuilds the grid's columns and row count.
 * Because the grid is virtual, every cell read, typed edit, double-click edit, row change and
 * disassembly goes back to that field's rows. After a row change, RowCount is set again so the
 * grid stays in step with the table.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using NetPE.Core;
using NetPE.Core.Metadata;
using NetPE.Core.Metadata.Heaps;
using NetPE.Core.Metadata.Methods;
using NetPE.Core.Metadata.Tables;
using NetPE.Dialogs;

namespace NetPE
{
    /// <summary>
    /// Editor for the tables heap: the tables present on the left, each node tagged with its
    /// table, and the selected table's rows on the right, one grid column per table column.
    /// Numbers and RVAs are typed in place as hex; a double click edits a token cell with a
    /// MetadataTokenEditor and a heap cell with TokenDialog.
    /// </summary>
    public class MdTablesEditor : BaseEditor
    {
        internal TreeView treeView1;
        internal DataGridView grid;
        /// <summary>
        /// The table on display, or null when none is selected; every grid handler reads rows and
        /// columns from it.
        /// </summary>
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
            // The grid stores no values: cells are fetched through CellValueNeeded, and typed
            // edits come back through CellValuePushed.
            grid.VirtualMode = true;
            grid.CellValueNeeded += new DataGridViewCellValueEventHandler(CellValueNeeded);
            grid.CellValuePushed += new DataGridViewCellValueEventHandler(CellValuePushed);
            grid.CellDoubleClick += new DataGridViewCellEventHandler(CellDoubleClick);
            grid.ContextMenuStrip = new ContextMenuStrip();
            grid.ContextMenuStrip.Items.Add("Add Row", null, new EventHandler(AddRow));
            grid.ContextMenuStrip.Items.Add("Delete Row", null, new EventHandler(DeleteRow));
            grid.ContextMenuStrip.Items.Add("Disassemble", null, new EventHandler(Disassemble));

            can.Panel1.Controls.Add(treeView1);
            can.Panel2.Controls.Add(grid);
            can.Panel2.BackColor = Color.Black;
            Controls.Add(can);
        }

        protected override void RefreshData()
        {
            TablesHeap h = Object as TablesHeap;
            treeView1.Nodes.Clear();
            // Tables appear in the enum's order, and a null entry means the heap lacks that table.
            foreach (TableType t in Enum.GetValues(typeof(TableType)))
                if (h[t] != null)
                {
                    TreeNode n = new TreeNode(t.ToString());
                    n.Tag = h[t];
                    treeView1.Nodes.Add(n);
                }
            // The grid is emptied, since the previously shown table may not belong to the new
            // heap.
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
            // Rows are dropped before the columns, and only when the grid has columns.
            if (grid.ColumnCount > 0)
                grid.RowCount = 0;
            grid.Columns.Clear();
            if (t == null)
                return;
            foreach (MetadataColumn c in t.Columns)
            {
                grid.Columns.Add(c.Name, c.Name);
                // Columns of reference types, such as tokens, are read-only here and are changed
                // by double click instead.
                grid.Columns[c.Index].ReadOnly = !c.Type.IsValueType;
            }
            // Setting RowCount makes the grid start asking for cell values.
            grid.RowCount = t.Rows.Count;
        }

        /// <summary>
        /// Numbers show as hex, names as their text from the #Strings heap, tokens and other heap
        /// indexes as their own text.
        /// </summary>
        internal static string CellText(object cell)
        {
            // For example the ushort 0x1A shows as "001a", and the uint 5 as "00000005".
            if (cell is ushort)
                return ((ushort)cell).ToString("x4");
            if (cell is uint)
                return ((uint)cell).ToString("x8");
            StringToken s = cell as StringToken;
            if (s != null)
                try
                {
                    // The name is looked up in the heap that holds the token; a failed lookup
                    // shows "Wrong Token" instead of throwing while the grid paints.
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
            // While the grid switches tables it may ask for cells that the table does not have.
            if (table != null && e.RowIndex >= 0 && e.RowIndex < table.Rows.Count && e.ColumnIndex < table.Columns.Length)
                e.Value = CellText(table.Rows[e.RowIndex][e.ColumnIndex]);
        }

        /// <summary>
        /// Stores typed hex in a number or RVA cell; text that is not hex, or has more digits than
        /// the cell holds, leaves the cell as it was.
        /// </summary>
        private void CellValuePushed(object sender, DataGridViewCellValueEventArgs e)
        {
            MetadataRow row = table.Rows[e.RowIndex];
            // For example "0012" trims to "12" and stores 0x12. Text that trims to empty, such as
            // "000", stores 0. "12345" in a ushort cell has 5 digits, more than 4, so it is
            // ignored.
            string txt = ("" + e.Value).TrimStart('0');
            uint v;
            if (txt.Length > (row[e.ColumnIndex] is ushort ? 4 : 8) || !uint.TryParse(txt.Length == 0 ? "0" : txt, NumberStyles.HexNumber, null, out v))
                return;
            // Only editable, value-type cells reach here; any cell that is neither ushort nor uint
            // is stored as an Rva.
            if (row[e.ColumnIndex] is ushort)
                row[e.ColumnIndex] = (ushort)v;
            else if (row[e.ColumnIndex] is uint)
                row[e.ColumnIndex] = v;
            else
                row[e.ColumnIndex] = (Rva)v;
        }

        private void CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (table == null || e.RowIndex < 0 || e.ColumnIndex < 0)
                return;
            MetadataRow row = table.Rows[e.RowIndex];
            MetadataColumn col = table.Columns[e.ColumnIndex];
            MetadataToken tkn = row[col.Index] as MetadataToken;
            if (tkn != null)
            {
                // The editor works on a new token built from the value, and each ValueChanged
                // writes its object back into the row, so the row changes while the dialog is
                // still open.
                MetadataTokenEditor ed = new MetadataTokenEditor(new MetadataToken(tkn.Value));
                ed.ValueChanged += delegate { row[col.Index] = ed.Object; };
                BaseDialog dlg = new BaseDialog(null);
                dlg.Text = col.Name;
                dlg.ClientSize = ed.Size;
                dlg.Controls.Add(ed);
                dlg.ShowDialog();
            }
            else if (row[col.Index] is MetadataTokenProvider)
                new TokenDialog(row, col).ShowDialog();
            // The row was changed outside the grid, so it is repainted.
            grid.InvalidateRow(e.RowIndex);
        }

        private void AddRow(object sender, EventArgs e)
        {
            if (table == null)
                return;
            // The new row goes at the end of the table.
            table.Rows.Add(new MetadataRow(table));
            grid.RowCount = table.Rows.Count;
        }

        private void DeleteRow(object sender, EventArgs e)
        {
            if (table == null || grid.CurrentCell == null)
                return;
            table.Rows.RemoveAt(grid.CurrentCell.RowIndex);
            grid.RowCount = table.Rows.Count;
            // Every row is repainted, since the rows after the removed one move up by one.
            grid.Invalidate();
        }

        /// <summary>
        /// Shows the body of the selected MethodDef row: x86 code when its ImplFlags say native,
        /// IL with its exception clauses otherwise.
        /// </summary>
        private void Disassemble(object sender, EventArgs e)
        {
            if (table == null || table.Type != TableType.MethodDef || grid.CurrentCell == null)
                return;
            MetadataRow row = table.Rows[grid.CurrentCell.RowIndex];
            // In a MethodDef row, column 0 is the RVA, and an RVA of 0 means there is no body.
            if ((Rva)row[0] == 0)
            {
                MessageBox.Show("The method has no body!");
                return;
            }
            // Column 1 holds ImplFlags, whose low two bits give the code type. For example 0x0001
            // gives native x86, while 0x0000 (IL) and the values 2 and 3 all take the IL path.
            if (((ushort)row[1] & 3) == 1)
            {
                x86Disassembly x = new x86Disassembly();
                x.Disassemble(new NativeMethodBody(row));
                x.Show();
            }
            else
            {
                CilDisassembly c = new CilDisassembly();
                c.Disassemble(new ManagedMethodBody(row));
                c.Show();
            }
        }
    }
}
