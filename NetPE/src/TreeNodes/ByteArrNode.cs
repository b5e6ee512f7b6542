/*
 * Tree node that shows a raw byte array under a given label, keeps the array as its Data and opens
 * it in a HexEditor.
 */
namespace NetPE.TreeNodes
{
    class ByteArrNode:BaseNode
    {
        private byte[] b;
        public ByteArrNode(byte[] b,string txt):base(b)
        {
            this.b = b;
            Text = txt;
            ImageIndex = SelectedImageIndex = NodeType.Header;
        }

        #region BaseNode Members

        public override object Data
        {
            get { return b; }
        }

        public override BaseEditor GetEditorControl()
        {
            return new HexEditor();
        }
        #endregion
    }
}
