/*
 * Opens a dialog that edits a list of T in one of three editors, chosen by T: a primitive
 * collection editor when T's type code is not Object, an editable collection editor when T has a
 * public parameterless constructor, and a read-only collection editor otherwise.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace NetPE.Dialogs
{
    public class CollectionDialog<T> : BaseDialog where T: class, new()
    {
        public CollectionDialog(IList<T> val) : base(val)
        {
            if (Type.GetTypeCode(typeof(T)) != TypeCode.Object)
            {
                var e = new NetPE.PrimitiveCollectionEditor<T>();
                e.Dock = DockStyle.Fill;
                Controls.Add(e);
                e.Object = val;
            }
            else if (typeof(T).GetConstructor(Type.EmptyTypes) != null)
            {
                var e = new NetPE.CollectionEditor<T>();
                e.Dock = DockStyle.Fill;
                Controls.Add(e);
                e.Object = val;
            }
            else
            {
                var e = new NetPE.ReadonlyCollectionEditor<T>();
                e.Dock = DockStyle.Fill;
                Controls.Add(e);
                e.Object = val;
            }

            // Each branch docks its editor to Fill, so the editor takes the whole client area at
            // this size.
            ClientSize = new System.Drawing.Size(650, 350);
        }
    }
}
