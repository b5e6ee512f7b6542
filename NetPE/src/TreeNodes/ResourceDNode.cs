/*
 * Tree node for the resource data directory that has no child nodes, keeps the directory as its
 * Data and opens a ResourcesEditor when selected.
 */
using NetPE.Core.DataDirectories;

namespace NetPE.TreeNodes
{
    public class ResourceDNode:BaseNode
    {
        private DataDirectory hdr;
        public ResourceDNode(DataDirectory hdr)
            : base(hdr)
        {
            this.hdr = hdr;
            Text = "Resource Directory";
            ImageIndex = SelectedImageIndex = NodeType.Directory;
        }

        public override object Data
        {
            get { return hdr; }
        }

        public override BaseEditor GetEditorControl()
        {
            return new ResourcesEditor();
        }
    }
}
