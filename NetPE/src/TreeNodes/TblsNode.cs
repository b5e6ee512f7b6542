/*
 * Tree node labelled Tables for a metadata tables heap. It returns the heap as Data and edits it
 * in a new MdTablesEditor.
 */
using NetPE.Core.Metadata.Heaps;

namespace NetPE.TreeNodes
{
    class TblsNode : BaseNode
    {
        TablesHeap h;
        public TblsNode(TablesHeap h)
            : base(h)
        {
            this.h = h;
            Text = "Tables";
            ImageIndex = SelectedImageIndex = NodeType.Directory;
        }

        public override object Data
        {
            get { return h; }
        }

        public override BaseEditor GetEditorControl()
        {
            return new MdTablesEditor();
        }
    }
}
