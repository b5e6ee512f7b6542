/*
 * Tree node wrapping a VirtualStream, shown with the stream icon.
 */
using System.Windows.Forms;
using NetPE.Core;
using NetPE.Core.Pe;
using NetPE;

namespace NetPE.TreeNodes
{
    public class VirtualSpaceNode : BaseNode
    {
        private NetPE.Core.Pe.VirtualStream str;

        public VirtualSpaceNode(VirtualStream str) : base(str)
        {
            this.str = str;
            Text = "Virtual Space";
			ImageIndex = SelectedImageIndex = NodeType.Stream;
		}
		public override object Data
		{
			get
			{
				return str;
			}
		}
		/// <summary>
		/// A new StreamHexEditor is built per call with no object set; BaseEditor only refreshes
		/// once Object is assigned.
		/// </summary>
		public override BaseEditor GetEditorControl()
		{
			return new StreamHexEditor();
		}
	}
}
