/*
 * Shows a list of T in a dialog of 650 by 350 client pixels, filled by a PrimitiveCollectionEditor
 * bound to that list.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace NetPE.Dialogs
{
    public class PrimitiveCollectionDialog<T> : BaseDialog
    {
        public PrimitiveCollectionDialog(IList<T> val)
            : base(val)
        {
            // Type.GetTypeCode gives Object for classes and for structs without their own type
            // code, so only types such as int, string or an enum get an editor; any other T leaves
            // the dialog empty.
            if (Type.GetTypeCode(typeof(T)) != TypeCode.Object)
            {
                PrimitiveCollectionEditor<T> ed = new PrimitiveCollectionEditor<T>();
                ed.Dock = DockStyle.Fill;
                Controls.Add(ed);
                ed.Object = val;
            }
            this.ClientSize = new Size(650, 350);
        }
    }
}
