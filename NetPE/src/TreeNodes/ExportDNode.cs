/*
 * Tree node for an export data directory: it stores the directory as Data and returns a new, empty
 * PropertyEditor on each GetEditorControl call, without handing it the directory.
 */
using NetPE.Core.DataDirectories;

namespace NetPE.TreeNodes
{
    public class ExportDNode:BaseNode
    {
        private DataDirectory hdr;
        public ExportDNode(DataDirectory hdr)
            : base(hdr)
        {
            this.hdr = hdr;
            Text = "Export Directory";
            ImageIndex = SelectedImageIndex = NodeType.Directory;
        }

        public override object Data
        {
            get { return hdr; }
        }

        public override BaseEditor GetEditorControl()
        {
            return new PropertyEditor();
        }
    }
}
