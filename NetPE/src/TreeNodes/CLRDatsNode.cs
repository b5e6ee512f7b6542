/*
 * Tree node for a CLRDatas collection, labelled "CLR Datas" with the header icon; Data returns the
 * collection, and its editor is a collection editor of CLRData items named by their Address
 * property.
 */
using NetPE.Core.DataDirectories;

namespace NetPE.TreeNodes
{
    /// <summary>
    /// Nodify CLRDatas
    /// </summary>
    class CLRDatsNode : BaseNode
    {
        private CLRDatas dat;

        public CLRDatsNode(CLRDatas dat) : base(dat)
        {
            this.dat = dat;
            Text = "CLR Datas";
            ImageIndex = SelectedImageIndex = NodeType.Header;
        }

        public override object Data
        {
            get
            {
                return dat;
            }
        }

        public override BaseEditor GetEditorControl()
        {
            var e = new CollectionEditor<CLRData>();
            e.PropertyName = "Address";
            return e;
        }
    }
}
