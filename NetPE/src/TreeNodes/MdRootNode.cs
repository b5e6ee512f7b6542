using NetPE.Core.Metadata;

namespace NetPE.TreeNodes
{
    /// <summary>
    /// Tree node for the metadata root, with one child per stream in the root's order; the
    /// root editor keeps the two in step.
    /// </summary>
    public class MdRootNode : BaseNode
    {
        private MetadataRoot root;

        public MdRootNode(MetadataRoot root)
            : base(root)
        {
            this.root = root;
            Text = "Metadata";
            ImageIndex = SelectedImageIndex = NodeType.Directory;
            foreach (MetadataStream s in root)
                Nodes.Add(new MdStreamNode(s));
        }

        public override object Data
        {
            get { return root; }
        }

        public override BaseEditor GetEditorControl()
        {
            return new MdRootEditor(this);
        }
    }
}
