/*
 * Tree node for the PE header, labelled "PE Header" with the header icon; Data returns the header,
 * and the editor it offers is a new property editor with no object set here.
 */
using NetPE.Core.Pe;

namespace NetPE.TreeNodes
{
    /// <summary>
    /// Represents the node for the PE headers
    /// </summary>
    public class PeHeaderNode : BaseNode
    {
        private PEHeader hdr;

        public PeHeaderNode(PEHeader hdr) : base(hdr)
        {
            this.hdr = hdr;

            Text = "PE Header";

            ImageIndex = SelectedImageIndex = NodeType.Header;
        }

        public override object Data
        {
            get
            {
                return hdr;
            }
        }

        public override BaseEditor GetEditorControl()
        {
            return new PropertyEditor();
        }
    }
}
