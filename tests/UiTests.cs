/*
 * Exercises the GUI end to end on sample files. Every tree node must open an editor bound to that
 * node's data and showing a known value. Edits made through property fields, grids, hex editors,
 * list menus and dialogs must either be refused and reverted, or reach the file written by
 * SaveFile. The helpers load directories, gather every text an editor shows, find a property's
 * text box by its PropertyInfo tag, and commit text through a focus loss or a grid edit. Each test
 * opens its files anew, and its later steps rely on the state left by earlier ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using NetPE.Core;
using NetPE.Core.DataDirectories;
using NetPE.Core.Metadata;
using NetPE.Core.Metadata.Heaps;
using NetPE.Core.Metadata.Tables;
using NetPE.Core.Pe;
using NetPE.Core.Relocs;
using NetPE.TreeNodes;
using Xunit;

namespace NetPE.Tests
{
    public class UiTests
    {
        // Loads every directory that has a class, as the user does with each entry's Load button.
        static void LoadAll(Main m, TreeNode file)
        {
            foreach (DirectoryNode d in Ui.Node(file.Nodes, "Data Directories").Nodes)
            {
                DataDirectoryEntry e = (DataDirectoryEntry)d.Data;
                // Entries with a zero address point at no data and are skipped, along with IAT and
                // Exception.
                if (e.Address != 0 && e.Type != DataDirectoryType.IAT && e.Type != DataDirectoryType.Exception)
                    Ui.Click(Ui.Select(m, d), "Load");
            }
        }

        /// <summary>
        /// Depth first, each parent before its children, so nodes come in tree order.
        /// </summary>
        static IEnumerable<TreeNode> All(TreeNodeCollection nodes)
        {
            foreach (TreeNode n in nodes)
            {
                yield return n;
                foreach (TreeNode c in All(n.Nodes))
                    yield return c;
            }
        }

        // Every text that an editor shows: its controls, list items and tree nodes.
        static List<string> Texts(Control c)
        {
            List<string> ret = new List<string> { c.Text };
            ListBox lb = c as ListBox;
            if (lb != null)
                ret.AddRange(lb.Items.Cast<object>().Select(i => lb.GetItemText(i)));
            if (c is TreeView)
                ret.AddRange(All(((TreeView)c).Nodes).Select(n => n.Text));
            // Cells are joined with "" + Value, so null cells become empty strings rather than
            // throwing.
            if (c is DataGridView)
                ret.AddRange(((DataGridView)c).Rows.Cast<DataGridViewRow>().SelectMany(r => r.Cells.Cast<DataGridViewCell>()).Select(x => "" + x.Value));
            foreach (Control k in c.Controls)
                ret.AddRange(Texts(k));
            return ret;
        }

        static TextBox Field(Control ed, string property)
        {
            // Finds the text box whose Tag is the PropertyInfo of the named property; other text
            // boxes have no such tag.
            return Ui.Find<TextBox>(ed, t => t.Tag is PropertyInfo && ((PropertyInfo)t.Tag).Name == property);
        }

        static void Enter(TextBox t, string text)
        {
            t.Text = text;
            // The field is committed on focus loss, so raising OnLostFocus after setting Text
            // makes the editor accept or revert the value.
            Ui.Raise(t, "OnLostFocus", EventArgs.Empty);
        }

        // Types into a grid's cell and commits it, as Mono's grid does when the user presses Return.
        static void Type(DataGridView g, int row, string text)
        {
            // The cell must be current before BeginEdit; EndEdit then commits the editing
            // control's text into the cell.
            g.CurrentCell = g.Rows[row].Cells[0];
            g.BeginEdit(true);
            g.EditingControl.Text = text;
            g.EndEdit();
        }

        [Fact]
        public void EveryNodeShowsItsEditorWithTheFilesValues()
        {
            Ui.Run(delegate
            {
                Main m = Ui.Open(Files.Managed, Files.Data("native32.dll"), Files.Data("native32-signed.dll"));
                // Loading adds the directory nodes, so the walk below also reaches their editors.
                foreach (TreeNode f in m.tree.Nodes)
                    LoadAll(m, f);
                // Maps a node text to a value its editor must show somewhere. Several files share
                // node texts, so a key counts as seen when any matching node shows the value.
                Dictionary<string, string> shown = new Dictionary<string, string>
                {
                    { "DOS Header", "5a4d" }, { "PE Header", "0003" }, { "Standard Fields Header", "010b" },
                    { "Windows Specific Fields Header", "00000200" }, { "Sections", ".text" }, { "CLR Directory", "00000048" },
                    { "Import Directory", "mscoree.dll" }, { "Resource Directory", "16" }, { "Metadata", "#Blob" },
                    { "Tables", "TypeDef" }, { "Tables Header", "02" }, { "Export Directory", "native32.dll" },
                    { "TLS Directory", "0000000061e8a000" }, { "Certificate Directory", "PkcsSignedData" }, { "Debug Directory", "List`1" }
                };
                List<string> seen = new List<string>();
                foreach (TreeNode n in All(m.tree.Nodes).ToList())
                {
                    BaseEditor ed = Ui.Select(m, n);
                    object data = ((BaseNode)n).Data;
                    // A HexEditor's Object is read through the cast; every other editor must hold
                    // its node's data in BaseEditor.Object.
                    Assert.True(ed is HexEditor ? ((HexEditor)ed).Object == data : ed.Object == data, n.Text);
                    if (shown.ContainsKey(n.Text) && Texts(ed).Contains(shown[n.Text]))
                        seen.Add(n.Text);
                }
                // Both sides are sorted, and duplicates are removed from seen, so every key must
                // have been matched at least once in any order.
                Assert.Equal(shown.Keys.OrderBy(k => k), seen.Distinct().OrderBy(k => k));
                Assert.IsType<StreamHexEditor>(Ui.Select(m, Ui.Node(m.tree.Nodes, "Virtual Space")));
                Assert.IsType<CollectionEditor<CLRData>>(Ui.Select(m, Ui.Node(m.tree.Nodes, "CLR Datas")));
            });
        }

        [Fact]
        public void EditsMadeInTheEditorsReachTheSavedFile()
        {
            Ui.Run(delegate
            {
                Main m = Ui.Open(Files.Data("native32.dll"));
                LoadAll(m, m.tree.Nodes[0]);

                TextBox pts = Field(Ui.Select(m, Ui.Node(m.tree.Nodes, "PE Header")), "PointerToSymbolTable");
                // 1234 is accepted and padded to eight hex digits. Each wrong entry after it (too
                // long, not hex, empty) leaves 00001234.
                Enter(pts, "1234");
                foreach (string wrong in new[] { "123456789", "zz", "" })  // too long, not hex, empty: revert
                    Enter(pts, wrong);
                Assert.Equal("00001234", pts.Text);
                TextBox tls = Field(Ui.Select(m, Ui.Node(m.tree.Nodes, "TLSTable")), "Address");
                // Non-hex text on the TLS entry's Address reverts it to 00004048.
                Enter(tls, "zz");
                Assert.Equal("00004048", tls.Text);

                ListBox sects = Ui.Find<ListBox>(Ui.Select(m, Ui.Node(m.tree.Nodes, "Sections")), l => true);
                // Add on the section list appends a section, which the saved file shows as newSect
                // at index 10.
                Ui.Menu(sects, "Add");

                BaseEditor tlsd = Ui.Select(m, Ui.Node(m.tree.Nodes, "TLS Directory"));
                Enter(Field(tlsd, "SizeOfZeroFill"), "40");
                // The callbacks grid has three rows plus the new-row line. Row 0 is rewritten,
                // typing in row 3 appends a callback, and row 1 is deleted, so the saved list is
                // the new first value, the old third one, then the appended one.
                Ui.Modal(() => Ui.Click(tlsd, "List`1"), d =>
                {
                    DataGridView cbs = Ui.Find<DataGridView>(d, x => true);
                    Type(cbs, 0, "61e815f0");                                // hex, as the grid shows it
                    Type(cbs, 3, "61e81600");                                // the new row adds a callback
                    cbs.Rows[1].Selected = true;
                    Ui.Raise(cbs, "OnKeyDown", new KeyEventArgs(Keys.Delete));
                    d.DialogResult = DialogResult.OK;
                });
                // Saving the TLSTable entry writes the edited directory into the image before the
                // file is saved.
                Ui.Click(Ui.Select(m, Ui.Node(m.tree.Nodes, "TLSTable")), "Save");

                StreamHexEditor hex = (StreamHexEditor)Ui.Select(m, Ui.Node(m.tree.Nodes, "Virtual Space"));
                // The scrollbar counts 16-byte rows, so going to 0x3004 scrolls to row 0x300.
                VScrollBar vs = (VScrollBar)hex.Controls[0];
                Ui.Modal(() => Ui.Menu(hex, "Goto"), Ui.Type("3004"));
                Assert.Equal(0x300, vs.Value);
                // The click lands on the fifth byte of the row, 0x3004. Typing a then B sets its
                // two nibbles to 0xAB, which the saved file shows at offset 4 of the second
                // section.
                Ui.Raise(hex, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 70 + 4 * 20 + 2, 7, 0));
                Ui.Raise(hex, "OnKeyPress", new KeyPressEventArgs('a'));
                Ui.Raise(hex, "OnKeyPress", new KeyPressEventArgs('B'));
                // The first search text, zz, is not hex; its message box is answered OK and the
                // search is entered again. The bytes are found at 0x7046, which scrolls to row
                // 0x704.
                Ui.Modal(() => Ui.Menu(hex, "Find"), Ui.Type("zz"), Ui.Answer(DialogResult.OK), Ui.Type("6E 61 74 69 76 65 33 32"));
                Assert.Equal(0x704, vs.Value);                           // "native32" at 7046
                // The drag runs from byte 9 back to byte 6, yet Copy gives bytes 0x7046 to 0x7049
                // in address order.
                Ui.Raise(hex, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 70 + 9 * 20 + 2, 7, 0));
                Ui.Raise(hex, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 70 + 6 * 20 + 2, 7, 0));
                Ui.Raise(hex, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 70 + 6 * 20 + 2, 7, 0));
                Ui.Menu(hex, "Copy");                                    // dragged backwards
                Assert.Equal("6E 61 74 69 ", Clipboard.GetText());
                // Resizing to 0xc100 grows .reloc, and the scroll range grows with it.
                Ui.Modal(() => Ui.Menu(hex, "Resize"), Ui.Type("c100"));
                Assert.Equal(0xc100 / 16 + 8, vs.Maximum);

                string dst = Files.Temp();
                m.SaveFile(dst);

                PeFile g = new PeFile(dst);
                Assert.Equal(0x1234u, g.PEHeader.PointerToSymbolTable);
                Assert.Equal("newSect", g.SectionHeaders[10].Name);
                Assert.Equal(0xAB, g.SectionHeaders[1].Data[4]);
                // The resize earlier gives .reloc its VirtualSize of 0x1100.
                Assert.Equal(0x1100u, g.SectionHeaders[9].VirtualSize);
                TLSDirectory saved = DirectoryTests.Load<TLSDirectory>(g, DataDirectoryType.TLSTable);
                Assert.Equal(0x40u, saved.SizeOfZeroFill);
                Assert.Equal(new ulong[] { 0x61e815f0, 0x61e81590, 0x61e81600 }, saved.Callbacks.ToArray());
            });
        }

        [Fact]
        public void RefusedEditsWriteNothingAndSavedDirectoriesSizeTheirEntry()
        {
            Ui.Run(delegate
            {
                Main m = Ui.Open(Files.Data("native32.dll"));
                PeFile f = (PeFile)((BaseNode)m.tree.Nodes[0]).Data;
                List<string> said = new List<string>();
                Action<Form> ok = b => { said.Add(b.GetType().Name); b.DialogResult = DialogResult.OK; };

                StreamHexEditor hex = (StreamHexEditor)Ui.Select(m, Ui.Node(m.tree.Nodes, "Virtual Space"));
                // A length of 0x10 would cut into the sections, so it is refused with a message
                // box and Length stays 0xb1dc.
                Ui.Modal(() => Ui.Menu(hex, "Resize"), Ui.Type("10"), ok);       // below the last section
                Ui.Modal(() => Ui.Menu(hex, "Goto"), Ui.Type("6000"));           // .bss: no data in the file
                Ui.Raise(hex, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 72, 7, 0));
                // Typing into .bss cannot be stored because .bss has no file data; the message box
                // is confirmed and the stream keeps its length.
                Ui.Modal(() => Ui.Raise(hex, "OnKeyPress", new KeyPressEventArgs('7')), ok);
                Assert.Equal(0xb1dcL, ((VirtualStream)hex.Object).Length);

                // A relocation more than .reloc holds is refused whole; a block fewer is saved, and
                // the entry takes the directory's new size.
                DirectoryNode node = (DirectoryNode)Ui.Node(m.tree.Nodes, "BaseReloc");
                DataDirectoryEntry entry = (DataDirectoryEntry)node.Data;
                Ui.Click(Ui.Select(m, node), "Load");
                // The loaded directory is the data of the entry node's first child.
                RelocationDirectory rel = (RelocationDirectory)((BaseNode)node.Nodes[0]).Data;
                // A copy of .reloc's bytes, used to prove that the refused save leaves them
                // untouched.
                byte[] before = (byte[])f.SectionHeaders.Last().Data.Clone();
                rel[0].Entries.Add(new RelocationEntry());
                Action save = () => Ui.Click(Ui.Select(m, node), "Save");
                // Both questions are answered Yes; the third box reports the refusal. Afterwards
                // the bytes are unchanged and the entry keeps 0x1dc.
                Ui.Modal(save, Ui.Answer(DialogResult.Yes), Ui.Answer(DialogResult.Yes), ok);
                Assert.Equal(new[] { "MessageBoxForm", "MessageBoxForm", "MessageBoxForm" }, said);
                Assert.Equal(before, f.SectionHeaders.Last().Data);
                Assert.Equal(0x1dcu, entry.Size);
                // Dropping block 4 removes 0xe bytes, so the directory shrinks to 0x1ce and the
                // location editor shows that Size.
                rel.RemoveAt(4);
                Ui.Modal(save, Ui.Answer(DialogResult.Yes), Ui.Answer(DialogResult.Yes));
                Assert.Equal("000001ce", Field(Ui.Find<DirectoryLocationEditor>(m, x => true), "Size").Text);
                string dst = Files.Temp();
                m.SaveFile(dst);
                PeFile g = new PeFile(dst);
                Assert.Equal(4, DirectoryTests.Load<RelocationDirectory>(g, DataDirectoryType.BaseReloc).Count);
                Assert.Equal(0x1ceu, g.OptionalHeader.DataDirectories.First(e => e.Type == DataDirectoryType.BaseReloc).Size);
                // The 0xe bytes past the new end are zeros, so the four remaining blocks are all
                // that is read back.
                Assert.Equal(new byte[0xe], g.SectionHeaders.Last().Data.Skip(0x1ce).Take(0xe));   // no block read again
            });
        }

        [Fact]
        public void DialogsAndListEditorsOpenedFromTheEditors()
        {
            Ui.Run(delegate
            {
                Main m = Ui.Open(Files.Managed);
                LoadAll(m, m.tree.Nodes[0]);
                PeFile f = (PeFile)((BaseNode)m.tree.Nodes[0]).Data;

                f.PEHeader.TimeDateStamp = new DateTime(2026, 12, 14, 18, 6, 11, DateTimeKind.Utc);
                BaseEditor pe = Ui.Select(m, Ui.Node(m.tree.Nodes, "PE Header"));
                // The picker must show the stamp that was just set on the header.
                Assert.Equal("14/12/2026 18:06:11", Ui.Find<DateTimePicker>(pe, x => true).Text);
                // Choosing Amd64 in the MachineType dialog and pressing OK writes straight into
                // the header.
                Ui.Modal(() => Ui.Click(pe, "MachineType"), d =>
                {
                    Ui.Find<ListBox>(d, l => true).SelectedItem = "Amd64";
                    Ui.Click(d, "OK");
                });
                Assert.Equal(MachineType.Amd64, f.PEHeader.Machine);

                Section text = f.SectionHeaders[0];
                BaseEditor se = Ui.Select(m, Ui.Node(m.tree.Nodes, "Sections"));
                // After another section is selected and then .text again, the Byte[] dialog must
                // edit .text's data.
                Ui.Find<ListBox>(se, l => true).SelectedIndex = 1;
                Ui.Find<ListBox>(se, l => true).SelectedIndex = 0;
                Ui.Modal(() => Ui.Click(se, "Byte[]"), d =>
                {
                    HexEditor h = Ui.Find<HexEditor>(d, x => true);
                    // x=72 hits the high nibble of byte 0; typing 7 sets it, and OK keeps it in
                    // .text.
                    Ui.Raise(h, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 72, 7, 0));
                    Ui.Raise(h, "OnKeyPress", new KeyPressEventArgs('7'));
                    d.DialogResult = DialogResult.OK;
                });
                Assert.Equal(0x7, text.Data[0] >> 4);
                // A separate HexEditor on the same array: Resize to 0x10 yields a 16-byte array
                // that keeps the first sixteen bytes.
                HexEditor hex = new HexEditor();
                hex.Object = text.Data;
                Ui.Modal(() => Ui.Menu(hex, "Resize"), Ui.Type("10"));
                Assert.Equal(16, ((byte[])hex.Object).Length);
                Assert.Equal(text.Data[15], ((byte[])hex.Object)[15]);

                RelocationDirectory rel = (RelocationDirectory)Ui.Node(m.tree.Nodes, "Relocation Directory").Data;
                ListBox blocks = Ui.Find<ListBox>(Ui.Select(m, Ui.Node(m.tree.Nodes, "Relocation Directory")), l => true);
                Ui.Menu(blocks, "Add");
                // Add appends a block to the one loaded. Deleting block 0 then leaves only the new
                // block, whose PageRva is 0.
                Assert.Equal(2, rel.Count);
                blocks.SelectedIndex = 0;
                Ui.Menu(blocks, "Delete");
                Assert.Equal(0u, (uint)rel.Single().PageRva);

                BaseEditor dbg = Ui.Select(m, Ui.Node(m.tree.Nodes, "Debug Directory"));
                CollectionEditor<DebugDirectory.DebugEntry> entries = null;
                Ui.Modal(() => Ui.Click(dbg, "List`1"), d =>
                {
                    entries = Ui.Find<CollectionEditor<DebugDirectory.DebugEntry>>(d, x => true);
                    d.DialogResult = DialogResult.Cancel;
                });
                // The dialog's list editor works on the directory's own Entries list, not a copy.
                Assert.Same(((DebugDirectory)dbg.Object).Entries, entries.Object);

                MdTablesEditor tables = (MdTablesEditor)Ui.Select(m, Ui.Node(m.tree.Nodes, "Tables"));
                TablesHeap heap = (TablesHeap)tables.Object;
                tables.treeView1.SelectedNode = tables.treeView1.Nodes.Cast<TreeNode>().First(n => n.Text == "TypeDef");
                Assert.Equal(heap[TableType.TypeDef].Rows.Count, tables.grid.RowCount);
                // Grid headers take the table's column names.
                Assert.Equal("TypeName", tables.grid.Columns[1].HeaderText);
                Ui.Modal(() => Ui.Menu(tables.treeView1, "New Table..."), d =>
                {
                    Ui.Find<ComboBox>(d, c => true).SelectedItem = "ParamPtr";
                    Ui.Click(d, "OK");
                });
                Assert.NotNull(heap[TableType.ParamPtr]);
                // The new table is added as the last tree node, tagged with the table object.
                Assert.Same(heap[TableType.ParamPtr], tables.treeView1.Nodes.Cast<TreeNode>().Last().Tag);

                TextBox major = Field(Ui.Select(m, Ui.Node(m.tree.Nodes, "CLR Directory")), "MajorRuntimeVersion");
                Enter(major, "zz");
                // Non-hex text reverts MajorRuntimeVersion to 0002.
                Assert.Equal("0002", major.Text);
                TextBox entry = Ui.Find<TextBox>(major.Parent, t => t.Tag == null);     // the entry point
                string token = entry.Text;
                Enter(entry, "qq");
                // The entry point box, which has no property tag, also reverts bad text.
                Assert.Equal(token, entry.Text);

                PropertyEditor unnamed = new PropertyEditor();
                unnamed.Object = new ExportDirectory.ExportEntry { Name = null };
                // A null Name shows as an empty field rather than failing.
                Assert.Equal("", Field(unnamed, "Name").Text);

                BaseNode md = Ui.Node(m.tree.Nodes, "Metadata");
                MetadataRoot root = (MetadataRoot)md.Data;
                DataGridView streams = Ui.Find<DataGridView>(Ui.Select(m, md), g => true);
                // Row 5 is the new-row line after the five streams, so typing there adds #Extra.
                // Row 2, #US, is then selected and deleted.
                Type(streams, 5, "#Extra");
                streams.Rows[2].Selected = true;
                Ui.Raise(streams, "OnKeyDown", new KeyEventArgs(Keys.Delete));
                Ui.Select(m, md.Parent);                                 // disposed, the grid drops all rows
                // The root's streams and the tree's child nodes must agree on the new list and its
                // order.
                Assert.Equal(new[] { "#~", "#Strings", "#GUID", "#Blob", "#Extra" }, root.Select(x => x.Name));
                Assert.Equal(root.Select(x => x.Name), md.Nodes.Cast<TreeNode>().Select(n => n.Text));
            });
        }
    }
}
