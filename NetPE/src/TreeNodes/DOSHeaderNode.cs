using NetPE.Core.Pe;

namespace NetPE.TreeNodes
{
    /// <summary>
    /// Tree node for the MS-DOS header, shown in a property grid.
    /// </summary>
    public class DOSHeaderNode : BaseNode
    {
        private DOSHeader hdr;

        public DOSHeaderNode(DOSHeader hdr)
            : base(hdr)
        {
            this.hdr = hdr;
            Text = "DOS Header";
            ImageIndex = SelectedImageIndex = NodeType.Header;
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
