/*
 * Lets the user pick a metadata table type and add an empty table of that type to the TablesHeap
 * shown by an MdTablesEditor. A tree node tagged with the new table is added to that editor's
 * tree.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using NetPE.Core;
using NetPE.Core.Metadata.Tables;
using NetPE.Core.Metadata.Heaps;


namespace NetPE.Dialogs
{
	public class NewTableDialog:BaseDialog
	{
		private System.ComponentModel.IContainer components;
		private ComboBox comboBox1;
		private Button button1;

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			comboBox1 = new ComboBox();
			button1 = new Button();
			SuspendLayout();
			comboBox1.BackColor = Color.Black;
			comboBox1.DropDownStyle = ComboBoxStyle.DropDownList;
			comboBox1.FlatStyle = FlatStyle.Popup;
			comboBox1.ForeColor = Color.White;
			comboBox1.FormattingEnabled = true;
			comboBox1.Items.AddRange(new object[] {
				"Assembly",
				"AssemblyOS",
				"AssemblyProcessor",
				"AssemblyRef",
				"AssemblyRefOS",
				"AssemblyRefProcessor",
				"ClassLayout",
				"Constant",
				"CustomAttribute",
				"DeclSecurity",
				"ENCLog",
				"ENCMap",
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
				"MethodDef",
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
				"StandAloneSig",
				"TypeDef",
				"TypeRef",
				"TypeSpec"});
			comboBox1.Location = new Point(12, 12);
			comboBox1.Name = "comboBox1";
			comboBox1.Size = new Size(136, 21);
			comboBox1.TabIndex = 0;
			button1.DialogResult = DialogResult.OK;
			button1.FlatStyle = FlatStyle.Popup;
			button1.Location = new Point(43, 39);
			button1.Name = "button1";
			button1.Size = new Size(75, 26);
			button1.TabIndex = 1;
			button1.Text = "OK";
			button1.UseVisualStyleBackColor = true;
			button1.Click += new EventHandler(button1_Click);
			AutoScaleDimensions = new SizeF(6F, 13F);
			AutoScaleMode = AutoScaleMode.Font;
			BackColor = Color.Black;
			ClientSize = new Size(160, 77);
			Controls.Add(button1);
			Controls.Add(comboBox1);
			ForeColor = Color.White;
			FormBorderStyle = FormBorderStyle.FixedToolWindow;
			Name = "NewTableDialog";
			Text = "New Table...";
			ResumeLayout(false);
		}

		public NewTableDialog(MdTablesEditor h):base(h)
		{
            InitializeComponent();
		}

		/// <summary>
		/// The button sets the form's DialogResult to OK before this handler runs. A duplicate
		/// therefore still closes the dialog, while the catch resets the result to None to keep it
		/// open.
		/// </summary>
		private void button1_Click(object sender, EventArgs e)
		{
            try
            {
				// Enum.Parse throws when the chosen text names no TableType member, and the catch
				// reports it.
				TableType tp = (TableType)Enum.Parse(typeof(TableType), comboBox1.Text);
                if (((Object as MdTablesEditor).Object as TablesHeap)[tp] != null)
                {
                    MessageBox.Show("Already exist!");
                    return;
                }

				((Object as MdTablesEditor).Object as TablesHeap)[tp] = new MetadataTable((Object as MdTablesEditor).Object as TablesHeap, tp);
				
                // The node is added at the tree's top level, and its Tag is the table just stored
                // in the heap.
                TreeNodeCollection coll =(Object as MdTablesEditor).treeView1.Nodes;
                TreeNode nn= new TreeNode(tp.ToString());

				nn.Tag = ((Object as MdTablesEditor).Object as TablesHeap)[tp];
                coll.Add(nn);
            }
            catch 
            {
                MessageBox.Show("Error!");
                DialogResult = DialogResult.None;
            }
		}
	}
}
