/*
 * Edits the heap value that one token cell of a metadata row points to, as raw bytes in a hex
 * editor. The cell holds a token provider whose Container is the heap, and that heap's GetValue
 * and Resolve are called through reflection because its type varies. The bytes depend on the
 * column type: a GUID gives its 16 bytes, a blob its raw bytes, user strings UTF-16 and strings
 * UTF-8. Changing the index resolves a new token into the row at once, and closing the form
 * converts the bytes back and stores them through the heap's SetValue.
 */
using NetPE.Core.Metadata;
using NetPE.Core.Metadata.Heaps;
using NetPE.Core.Metadata.Tables;
using Reflection = System.Reflection;

using Windows = System.Windows.Forms;
using Drawing = System.Drawing;
using System;
namespace NetPE.Dialogs
{
	public class TokenDialog : Windows.Form
	{
		System.ComponentModel.IContainer components;
		HexEditor hexEditor1;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.hexEditor1 = new NetPE.HexEditor();
			this.numericUpDown1 = new System.Windows.Forms.NumericUpDown();
			this.label1 = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize)(this.numericUpDown1)).BeginInit();
			this.SuspendLayout();
			// 
			// hexEditor1
			// 
			this.hexEditor1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
			this.hexEditor1.Font = new System.Drawing.Font("Courier New", 8F);
			this.hexEditor1.Location = new System.Drawing.Point(12, 38);
			this.hexEditor1.Name = "hexEditor1";
			this.hexEditor1.Object = null;
			this.hexEditor1.Size = new System.Drawing.Size(575, 272);
			this.hexEditor1.TabIndex = 0;
			this.hexEditor1.Text = "hexEditor1";
			// 
			// numericUpDown1
			// 
			this.numericUpDown1.BackColor = System.Drawing.Color.Black;
			this.numericUpDown1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.numericUpDown1.ForeColor = System.Drawing.Color.White;
			this.numericUpDown1.Hexadecimal = true;
			this.numericUpDown1.Location = new System.Drawing.Point(94, 12);
			this.numericUpDown1.Maximum = new decimal(new int[] {
            2147483647,
            0,
            0,
            0});
			this.numericUpDown1.Name = "numericUpDown1";
			this.numericUpDown1.Size = new System.Drawing.Size(90, 20);
			this.numericUpDown1.TabIndex = 1;
			this.numericUpDown1.ValueChanged += new System.EventHandler(this.numericUpDown1_ValueChanged);
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(12, 14);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(76, 13);
			this.label1.TabIndex = 3;
			this.label1.Text = "Token Index : ";
			// 
			// TokenDialog
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.Black;
			this.ClientSize = new System.Drawing.Size(596, 322);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.numericUpDown1);
			this.Controls.Add(this.hexEditor1);
			this.ForeColor = System.Drawing.Color.White;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Name = "TokenDialog";
			this.Text = "Edit Token...";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.TokenDialog_FormClosing);
			((System.ComponentModel.ISupportInitialize)(this.numericUpDown1)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

		/// <summary>
		/// These two fields locate the edited cell; every handler reads the current token through
		/// row[col.Index] rather than keeping its own copy.
		/// </summary>
		MetadataRow row;
		MetadataColumn col;
		public TokenDialog(MetadataRow row, MetadataColumn col)
		{
			InitializeComponent();

			this.row = row;
			this.col = col;
			MetadataTokenProvider provider = row[col.Index] as MetadataTokenProvider;
			Type t = provider.Container.GetType();
			// Setting Value raises ValueChanged whenever the index differs from the current value,
			// so the handler may resolve and load the data before the block below loads it again.
			numericUpDown1.Value = provider.Token.Index;
			try
			{
				byte[] data = null;
				// Column types other than the four listed leave data null, so the hex editor is
				// left empty.
				switch (col.Type.FullName)
				{
					case "NetPE.Core.Metadata.GUIDToken":
						data = (((Guid)t.GetMethod("GetValue").Invoke(provider.Container, new object[] { provider })).ToByteArray());
						break;
					case "NetPE.Core.Metadata.BlobToken":
						data = t.GetMethod("GetValue").Invoke(provider.Container, new object[] { provider }) as byte[];
						break;
					case "NetPE.Core.Metadata.USToken":
						data = System.Text.Encoding.Unicode.GetBytes(t.GetMethod("GetValue").Invoke(provider.Container, new object[] { provider }) as string);
						break;
					case "NetPE.Core.Metadata.StringToken":
						data = System.Text.Encoding.UTF8.GetBytes(t.GetMethod("GetValue").Invoke(provider.Container, new object[] { provider }) as string);
						break;
				}
				hexEditor1.Object = data;
			}
			catch
			{
				// Any failure during lookup or conversion shows only this message, and the editor
				// keeps its earlier contents.
				Windows.MessageBox.Show("Wrong Token");
			}
		}
		private void numericUpDown1_ValueChanged(object sender, EventArgs e)
		{
			MetadataTokenProvider provider = row[col.Index] as MetadataTokenProvider;
			Type t = provider.Container.GetType();
			// The new index is wrapped in a token of type Empty and resolved by the heap; the
			// result replaces the cell right away, before the dialog closes.
			provider = (MetadataTokenProvider)t.GetMethod("Resolve").Invoke(provider.Container, new object[] { new MetadataToken(MetadataTokenType.Empty, (uint)numericUpDown1.Value) });
			row[col.Index] = provider;
			try
			{
				byte[] data = null;
				switch (col.Type.FullName)
				{
					case "NetPE.Core.Metadata.GUIDToken":
						data = (((Guid)t.GetMethod("GetValue").Invoke(provider.Container, new object[] { provider })).ToByteArray());
						break;
					case "NetPE.Core.Metadata.BlobToken":
						data = t.GetMethod("GetValue").Invoke(provider.Container, new object[] { provider }) as byte[];
						break;
					case "NetPE.Core.Metadata.USToken":
						data = System.Text.Encoding.Unicode.GetBytes(t.GetMethod("GetValue").Invoke(provider.Container, new object[] { provider }) as string);
						break;
					case "NetPE.Core.Metadata.StringToken":
						data = System.Text.Encoding.UTF8.GetBytes(t.GetMethod("GetValue").Invoke(provider.Container, new object[] { provider }) as string);
						break;
				}
				hexEditor1.Object = data;
			}
			catch
			{
				Windows.MessageBox.Show("Wrong Token");
			}
		}
		/// <summary>
		/// A failure is shown as a message, and the dialog still closes.
		/// </summary>
		private void TokenDialog_FormClosing(object sender, Windows.FormClosingEventArgs e)
		{
			try
			{
				switch (col.Type.FullName)
				{
					case "NetPE.Core.Metadata.GUIDToken":
						GUIDToken gtkn = row[col.Index] as GUIDToken;
						GUIDHeap gheap = gtkn.Container as NetPE.Core.Metadata.Heaps.GUIDHeap;
						// Guid(byte[]) needs exactly 16 bytes, so any other length returns without
						// saving and shows no message.
						if ((hexEditor1.Object as byte[]).Length != 16)
							return;
						gheap.SetValue(gtkn, new Guid(hexEditor1.Object as byte[]));
						row[col.Index] = gtkn;
						break;
					case "NetPE.Core.Metadata.BlobToken":
						BlobToken blbtkn = row[col.Index] as BlobToken;
						BlobHeap blobheap = blbtkn.Container as BlobHeap;
						blobheap.SetValue(blbtkn, hexEditor1.Object as byte[]);
						row[col.Index] = blbtkn;
						break;
					case "NetPE.Core.Metadata.USToken":
						USToken ustkn = row[col.Index] as USToken;
						USHeap usheap = ustkn.Container as USHeap;
						// The bytes are decoded the same way they were encoded when loaded: UTF-16
						// for user strings here and UTF-8 for strings below.
						usheap.SetValue(ustkn, System.Text.Encoding.Unicode.GetString(hexEditor1.Object as byte[]));
						row[col.Index] = ustkn;
						break;
					case "NetPE.Core.Metadata.StringToken":
						StringToken strtkn = row[col.Index] as StringToken;
						StringsHeap strheap = strtkn.Container as StringsHeap;
						strheap.SetValue(strtkn, System.Text.Encoding.UTF8.GetString(hexEditor1.Object as byte[]));
						row[col.Index] = strtkn;
						break;
				}
			}
			catch (Exception ex)
			{
				Windows.MessageBox.Show("The value was not saved: " + ex.Message);
			}
		}
		private Windows.NumericUpDown numericUpDown1;
		private Windows.Label label1;
	}
}
