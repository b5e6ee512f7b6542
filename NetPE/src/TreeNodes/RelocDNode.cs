/*
 * Tree node for the relocation data directory, shown with the directory icon.
 */
using System.Windows.Forms;
using NetPE.Core;
using NetPE.Core.Pe;
using NetPE;
using NetPE.Core.DataDirectories;

namespace NetPE.TreeNodes
{
	public class RelocDNode:BaseNode
	{
		private NetPE.Core.DataDirectories.DataDirectory hdr;

		public RelocDNode(DataDirectory hdr):base(hdr)
		{			
			this.hdr =hdr;
			Text = "Relocation Directory";
			ImageIndex = SelectedImageIndex = NodeType.Directory;
		}
		public override object Data
		{
			get
			{
				return hdr;
			}
		}
		/// <summary>
		/// Each call builds a new editor for relocation blocks with no object set; BaseEditor shows
		/// nothing until a caller assigns Object.
		/// </summary>
		public override BaseEditor GetEditorControl()
		{
			CollectionEditor<RelocationDirectory.RelocationBlock> ed = new CollectionEditor<RelocationDirectory.RelocationBlock>();
			ed.PropertyName = "PageRva";
			return ed;
		}
	}
}
