using NetPE.Core.DataDirectories;

namespace NetPE.TreeNodes
{
    /// <summary>
    /// Tree node for the TLS directory, shown in a property grid.
    /// </summary>
    public class TLSDNode : BaseNode
    {
        private DataDirectory hdr;

        public TLSDNode(DataDirectory hdr)
            : base(hdr)
        {
            this.hdr = hdr;
            Text = "TLS Directory";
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
