/*
 * Shows any object in a property editor that fills a 450 by 650 dialog; the same object is also
 * passed to the base dialog.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace NetPE.Dialogs
{
    public class PropertyDialog : BaseDialog
    {
        public PropertyDialog(object val) : base(val)
        {
            PropertyEditor c = new PropertyEditor();
            c.Object = val;
            c.Dock = DockStyle.Fill;

            ClientSize = new System.Drawing.Size(450, 650);
            Controls.Add(c);
        }
    }
}
