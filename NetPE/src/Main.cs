/*
 * Builds the main window: a File menu, and a split view with the file tree on the left and an
 * editor on the right. Opening a file adds a root FileNode whose Tag holds the path. Saving climbs
 * from the selected node to that root and writes its PeFile. Selecting any node replaces the right
 * panel with that node's editor and hands it the node's Data, so the editor always matches the
 * selection.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using NetPE.Core;
using NetPE.TreeNodes;

namespace NetPE
{
    /// <summary>
    /// The main window: the File menu, the tree of the open files, and the editor of the selected
    /// node, which gets the node's Data as its Object.
    /// </summary>
    public class Main : Form
    {
        /// <summary>
        /// OpenFile adds each opened file here as a root FileNode.
        /// </summary>
        internal TreeView tree;
        internal SplitContainer can;

        public Main()
        {
            MenuStrip menu = new MenuStrip();
            ToolStripMenuItem file = new ToolStripMenuItem("File");
            file.DropDownItems.Add("Open...", null, new EventHandler(OpenClick));
            file.DropDownItems.Add("Save", null, new EventHandler(SaveClick));
            file.DropDownItems.Add("Save As...", null, new EventHandler(SaveAsClick));
            file.DropDownItems.Add("Exit", null, new EventHandler(ExitClick));
            menu.Items.Add(file);

            // Blank placeholders in NodeType order: File, Header, Directory, Stream.
            ImageList images = new ImageList();
            for (int i = 0; i < 4; i++)
                images.Images.Add(new Bitmap(16, 16));

            tree = new TreeView();
            tree.BackColor = Color.Black;
            tree.ForeColor = Color.White;
            tree.BorderStyle = BorderStyle.None;
            tree.Dock = DockStyle.Fill;
            tree.HideSelection = false;
            tree.ImageList = images;
            tree.AfterSelect += new TreeViewEventHandler(NodeSelected);

            can = new SplitContainer();
            can.BackColor = Color.White;
            can.Dock = DockStyle.Fill;
            can.Panel1.Controls.Add(tree);
            can.Panel2.BackColor = Color.Black;
            can.Panel2.ForeColor = Color.White;

            // The fill container is added before the menu. WinForms docks the later-added control
            // first, so the menu takes its strip at the top and the container fills what is left.
            Controls.Add(can);
            Controls.Add(menu);
            MainMenuStrip = menu;
            BackColor = Color.Black;
            ClientSize = new Size(900, 600);
            Text = "NetPE";
            can.SplitterDistance = 250;
        }

        /// <summary>
        /// Reads the file and adds its tree; a file that cannot be read gives a message.
        /// </summary>
        public void OpenFile(string path)
        {
            // PeFile reads the file in its constructor, so any read error lands in the catch and
            // no node is added.
            try
            {
                FileNode n = new FileNode(new PeFile(path));
                n.Text = Path.GetFileName(path);
                // Save writes back to this path, and Save As offers it as the default name.
                n.Tag = path;
                tree.Nodes.Add(n);
                // Selecting the new node raises AfterSelect, which shows the node's editor at
                // once.
                tree.SelectedNode = n;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "NetPE", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The file that the selected node belongs to.
        /// </summary>
        private FileNode SelectedFile
        {
            get
            {
                TreeNode n = tree.SelectedNode;
                // Climbs to the root. The result is null when nothing is selected or when the root
                // is not a FileNode.
                while (n != null && n.Parent != null)
                    n = n.Parent;
                return n as FileNode;
            }
        }

        /// <summary>
        /// Writes the selected node's file to path.
        /// </summary>
        public void SaveFile(string path)
        {
            FileNode n = SelectedFile;
            if (n == null)
                return;
            try
            {
                (n.Data as PeFile).Save(path);
                // After a successful save the node points at the new path, so a later Save writes
                // there; a failed save keeps the old path.
                n.Tag = path;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "NetPE", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OpenClick(object sender, EventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "PE files|*.exe;*.dll;*.obj;*.o;*.sys|All files|*.*";
            if (dlg.ShowDialog() == DialogResult.OK)
                OpenFile(dlg.FileName);
        }

        private void SaveClick(object sender, EventArgs e)
        {
            // Save writes over the path in the root's Tag, which is the file it was opened from or
            // last saved to.
            if (SelectedFile != null)
                SaveFile(SelectedFile.Tag as string);
        }

        private void SaveAsClick(object sender, EventArgs e)
        {
            if (SelectedFile == null)
                return;
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.FileName = SelectedFile.Tag as string;
            if (dlg.ShowDialog() == DialogResult.OK)
                SaveFile(dlg.FileName);
        }

        private void ExitClick(object sender, EventArgs e)
        {
            Close();
        }

        private void NodeSelected(object sender, TreeViewEventArgs e)
        {
            BaseNode node = e.Node as BaseNode;
            // Disposing a control removes it from the panel, so index 0 is always the next control
            // and the loop ends when the panel is empty.
            while (can.Panel2.Controls.Count > 0)
                can.Panel2.Controls[0].Dispose();
            BaseEditor editor = node.GetEditorControl();
            editor.Dock = DockStyle.Fill;
            can.Panel2.Controls.Add(editor);
            // The editor is docked and placed in the panel before it receives its Object.
            editor.Object = node.Data;
        }
    }
}
