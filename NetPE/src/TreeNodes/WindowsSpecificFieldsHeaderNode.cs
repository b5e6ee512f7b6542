/*
 * Tree node, placed under the optional header node, for the header's Windows-specific fields. It
 * shows them with the header icon, returns them as Data and edits them in a new PropertyEditor.
 */
using NetPE.Core.Pe;

namespace NetPE.TreeNodes
{
    public class WindowsSpecificFieldsHeaderNode : BaseNode
    {
        OptionalHeader.WindowsSpecificFieldsHeader hdr;
        public WindowsSpecificFieldsHeaderNode(OptionalHeader.WindowsSpecificFieldsHeader hdr)
            : base(hdr)
        {
            this.hdr = hdr;
            Text = "Windows Specific Fields Header";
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
