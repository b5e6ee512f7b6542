/*
 * Tree node for the section headers, shown with the header icon. Each GetEditorControl call
 * returns a new SectionEditor.
 */
using System.Windows.Forms;
using NetPE.Core;
using NetPE.Core.Pe;
using NetPE;

namespace NetPE.TreeNodes
{
	public class SectionsNode:BaseNode
	{
		private NetPE.Core.Pe.SectionHeaders hdr;

		public SectionsNode(SectionHeaders hdr):base(hdr)
		{			
			this.hdr =hdr;
			Text = "Sections";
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
			return new SectionEditor();
		}
	}
}
