using System;
using System.Drawing;
using System.Windows.Forms;

namespace NetPE.Dialogs
{
    /// <summary>
    /// A dialog that asks for one hex value. OK hands the text, spaces removed, to Accept; text
    /// that Accept refuses gives a message and the dialog stays open.
    /// </summary>
    public abstract class HexInputDialog : BaseDialog
    {
        private TextBox text;

        protected HexInputDialog(string title, string label)
            : base(null)
        {
            text = new TextBox();
            text.BackColor = Color.Black;
            text.ForeColor = Color.White;
            text.BorderStyle = BorderStyle.FixedSingle;
            text.Location = new Point(12, 32);
            text.Width = 200;
            Button ok = new Button();
            ok.Text = "OK";
            ok.FlatStyle = FlatStyle.Popup;
            ok.Location = new Point(78, 62);
            ok.Size = new Size(67, 23);
            ok.Click += new EventHandler(OkClick);
            Controls.Add(new Label() { Text = label, Location = new Point(12, 12), AutoSize = true });
            Controls.Add(text);
            Controls.Add(ok);
            AcceptButton = ok;
            ClientSize = new Size(224, 96);
            Text = title;
        }

        private void OkClick(object sender, EventArgs e)
        {
            if (Accept(text.Text.Replace(" ", "")))
                DialogResult = DialogResult.OK;
            else
                MessageBox.Show("Not a valid hex value!");
        }

        /// <summary>
        /// Takes the value and returns true, or returns false when the text is not one.
        /// </summary>
        protected abstract bool Accept(string hex);
    }
}
