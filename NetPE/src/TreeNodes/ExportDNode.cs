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
            // Image index 2 is the one the other directory nodes use.
            ImageIndex = SelectedImageIndex = 2;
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
