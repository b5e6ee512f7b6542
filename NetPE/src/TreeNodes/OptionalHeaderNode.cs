/*
 * Tree node for the optional header, with one child for its standard fields and one for its
 * Windows-specific fields. It returns the whole header as Data and a new plain BaseEditor as its
 * editor, leaving the individual fields to its children.
 */
using NetPE.Core.Pe;

namespace NetPE.TreeNodes
{
    public class OptionalHeaderNode : BaseNode
    {
        OptionalHeader hdr;
        public OptionalHeaderNode(OptionalHeader hdr)
            : base(hdr)
        {
            this.hdr = hdr;
            Nodes.Add(new StandardFieldsHeaderNode(hdr.StandardFields));
            Nodes.Add(new WindowsSpecificFieldsHeaderNode(hdr.WindowsSpecificFields));
            Text = "Optional Header";
            ImageIndex = SelectedImageIndex = NodeType.Header;
        }

        public override object Data
        {
            get { return hdr; }
        }

        public override BaseEditor GetEditorControl()
        {
            return new BaseEditor();
        }
    }
}
