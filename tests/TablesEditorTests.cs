/*
 * Drives the metadata tables editor as a user would. It renames a type through the hex dialog,
 * pushes a flags cell, retargets a coded token, adds a row and a table, and reads a name index
 * that points nowhere. It then saves the CLR directory and the file, and reopens the file to check
 * that each edit landed. The steps share one opened file and depend on their order; for example,
 * rows are found by name before and after the rename.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using NetPE.Core;
using NetPE.Core.DataDirectories;
using NetPE.Core.Metadata;
using NetPE.Core.Metadata.Heaps;
using NetPE.Core.Metadata.Tables;
using NetPE.TreeNodes;
using Xunit;

namespace NetPE.Tests
{
    public class TablesEditorTests
    {
        /// <summary>
        /// The index of the named row within its table is also its grid row, as the grid assertions
        /// below rely on.
        /// </summary>
        static int RowOf(TablesHeap h, TableType t, string name)
        {
            return h[t].Rows.IndexOf(MetadataTests.Row(h, t, name));
        }

        /// <summary>
        /// Selecting the table's node in the editor's tree fills the grid with that table.
        /// </summary>
        static void Show(MdTablesEditor ed, TableType t)
        {
            ed.treeView1.SelectedNode = ed.treeView1.Nodes.Cast<TreeNode>().First(n => n.Text == t.ToString());
        }

        static void DoubleClick(MdTablesEditor ed, int col, int row)
        {
            Ui.Raise(ed.grid, "OnCellDoubleClick", new DataGridViewCellEventArgs(col, row));
        }

        [Fact]
        public void EditsInTheTablesEditorReachTheSavedFile()
        {
            Ui.Run(delegate
            {
                Main m = Ui.Open(Files.Managed);
                Ui.Click(Ui.Select(m, Ui.Node(m.tree.Nodes, "CLRRuntimeHeader")), "Load");
                MdTablesEditor ed = (MdTablesEditor)Ui.Select(m, Ui.Node(m.tree.Nodes, "Tables"));
                TablesHeap h = (TablesHeap)ed.Object;

                Show(ed, TableType.TypeDef);
                // Double-clicking the name cell opens a hex dialog. The click picks the sixth
                // character, the e of Sample, and typing X overwrites it. The dialog is then
                // cancelled, yet the grid shows SamplX, so the heap takes the edit as it is typed.
                Ui.Modal(() => DoubleClick(ed, 1, RowOf(h, TableType.TypeDef, "Sample")), d =>
                {
                    HexEditor hex = Ui.Find<HexEditor>(d, x => true);
                    Ui.Raise(hex, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 410 + 5 * 8 + 2, 7, 0));
                    Ui.Raise(hex, "OnKeyPress", new KeyPressEventArgs('X'));
                    d.DialogResult = DialogResult.Cancel;
                });
                Assert.Equal("SamplX", ed.grid.Rows[RowOf(h, TableType.TypeDef, "SamplX")].Cells[1].Value);

                Show(ed, TableType.MethodDef);
                int guarded = RowOf(h, TableType.MethodDef, "Guarded");
                // Cells take hex text. The valid 00b6 is stored; the invalid zz is refused and
                // leaves 00b6 in place.
                Ui.Raise(ed.grid, "OnCellValuePushed", new DataGridViewCellValueEventArgs(2, guarded) { Value = "00b6" });
                Ui.Raise(ed.grid, "OnCellValuePushed", new DataGridViewCellValueEventArgs(2, guarded) { Value = "zz" });
                Assert.Equal("00b6", ed.grid.Rows[guarded].Cells[2].Value);
                // With a cell of Guarded's row current, Disassemble opens a CilDisassembly window.
                // Its code list must contain leave.s, and its clause list must show a try label
                // and a catch naming a TypeRef token (table byte 0x01).
                ed.grid.CurrentCell = ed.grid.Rows[guarded].Cells[3];
                Ui.Menu(ed.grid, "Disassemble");
                CilDisassembly dis = Application.OpenForms.OfType<CilDisassembly>().Single();
                ListView code = Ui.Find<ListView>(dis, l => l.Name == "listView1");
                Assert.Contains(code.Items.Cast<ListViewItem>(), i => i.SubItems[1].Text == "leave.s");
                string clause = Ui.Find<ListView>(dis, l => l.Name == "listView2").Items[0].Text;
                Assert.StartsWith(".try L_", clause);
                Assert.Contains(" catch [0x01", clause);

                Show(ed, TableType.MemberRef);
                int parse = RowOf(h, TableType.MemberRef, "Parse");
                Ui.Modal(() => DoubleClick(ed, 0, parse), d =>
                {
                    Ui.Find<TextBox>(d, x => x.Parent is NumericUpDown).Text = "1";   // typed: kept out of Value
                    // Typing alone already sets the token's index to 1, so even after Cancel the
                    // grid shows TypeRef[1].
                    Assert.Equal(1u, ((MetadataToken)h[TableType.MemberRef].Rows[parse][0]).Index);
                    d.DialogResult = DialogResult.Cancel;
                });
                Assert.Equal("TypeRef[1]", ed.grid.Rows[parse].Cells[0].Value);

                Show(ed, TableType.TypeRef);
                int typeRefs = h[TableType.TypeRef].Rows.Count;
                // Add Row appends one row; the saved file must then have one more TypeRef.
                Ui.Menu(ed.grid, "Add Row");
                Assert.Equal(typeRefs + 1, ed.grid.RowCount);
                // New Table... with FieldPtr creates a table the sample lacks, and the reopened
                // file must contain it.
                Ui.Modal(() => Ui.Menu(ed.treeView1, "New Table..."), d =>
                {
                    Ui.Find<ComboBox>(d, c => true).SelectedItem = "FieldPtr";
                    Ui.Click(d, "OK");
                });

                // A heap index that points nowhere: TokenDialog says "Wrong Token" (from its index
                // box and from its own read), says on closing that nothing was saved, and the editor
                // goes on.
                ((StringToken)h[TableType.TypeRef].Rows[typeRefs][1]).Token.Index = 0xffffff;
                Show(ed, TableType.TypeRef);
                // The new row's name index of 0xffffff lies outside #Strings, so the cell reads
                // Wrong Token instead of throwing.
                Assert.Equal("Wrong Token", ed.grid.Rows[typeRefs].Cells[1].Value);
                string said = "";
                Action<Form> ok = b => { said += b.GetType().Name + " "; b.DialogResult = DialogResult.OK; };
                // Three boxes are answered by ok and one by Cancel; said records only the ok ones,
                // in order, and all three must be message boxes.
                Ui.Modal(() => DoubleClick(ed, 1, typeRefs), ok, ok, Ui.Answer(DialogResult.Cancel), ok);
                Assert.Equal("MessageBoxForm MessageBoxForm MessageBoxForm ", said);
                ((StringToken)h[TableType.TypeRef].Rows[typeRefs][1]).Token.Index = 0;

                // The CLR directory is saved into the image, with its question answered Yes,
                // before the file is written, so the reopened file shows the table edits.
                Ui.Modal(() => Ui.Click(Ui.Select(m, Ui.Node(m.tree.Nodes, "CLRRuntimeHeader")), "Save"), Ui.Answer(DialogResult.Yes));
                string dst = Files.Temp();
                m.SaveFile(dst);

                TablesHeap g = MetadataTests.Tables(MetadataTests.Clr(new PeFile(dst)));
                Assert.NotNull(MetadataTests.Row(g, TableType.TypeDef, "SamplX"));
                Assert.Equal(0xb6, (ushort)MetadataTests.Row(g, TableType.MethodDef, "Guarded")[2]);
                // 0x01000001 is TypeRef row 1, the parent set through the token dialog.
                Assert.Equal(0x01000001u, ((MetadataToken)MetadataTests.Row(g, TableType.MemberRef, "Parse")[0]).Value);
                Assert.Equal(typeRefs + 1, g[TableType.TypeRef].Rows.Count);
                Assert.NotNull(g[TableType.FieldPtr]);
            });
        }
    }
}
