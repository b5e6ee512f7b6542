/*
 * Shows a byte array in a HexEditor that fills the dialog.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace NetPE.Dialogs
{
	public class HexDialog : BaseDialog
	{
		private HexEditor etr;

		public HexDialog(byte[] val):base(val)
		{

			etr = new HexEditor();
			etr.Object = val;
			etr.Dock = DockStyle.Fill;
			ClientSize = new Size(650, 350);
			Controls.Add(etr);
		}

		/// <summary>
		/// Object goes through the editor, not the base field, so it reflects whatever object the
		/// editor holds.
		/// </summary>
		public override object Object
		{
			get
			{
				return etr.Object;
			}
			protected set
			{
				etr.Object = value;
			}
		}
	}
}
