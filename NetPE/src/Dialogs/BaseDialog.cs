/*
 * A black, fixed tool-window form that keeps the object it was opened for; subclasses may override
 * Object to hold it elsewhere.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace NetPE.Dialogs
{
	public class BaseDialog : Form
	{
		private object obj;

		public BaseDialog(object obj)
		{
			this.obj = obj;
			BackColor = Color.Black;
			ForeColor = Color.White;
			FormBorderStyle = FormBorderStyle.FixedToolWindow;
		}

		public virtual object Object
		{
			get
			{
				return obj;
			}
			protected set
			{
				obj = value;
			}
		}

	}
}
