/*
 * Tree node for the CLR data directory that builds children for its data entries, its metadata
 * root and five raw byte regions shown as ByteArrNodes. Its Data is the CLRDirectory, and
 * selecting the node opens a CLREditor that is given this node.
 */
using NetPE.Core.DataDirectories;

namespace NetPE.TreeNodes
{
    public class CLRDNode : BaseNode
    {
        private CLRDirectory hdr;
        public CLRDNode(DataDirectory hdr)
            : base(hdr)
        {
            // The argument must be a CLRDirectory; otherwise the cast gives null and building the
            // first child below throws.
            this.hdr = hdr as CLRDirectory;
            Text = "CLR Directory";
            ImageIndex = SelectedImageIndex = NodeType.Directory;
            Nodes.Add(new CLRDatsNode(this.hdr.Datas));
            Nodes.Add(new MdRootNode(this.hdr.Metadata));
            Nodes.Add(new ByteArrNode(this.hdr.Resources,"Resources"));
            Nodes.Add(new ByteArrNode(this.hdr.StrongNameSignature, "Strong Name Signature"));
            Nodes.Add(new ByteArrNode(this.hdr.CodeManagerTable, "Code Manager Table"));
            Nodes.Add(new ByteArrNode(this.hdr.ExportAddressTableJumps, "Export Address Table Jumps"));
            Nodes.Add(new ByteArrNode(this.hdr.ManagedNativeHeader, "Managed Native Header"));
        }


        #region BaseNode Members

        public override object Data
        {
            get { return hdr; }
        }

        public override BaseEditor GetEditorControl()
        {
            return new CLREditor(this);
        }
        #endregion
    }
}
