/*
 * A small dialog that lists every name of the value's enum type, with the current value selected.
 * Changing the selection parses the chosen name back into the enum type and stores it in Object.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace NetPE.Dialogs
{
    /// <summary>
    /// Picks one value of a plain enum; Object is the value chosen.
    /// </summary>
    public class EnumDialog : BaseDialog
    {
        private ListBox list;

        public EnumDialog(object obj)
            : base(obj)
        {
            list = new ListBox();
            list.BackColor = Color.Black;
            list.ForeColor = Color.White;
            list.BorderStyle = BorderStyle.None;
            list.IntegralHeight = false;
            list.Location = new Point(12, 12);
            list.Size = new Size(220, 141);
            list.Items.AddRange(Enum.GetNames(obj.GetType()));
            // The selection is set before the handler is attached, so showing the current value
            // does not write Object. A value with no single name, such as a combination of flags,
            // gets no selection, because Enum.GetName returns null for it.
            list.SelectedItem = Enum.GetName(obj.GetType(), obj);
            list.SelectedIndexChanged += new EventHandler(Selected);
            Button ok = new Button();
            ok.DialogResult = DialogResult.OK;
            ok.FlatStyle = FlatStyle.Popup;
            ok.Location = new Point(89, 159);
            ok.Size = new Size(67, 23);
            ok.Text = "OK";
            Controls.Add(list);
            Controls.Add(ok);
            ClientSize = new Size(244, 194);
            Text = obj.GetType().Name;
        }

        private void Selected(object sender, EventArgs e)
        {
            // Object changes as soon as the selection changes, not only when OK is pressed.
            Object = Enum.Parse(Object.GetType(), (string)list.SelectedItem);
        }
    }
}
