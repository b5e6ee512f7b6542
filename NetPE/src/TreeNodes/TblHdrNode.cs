/*
 * Tree node for a tables heap, labelled "Tables Header" with the header icon; Data returns the
 * heap, and the editor offered is a new property editor.
 */
using NetPE.Core.Metadata.Heaps;

namespace NetPE.TreeNodes
{
    /// <summary>
    /// Nodify tables header
    /// </summary>
    class TblHdrNode : BaseNode
    {
        private TablesHeap h;

        public TblHdrNode(TablesHeap h)
            : base(h)
        {
            this.h = h;
            Text = "Tables Header";
            ImageIndex = SelectedImageIndex = NodeType.Header;
        }

        public override object Data
        {
            get
            {
                return h;
            }
        }

        public override BaseEditor GetEditorControl()
        {
            return new PropertyEditor();
        }
    }
}
