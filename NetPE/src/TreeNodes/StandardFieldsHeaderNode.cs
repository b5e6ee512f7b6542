/*
 * Tree node, placed under the optional header node, for the header's standard fields. It shows the
 * header icon, returns those fields as Data and edits them in a new PropertyEditor.
 */
using NetPE.Core.Pe;

namespace NetPE.TreeNodes
{
    public class StandardFieldsHeaderNode : BaseNode
    {
        OptionalHeader.StandardFieldsHeader hdr;
        public StandardFieldsHeaderNode(OptionalHeader.StandardFieldsHeader hdr)
            : base(hdr)
        {
            this.hdr = hdr;
            Text = "Standard Fields Header";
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
