/*
 * Shows a resource directory as a tree above a property panel. RefreshData builds one root node
 * for the directory and fills it through ProcessEntry. Selecting a node puts that node's Tag into
 * the PropertyEditor.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using NetPE.Core.DataDirectories;

namespace NetPE
{
    public partial class ResourcesEditor : BaseEditor
    {
        SplitContainer can;
        TreeView tv;
        PropertyEditor prop;

        public ResourcesEditor()
            : base()
        {
            InitializeComponent();
        }
        private void InitializeComponent()
        {
            can = new SplitContainer();
            tv = new TreeView();
            prop = new PropertyEditor();
            can.Panel1.SuspendLayout();
            can.Panel2.SuspendLayout();
            can.SuspendLayout();
            SuspendLayout();
            // 
            // can
            // 
            can.Dock = DockStyle.Fill;
            can.Orientation = Orientation.Horizontal;
            // 
            // panel1
            // 
            can.Panel1.Controls.Add(tv);
            // 
            // panel2
            // 
            can.Panel2.BackColor = Color.Black;
            can.Panel2.Controls.Add(prop);
            can.Panel2.ForeColor = Color.White;
            // 
            // tv
            // 
            tv.BorderStyle = BorderStyle.None;
            tv.Dock = DockStyle.Fill;
            tv.AfterSelect += new TreeViewEventHandler(tvAfterSelect);
            // 
            // prop
            // 
            prop.Dock = DockStyle.Fill;
            prop.Font = new Font("Arial", 9f);
            // 
            // ResourcesEditor
            // 
            Controls.Add(can);
            can.Panel1.ResumeLayout(false);
            can.Panel2.ResumeLayout(false);
            can.ResumeLayout(false);
            ResumeLayout(false);
        }


        /// <summary>
        /// RefreshData hides the property panel, so it stays hidden until a node is picked; each
        /// pick swaps the panel's object while the panel is hidden.
        /// </summary>
        void tvAfterSelect(object sender, TreeViewEventArgs e)
        {
            prop.Hide();
            prop.Object = e.Node.Tag;
            prop.Show();
        }

        /// <summary>
        /// Object must be a ResourceDirectory: otherwise the as cast gives null and the foreach
        /// throws.
        /// </summary>
        protected override void RefreshData()
        {
            TreeNode tn = new TreeNode("Resource Directory");
            tn.Tag = Object;

            ResourceDirectory dir = Object as ResourceDirectory;
            foreach (ResourceDirectory.ResourceEntry e in dir)
                ProcessEntry(tn, e);

            tv.Nodes.Clear();
            tv.Nodes.Add(tn);

            prop.Hide();
        }
    }
}
