using System.Windows.Forms;
using NetPE.Core.DataDirectories;

namespace NetPE
{
    public partial class ResourcesEditor
    {
        /// <summary>
        /// Adds a node for the entry under parent, tagged with the entry, and under it a node for
        /// each of the entry's own entries.
        /// </summary>
        void ProcessEntry(TreeNode parent, ResourceDirectory.ResourceEntry e)
        {
            TreeNode n = new TreeNode(e.ToString());
            n.Tag = e;
            parent.Nodes.Add(n);
            foreach (ResourceDirectory.ResourceEntry c in e.Entries)
                ProcessEntry(n, c);
        }
    }
}
