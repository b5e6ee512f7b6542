/*
 * Edits one MetadataToken held in Object through a combo box for its type and a hex spinner for
 * its index. RefreshData copies the token into the controls, and valChanged copies the controls
 * back into the token and raises ValueChanged, while the refreshing flag keeps the two directions
 * apart.
 */
using Windows = System.Windows.Forms;
using Drawing = System.Drawing;
using Reflection = System.Reflection;
using NetPE.Core.Metadata;
using System.Collections.Generic;

namespace NetPE
{
	/// <summary>
	/// Picks a metadata token's table type from the combo box and its index from the spinner, and
	/// edits the token in place.
	/// </summary>
	public class MetadataTokenEditor : BaseEditor
	{
		bool refreshing;
		public MetadataTokenEditor(NetPE.Core.Metadata.MetadataToken tkn)
		{
			InitializeComponent();
			this.Object = tkn;
		}
		protected override void RefreshData()
		{
			// Setting the controls raises valChanged. The flag stops those calls from writing the
			// token back half-updated.
			refreshing = true;
			comboBox1.SelectedItem = (Object as NetPE.Core.Metadata.MetadataToken).Type.ToString();
			numericUpDown1.Value = (Object as NetPE.Core.Metadata.MetadataToken).Index;
			refreshing = false;
		}

		/// <summary>
		/// This handler is wired to the combo's SelectedIndexChanged and to the spinner's
		/// ValueChanged and TextChanged, so one edit can run it more than once, and each run
		/// rewrites both fields from the controls.
		/// </summary>
		private void valChanged(object sender, System.EventArgs e)
		{
			if (refreshing) return;
			// The combo names are parsed as MetadataTokenType, so each entry must match an enum
			// member name. A failed parse is swallowed and ValueChanged is not raised.
			try
			{
				(Object as NetPE.Core.Metadata.MetadataToken).Type = (NetPE.Core.Metadata.MetadataTokenType)System.Enum.Parse(typeof(NetPE.Core.Metadata.MetadataTokenType), comboBox1.SelectedItem.ToString());
				// The index is read from the box's text: Mono's spinner keeps a typed number out of
				// Value when the box loses focus.
				(Object as NetPE.Core.Metadata.MetadataToken).Index = uint.Parse(numericUpDown1.Text, System.Globalization.NumberStyles.HexNumber);
				// If the type is set but the index text fails to parse, the token keeps the new
				// type and no ValueChanged is raised.
				if (ValueChanged != null)
					ValueChanged(this, new System.EventArgs());
			}
			catch
			{

			}
		}
		public event System.EventHandler ValueChanged;

		private System.ComponentModel.IContainer components;
		private Windows.ComboBox comboBox1;
		private Windows.NumericUpDown numericUpDown1;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.comboBox1 = new System.Windows.Forms.ComboBox();
			this.numericUpDown1 = new System.Windows.Forms.NumericUpDown();
			((System.ComponentModel.ISupportInitialize)(this.numericUpDown1)).BeginInit();
			this.SuspendLayout();
			// 
			// comboBox1
			// 
			this.comboBox1.BackColor = System.Drawing.Color.Black;
			this.comboBox1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBox1.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.comboBox1.ForeColor = System.Drawing.Color.White;
			this.comboBox1.FormattingEnabled = true;
			this.comboBox1.Items.AddRange(new object[] {
            "Assembly",
            "AssemblyOS",
            "AssemblyProcessor",
            "AssemblyRef",
            "AssemblyRefOS",
            "AssemblyRefProcessor",
            "ClassLayout",
            "Constant",
            "CustomAttribute",
            "Permission",
            "EventMap",
            "Event",
            "EventPtr",
            "ExportedType",
            "Field",
            "FieldLayout",
            "FieldMarshal",
            "FieldPtr",
            "FieldRVA",
            "File",
            "GenericParam",
            "GenericParamConstraint",
            "ImplMap",
            "InterfaceImpl",
            "ManifestResource",
            "MemberRef",
            "Method",
            "MethodImpl",
            "MethodPtr",
            "MethodSemantics",
            "MethodSpec",
            "Module",
            "ModuleRef",
            "NestedClass",
            "Param",
            "ParamPtr",
            "Property",
            "PropertyMap",
            "PropertyPtr",
            "Signature",
            "TypeDef",
            "TypeRef",
            "TypeSpec",
            "String",
            "Name"});
			this.comboBox1.Location = new System.Drawing.Point(2, 2);
			this.comboBox1.Name = "comboBox1";
			this.comboBox1.Size = new System.Drawing.Size(86, 21);
			this.comboBox1.SelectedIndexChanged += new System.EventHandler(this.valChanged);
			this.comboBox1.TabIndex = 0;
			// 
			// numericUpDown1
			// 
			this.numericUpDown1.BackColor = System.Drawing.Color.Black;
			this.numericUpDown1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.numericUpDown1.ForeColor = System.Drawing.Color.White;
			this.numericUpDown1.Hexadecimal = true;
			this.numericUpDown1.Location = new System.Drawing.Point(90, 2);
			this.numericUpDown1.Maximum = new decimal(new int[] {
            2147483647,
            0,
            0,
            0});
			this.numericUpDown1.Name = "numericUpDown1";
			this.numericUpDown1.Size = new System.Drawing.Size(73, 20);
			this.numericUpDown1.ValueChanged += new System.EventHandler(this.valChanged);
			this.numericUpDown1.TextChanged += new System.EventHandler(this.valChanged);
			this.numericUpDown1.TabIndex = 1;
			// 
			// MetadataTokenEditor
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.Black;
			this.ClientSize = new System.Drawing.Size(200, 32);
			this.Controls.Add(this.numericUpDown1);
			this.Controls.Add(this.comboBox1);
			this.ForeColor = System.Drawing.Color.White;
			((System.ComponentModel.ISupportInitialize)(this.numericUpDown1)).EndInit();
			this.ResumeLayout(false);
		}
	}
}
