/*
 * Tree node for the debug directory. It appears under the label Debug Directory with the directory
 * icon, hands out the data directory as its Data and edits it in a new PropertyEditor.
 */
using NetPE.Core.DataDirectories;
namespace NetPE.TreeNodes
{
    public class DebugDNode : BaseNode
    {
        DataDirectory hdr;
        public DebugDNode(DataDirectory hdr)
            : base(hdr)
        {
            this.hdr = hdr;
            Text = "Debug Directory";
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
