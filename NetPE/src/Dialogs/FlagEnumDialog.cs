/*
 * Edits a flags enum value as a checked list with one row per enum name. GetValue widens every
 * value to ulong, so the same bit tests work for any integral underlying type. Checking or
 * unchecking a row ORs in or clears that member's bits in the base dialog's Object, and
 * Enum.ToObject rebuilds the value as the same enum type.
 */
using System;
using System.Windows.Forms;

namespace NetPE.Dialogs
{
    public class FlagEnumDialog:BaseDialog
    {
        
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.CheckedListBox checkedListBox1;
        private System.Windows.Forms.Button button1;
        /// <summary>
        /// Pulire le risorse in uso.
        /// </summary>
        /// <param name="disposing">ossia true se le risorse gestite devono essere eliminate; false in caso contrario.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Codice generato da Progettazione Windows Form

        /// <summary>
        /// Metodo necessario per il supporto della finestra di progettazione. Non modificare
        /// il contenuto del metodo con l'editor di codice.
        /// </summary>
        private void InitializeComponent()
        {
            this.checkedListBox1 = new System.Windows.Forms.CheckedListBox();
            this.button1 = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // checkedListBox1
            // 
            this.checkedListBox1.BackColor = System.Drawing.Color.Black;
            this.checkedListBox1.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.checkedListBox1.CheckOnClick = true;
            this.checkedListBox1.ForeColor = System.Drawing.Color.White;
            this.checkedListBox1.FormattingEnabled = true;
            this.checkedListBox1.IntegralHeight = false;
            this.checkedListBox1.Location = new System.Drawing.Point(12, 12);
            this.checkedListBox1.Name = "checkedListBox1";
            this.checkedListBox1.Size = new System.Drawing.Size(220, 141);
            this.checkedListBox1.TabIndex = 0;
            this.checkedListBox1.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.checkedListBox1_ItemCheck);
            // 
            // button1
            // 
            this.button1.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.button1.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.button1.Location = new System.Drawing.Point(89, 159);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(67, 23);
            this.button1.TabIndex = 3;
            this.button1.Text = "OK";
            this.button1.UseVisualStyleBackColor = true;
            // 
            // FlagEnumDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Black;
            this.ClientSize = new System.Drawing.Size(244, 194);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.checkedListBox1);
            this.ForeColor = System.Drawing.Color.White;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "FlagEnumDialog";
            this.ResumeLayout(false);

        }

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="FlagEnumDialog"/> class.
        /// </summary>
        public FlagEnumDialog(object obj)
            : base(obj)
        {
            InitializeComponent();
            ulong sel = GetValue(obj);
            string[] names = Enum.GetNames(obj.GetType());
            Array values = Enum.GetValues(obj.GetType());
            // Row i lines up with values[i] because GetNames and GetValues list members in the
            // same order, and the ItemCheck handler relies on this to map e.Index back to a value.
            for (int i = 0; i < names.Length; i++)
            {
                checkedListBox1.Items.Add(names[i]);
                ulong val = GetValue(values.GetValue(i));
                // A row is checked only when all of its bits are set: with sel 0b101, member 0b100
                // is checked but 0b110 is not, and a zero-valued member is always checked.
                if ((sel & val) == val)
                    checkedListBox1.SetItemChecked(i, true);
            }
            this.Text = obj.GetType().Name;
        }
        private ulong GetValue(object obj)
        {
            Type typ = obj.GetType();
            // A boxed enum is reduced to its underlying integral type, and other boxed integers
            // are used as they are.
            if (typ.BaseType.FullName == "System.Enum")
                typ = Enum.GetUnderlyingType(typ);
            switch (typ.FullName)
            {
                case "System.Byte":
                    return (byte)obj;
                case "System.UInt16":
                    return (ushort)obj;
                case "System.UInt32":
                    return (uint)obj;
                case "System.UInt64":
                    return (ulong)obj;
                case "System.Int16":
                    // Signed values are sign-extended, so (short)-1 becomes 0xFFFFFFFFFFFFFFFF.
                    return (ulong)(short)obj;
                case "System.Int32":
                    return (ulong)(int)obj;
                case "System.Int64":
                    return (ulong)(long)obj;
                default:
                    // Any other type, such as SByte or a non-integral value, throws here.
                    throw new InvalidOperationException();
            }
        }
        private void checkedListBox1_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            // Only Checked and Unchecked change Object; any other state leaves it as it is.
            if (e.NewValue == CheckState.Checked)
            {
                ulong val = GetValue(Enum.GetValues(Object.GetType()).GetValue(e.Index));
                ulong sel = GetValue(Object);
                sel |= val;
                Object = Enum.ToObject(Object.GetType(), sel);
            }
            else if(e.NewValue==CheckState.Unchecked)
            {
                ulong val = GetValue(Enum.GetValues(Object.GetType()).GetValue(e.Index));
                ulong sel = GetValue(Object);
                sel &= ~val;
                Object = Enum.ToObject(Object.GetType(), sel);
            }
        }
    }
}
