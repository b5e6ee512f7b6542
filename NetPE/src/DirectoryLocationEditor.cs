/*
 * Shows where one data directory sits, lets the user edit that location, and loads or saves the
 * directory's contents for the tree node it is built with. RefreshData builds a two-column table:
 * Load and Save buttons on the top row, then the Address and Size of the edited object, read
 * through reflection. When a box loses focus, PropChanged parses its hex text, assigns it and
 * writes back the stored value. Load reads the directory from the file and hangs a matching child
 * node under n. Save works only once that child exists, writing the directory back and updating
 * the entry's Size.
 */
using System;
using System.Windows.Forms;
using System.Reflection;
using System.Drawing;
using System.Globalization;
using NetPE.Core;
using System.IO;
using NetPE.Core.Pe;
using NetPE.Core.DataDirectories;
using NetPE.TreeNodes;
using NetPE.Core.Relocs;

namespace NetPE
{
    public class DirectoryLocationEditor : BaseEditor
    {
        /// <summary>
        /// Tree node of the directory entry: its Data is used as a DataDirectoryEntry, its
        /// Parent.Parent as the FileNode holding the PeFile, and after a Load its first child holds
        /// the loaded DataDirectory.
        /// </summary>
        private DirectoryNode n;
        private TableLayoutPanel panel;
        /// <summary>
        /// Set while old controls are disposed or a box's text is rewritten; PropChanged does
        /// nothing while it is true.
        /// </summary>
        private bool onevent;

        public DirectoryLocationEditor(DirectoryNode n)
        {
            this.n = n;
            DoubleBuffered = true;

            // Two fixed 200-pixel columns, names on the left and values on the right; RefreshData
            // fills the rows and AutoSize lets the table grow with them.
            panel = new TableLayoutPanel();
            panel.ColumnCount = 2;
            panel.Location = new Point(0, 0);
            panel.AutoSize = true;
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200));
            panel.CellBorderStyle = TableLayoutPanelCellBorderStyle.Single;
            panel.Padding = new Padding(5);

            Controls.Add(panel);
        }

        protected override void RefreshData()
        {
            // Only the controls are cleared, and disposed. RowStyles keeps growing by three on every
            // refresh.
            Control[] old = new Control[panel.Controls.Count];
            // The controls are copied out before Clear so they can still be disposed once they are
            // off the panel.
            panel.Controls.CopyTo(old, 0);
            panel.Controls.Clear();
            // A box that had the focus loses it as it is disposed, and must not write its text.
            onevent = true;
            foreach (Control c in old)
                c.Dispose();
            onevent = false;

            // These PropertyInfos belong to VirtualLocation, so the Object they are read from must
            // be a VirtualLocation or derive from it.
            var pros = new[]
            {
                typeof (VirtualLocation).GetProperty("Address"),
                typeof (VirtualLocation).GetProperty("Size")
            };
            panel.RowCount = 3;
            var load = new Button
            {
                Text = "Load",
                Dock = DockStyle.Fill,
                FlatStyle = FlatStyle.Popup
            };
            load.Click += Load;

            var save = new Button
            {
                Text = "Save",
                Dock = DockStyle.Fill,
                FlatStyle = FlatStyle.Popup
            };
            save.Click += Save;

            panel.Controls.Add(load, 0, 0);
            panel.Controls.Add(save, 1, 0);

            // Address goes to row 1 and Size to row 2; Save relies on this when it writes to the
            // cell at column 1, row 2.
            for (var i = 0; i < pros.Length; i++)
            {
                panel.Controls.Add(new Label
                {
                    Text = pros[i].Name,
                    Dock = DockStyle.Fill,
                    AutoSize = false,
                    TextAlign = ContentAlignment.MiddleCenter
                }, 0, i + 1);
                // The editor is chosen by the property's full type name: an Rva shows its own
                // ToString, and a uint is padded to eight hex digits, so 0x1F reads 0000001f. A
                // property of any other type gets its label and no box.
                switch (pros[i].PropertyType.FullName)
                {
                    case "NetPE.Core.Rva":
                        var rtb = new TextBox();
                        rtb.BackColor = Color.Black;
                        rtb.ForeColor = Color.White;
                        rtb.BorderStyle = BorderStyle.None;
                        rtb.TextAlign = HorizontalAlignment.Center;
                        rtb.Width = 200;
                        rtb.Anchor = AnchorStyles.None;
                        rtb.Text = pros[i].GetValue(Object, null).ToString();
                        rtb.LostFocus += PropChanged;
                        // PropChanged reads this tag back to know which property, and which
                        // format, the box stands for.
                        rtb.Tag = pros[i];
                        panel.Controls.Add(rtb, 1, i + 1);
                        break;
                    case "System.UInt32":
                        var sb3 = new TextBox();
                        sb3.BackColor = Color.Black;
                        sb3.ForeColor = Color.White;
                        sb3.BorderStyle = BorderStyle.None;
                        sb3.TextAlign = HorizontalAlignment.Center;
                        sb3.Width = 200;
                        sb3.Anchor = AnchorStyles.None;
                        sb3.Text = ((uint)pros[i].GetValue(Object, null)).ToString("x8");
                        sb3.LostFocus += PropChanged;
                        sb3.Tag = pros[i];
                        panel.Controls.Add(sb3, 1, i + 1);
                        break;
                }

            }

            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        }

        private void PropChanged(object sender, EventArgs e)
        {
            if (!onevent)
            {
                var pro = (sender as Control).Tag as PropertyInfo;
                var value = (sender as Control).Text;
                // Only FormatException is caught, so the InvalidOperationException from the
                // default case leaves the method.
                try
                {
                    switch (pro.PropertyType.FullName)
                    {
                        case "NetPE.Core.Rva":
                            // Leading zeros are trimmed, so any number of them is allowed, but more
                            // than 8 significant hex digits, or text that is not hex, leaves the
                            // value unchanged.
                            if (value.TrimStart('0').Length <= 8)
                                pro.SetValue(Object, (Rva)uint.Parse(value, NumberStyles.HexNumber), null);
                            break;
                        case "System.UInt32":
                            if (value.TrimStart('0').Length <= 8)
                                pro.SetValue(Object, uint.Parse(value, NumberStyles.HexNumber), null);
                            break;
                        default:
                            // Only Rva and uint boxes are created, so a tag of any other type ends
                            // here.
                            throw new InvalidOperationException();
                    }
                }
                catch (FormatException)
                {
                }
                // Whether or not the parse worked, the box is rewritten from the stored value. Bad
                // text is replaced by what the property holds, and good text is shown in full
                // form, e.g. 1f becomes 0000001f.
                onevent = true;
                switch (pro.PropertyType.FullName)
                {
                    case "NetPE.Core.Rva":
                        (sender as Control).Text = pro.GetValue(Object, null).ToString();
                        break;
                    case "System.UInt32":
                        (sender as Control).Text = ((uint)pro.GetValue(Object, null)).ToString("x8");
                        break;
                    default:
                        throw new InvalidOperationException();
                }
                onevent = false;
            }
        }

        private void Save(object sender, EventArgs e)
        {
            // No child node means nothing has been loaded, so there is no directory to save.
            if (n.Nodes.Count == 0)
                return;

            DataDirectory dd = (n.Nodes[0] as BaseNode).Data as DataDirectory;

            // Load adds no child for IAT, and it takes certificates from the PeFile rather than
            // from the section stream; neither is written back here.
            if (dd.Type == DataDirectoryType.IAT ||
                dd.Type == DataDirectoryType.Certificate)
                return;

            PeFile file = (n.Parent.Parent as FileNode).Data as PeFile;

            // The directory's current total size is compared with the entry's recorded one; on a
            // difference the save goes on only if the user answers Yes.
            uint real = dd.GetTotalSize();
            if ((n.Data as DataDirectoryEntry).TotalSize != real)
            {
                if (
                    MessageBox.Show(
                        "Old total Size : " + (n.Data as DataDirectoryEntry).TotalSize + "\nNew total Size : " + real +
                        "\nDifferent Size! Continue?", "NetPE", MessageBoxButtons.YesNo, MessageBoxIcon.Question) ==
                    DialogResult.No)
                    return;
            }

            // real is reused for the directory size, and that value becomes the entry's Size after
            // a successful write.
            real = dd.GetDirectorySize();
            if ((n.Data as DataDirectoryEntry).Size != real)
            {
                if (
                    MessageBox.Show(
                        "Old directory size : " + (n.Data as DataDirectoryEntry).Size + "\nNew directory Size : " + real +
                        "\nDifferent Size! Continue?", "NetPE", MessageBoxButtons.YesNo, MessageBoxIcon.Question) ==
                    DialogResult.No)
                    return;
            }

            // A directory that no longer fits where the file has data is refused whole. One that
            // is saved gives the entry its new size.
            try
            {
                // The directory is written through a VirtualWriter over the same section stream
                // that Load reads from.
                dd.Save(new VirtualWriter(file.SectionHeaders.GetVirtualStream()));
                (n.Data as DataDirectoryEntry).Size = real;
                // Column 1, row 2 is the Size box, so the table shows the new size; the entry's
                // TotalSize is not changed here.
                panel.GetControlFromPosition(1, 2).Text = real.ToString("x8");
            }
            catch (IOException ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void Load(object sender, EventArgs e)
        {
            // An already loaded directory is replaced only after the user agrees.
            if (n.Nodes.Count != 0)
                if (
                    MessageBox.Show("Loaded Directory! Continue?", "NetPE", MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question) == DialogResult.No)
                    return;
            // Children are removed before the checks below, so an IAT entry or a failed load
            // leaves the node with no child, and Save then returns at once.
            n.Nodes.Clear();

            PeFile file = (n.Parent.Parent as FileNode).Data as PeFile;
            if ((n.Data as DataDirectoryEntry).Type == DataDirectoryType.IAT)
            {
                MessageBox.Show("Use Import Directory instead of IAT Directory!!");
                return;
            }
            DataDirectory dd;
            // The PE format gives the certificate table a file offset rather than an address
            // inside the sections, and here it is taken from the PeFile directly.
            if ((n.Data as DataDirectoryEntry).Type == DataDirectoryType.Certificate)
                dd = file.Certificates;
            else
                try
                {
                    (n.Data as DataDirectoryEntry).Reload();
                    dd = (n.Data as DataDirectoryEntry).GetComponent() as DataDirectory;
                    dd.Load(new VirtualReader(file.SectionHeaders.GetVirtualStream()));
                }
                catch (NotSupportedException)
                {
                    MessageBox.Show("Not support directory!");
                    return;
                }
                catch (InvalidOperationException)
                {
                    MessageBox.Show("Invaild directory!");
                    return;
                }


            // Each supported directory type gets its own tree node wrapping dd; a type with no
            // case adds no child and only shows a message.
            switch (dd.Type)
            {
                case DataDirectoryType.Certificate:
                    n.Nodes.Add(new CertificateDNode(dd));
                    break;
                case DataDirectoryType.CLRRuntimeHeader:
                    n.Nodes.Add(new CLRDNode(dd));
                    break;
                case DataDirectoryType.DebugData:
                    n.Nodes.Add(new DebugDNode(dd));
                    break;
                case DataDirectoryType.ExportTable:
                    n.Nodes.Add(new ExportDNode(dd));
                    break;
                case DataDirectoryType.ImportTable:
                    n.Nodes.Add(new ImportDNode(dd));
                    break;
                case DataDirectoryType.BaseReloc:
                    n.Nodes.Add(new RelocDNode(dd));
                    break;
                case DataDirectoryType.Resource:
                    n.Nodes.Add(new ResourceDNode(dd));
                    break;
                case DataDirectoryType.TLSTable:
                    n.Nodes.Add(new TLSDNode(dd));
                    break;
                default:
                    MessageBox.Show("Not exist directory editor!");
                    return;
            }
        }
    }
}
