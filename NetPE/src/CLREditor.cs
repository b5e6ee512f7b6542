/*
 * Builds an editing grid for a CLR directory: a header row, one row each for Size, the two runtime
 * version numbers and Flags, and an entry-point row at the bottom. RefreshData creates a control
 * for each value by its property type and tags it with its PropertyInfo. PropChanged writes
 * text-box edits back through reflection when a box loses focus. ShowEditDialog edits Flags and
 * other non-text values in a dialog. The entry-point box shows either EntryPointCodes or
 * EntryPointToken, depending on the NativeEntryPoint flag, so it is refreshed whenever Flags
 * changes.
 */
using Windows = System.Windows.Forms;
using InvalidOperationException = System.InvalidOperationException;
using Drawing = System.Drawing;
using Reflection = System.Reflection;
using System;
using NetPE.Core.Metadata;
using NetPE.Core.DataDirectories;

namespace NetPE
{
	public class CLREditor : NetPE.BaseEditor
	{
		NetPE.TreeNodes.CLRDNode n;
		/// <summary>
		/// The grid has two fixed 200-pixel columns, names on the left and values on the right, and
		/// it is rebuilt by RefreshData.
		/// </summary>
		Windows.TableLayoutPanel panel;

		public CLREditor(NetPE.TreeNodes.CLRDNode n)
		{
			this.n = n;
			this.DoubleBuffered = true;
			panel = new Windows.TableLayoutPanel();
			panel.ColumnCount = 2;
			panel.Location = Drawing.Point.Empty;
			panel.AutoSize = true;
			panel.ColumnStyles.Add(new Windows.ColumnStyle(Windows.SizeType.Absolute, 200));
			panel.ColumnStyles.Add(new Windows.ColumnStyle(Windows.SizeType.Absolute, 200));
			panel.CellBorderStyle = Windows.TableLayoutPanelCellBorderStyle.Single;
			panel.Padding = new Windows.Padding(5);
			this.Controls.Add(panel);
		}

		/// <summary>
		/// Clears the grid and builds it again from the current values, so it always reflects the
		/// stored state: row 0 holds the headers, rows 1 to 4 the listed properties and row 5 the
		/// entry point.
		/// </summary>
		protected override void RefreshData()
		{
			panel.SuspendLayout();
			panel.Controls.Clear();

			// The order of this array sets the rows, so Size lands in row 1 and Flags in row 4;
			// the entry-point row is fixed at 5 right after them.
			Reflection.PropertyInfo[] properties = new Reflection.PropertyInfo[]{
				typeof(CLRDirectory).GetProperty("Size"),
				typeof(CLRDirectory).GetProperty("MajorRuntimeVersion"),
				typeof(CLRDirectory).GetProperty("MinorRuntimeVersion"),
				typeof(CLRDirectory).GetProperty("Flags")
			};
			panel.RowCount = 6; // +1 for the entry point
			panel.Controls.Add(new Windows.Label() { Text = "Name", Dock = Windows.DockStyle.Fill, AutoSize = false, TextAlign = Drawing.ContentAlignment.MiddleCenter }, 0, 0);
			panel.Controls.Add(new Windows.Label() { Text = "Value", Dock = Windows.DockStyle.Fill, AutoSize = false, TextAlign = Drawing.ContentAlignment.MiddleCenter }, 1, 0);
			for (int i = 0; i < properties.Length; i++)
			{
				panel.Controls.Add(new Windows.Label() { Text = properties[i].Name, Dock = Windows.DockStyle.Fill, AutoSize = false, TextAlign = Drawing.ContentAlignment.MiddleCenter }, 0, i + 1);

				// The editor is chosen by the property type's full name: Rva is shown with its
				// ToString, UInt16 as four hex digits (2 becomes "0002"), UInt32 as eight, and any
				// other type, such as the Flags enum, gets a button instead.
				switch (properties[i].PropertyType.FullName)
				{
					case "NetPE.Core.Rva":
						{
							Windows.TextBox text = new Windows.TextBox();
							text.BackColor = Drawing.Color.Black;
							text.ForeColor = Drawing.Color.White;
							text.BorderStyle = Windows.BorderStyle.None;
							text.TextAlign = Windows.HorizontalAlignment.Center;
							text.Width = 200;
							text.Anchor = Windows.AnchorStyles.None;
							text.Text = properties[i].GetValue(Object, null).ToString();
							text.LostFocus += new EventHandler(PropChanged);
							// The Tag lets PropChanged find the property to write; the entry-point
							// box below gets no Tag, and PropChanged uses that to recognise it.
							text.Tag = properties[i];
							this.panel.Controls.Add(text, 1, i + 1);
						}
						break;
					case "System.UInt16":
						{
							Windows.TextBox text = new Windows.TextBox();
							text.BackColor = Drawing.Color.Black;
							text.ForeColor = Drawing.Color.White;
							text.BorderStyle = Windows.BorderStyle.None;
							text.TextAlign = Windows.HorizontalAlignment.Center;
							text.Width = 200;
							text.Anchor = Windows.AnchorStyles.None;
							text.Text = ((UInt16)properties[i].GetValue(Object, null)).ToString("x4");
							text.LostFocus += new EventHandler(PropChanged);
							text.Tag = properties[i];
							this.panel.Controls.Add(text, 1, i + 1);
						}
						break;
					case "System.UInt32":
						{
							Windows.TextBox text = new Windows.TextBox();
							text.BackColor = Drawing.Color.Black;
							text.ForeColor = Drawing.Color.White;
							text.BorderStyle = Windows.BorderStyle.None;
							text.TextAlign = Windows.HorizontalAlignment.Center;
							text.Width = 200;
							text.Anchor = Windows.AnchorStyles.None;
							text.Text = ((UInt32)properties[i].GetValue(Object, null)).ToString("x8");
							text.LostFocus += new EventHandler(PropChanged);
							text.Tag = properties[i];
							this.panel.Controls.Add(text, 1, i + 1);
						}
						break;
					default:
						{
							Windows.Button but = new Windows.Button();
							but.FlatStyle = Windows.FlatStyle.Popup;
							but.Anchor = Windows.AnchorStyles.None;
							but.Dock = Windows.DockStyle.Fill;
							// The button shows only the type's short name, because its value is
							// edited in the dialog that ShowEditDialog opens.
							but.Text = properties[i].PropertyType.Name;
							but.Click += new EventHandler(ShowEditDialog);
							but.Tag = properties[i];
							this.panel.Controls.Add(but, 1, i + 1);

						}
						break;

				}
			}
			this.panel.Controls.Add(new Windows.Label() { Text = "EntryPoint", Dock = Windows.DockStyle.Fill, AutoSize = false, TextAlign = Drawing.ContentAlignment.MiddleCenter }, 0, 5);

			// When NativeEntryPoint is set, the row shows EntryPointCodes as text; otherwise it
			// shows the token value as eight hex digits, so a value of 0x06000001 appears as
			// "06000001".
			if (((CLRDirectory.RuntimeFlags)typeof(CLRDirectory).GetProperty("Flags").GetValue(Object, null) & CLRDirectory.RuntimeFlags.NativeEntryPoint) == CLRDirectory.RuntimeFlags.NativeEntryPoint)
			{
				Windows.TextBox text = new Windows.TextBox();
				text.BackColor = Drawing.Color.Black;
				text.ForeColor = Drawing.Color.White;
				text.BorderStyle = Windows.BorderStyle.None;
				text.TextAlign = Windows.HorizontalAlignment.Center;
				text.Width = 200;
				text.Anchor = Windows.AnchorStyles.None;
				text.Text = typeof(CLRDirectory).GetProperty("EntryPointCodes").GetValue(Object, null).ToString();
				text.LostFocus += new EventHandler(PropChanged);
				this.panel.Controls.Add(text, 1, 5);
			}
			else
			{
				Windows.TextBox text = new Windows.TextBox();
				text.BackColor = Drawing.Color.Black;
				text.ForeColor = Drawing.Color.White;
				text.BorderStyle = Windows.BorderStyle.None;
				text.TextAlign = Windows.HorizontalAlignment.Center;
				text.Width = 200;
				text.Anchor = Windows.AnchorStyles.None;
				text.Text = ((MetadataToken)typeof(CLRDirectory).GetProperty("EntryPointToken").GetValue(Object, null)).Value.ToString("x8");
				text.LostFocus += new EventHandler(PropChanged);
				this.panel.Controls.Add(text, 1, 5);
			}
			// Each of the six rows is a fixed 32 pixels tall.
			panel.RowStyles.Add(new Windows.RowStyle(Windows.SizeType.Absolute, 32));
			panel.RowStyles.Add(new Windows.RowStyle(Windows.SizeType.Absolute, 32));
			panel.RowStyles.Add(new Windows.RowStyle(Windows.SizeType.Absolute, 32));
			panel.RowStyles.Add(new Windows.RowStyle(Windows.SizeType.Absolute, 32));
			panel.RowStyles.Add(new Windows.RowStyle(Windows.SizeType.Absolute, 32));
			panel.RowStyles.Add(new Windows.RowStyle(Windows.SizeType.Absolute, 32));
			panel.ResumeLayout();
		}

		/// <summary>
		/// This is true while this class rewrites a box's Text itself, and PropChanged does nothing
		/// while it is set.
		/// </summary>
		bool onevent;
		/// <summary>
		/// Runs when a text box loses focus. It parses the text as hex, writes it to the matching
		/// property, then rewrites the box from the stored value, so rejected input reverts to what
		/// was there.
		/// </summary>
		void PropChanged(object sender, EventArgs e)
		{
			if (!onevent)
			{
				string txt = (sender as Windows.Control).Text;
				// A null Tag marks the entry-point box, whose target property depends on the
				// current flags, not on a stored PropertyInfo.
				if ((sender as Windows.Control).Tag == null)
				{
					bool isn = ((CLRDirectory.RuntimeFlags)typeof(CLRDirectory).GetProperty("Flags").GetValue(Object, null) & CLRDirectory.RuntimeFlags.NativeEntryPoint)
						== CLRDirectory.RuntimeFlags.NativeEntryPoint;
					try
					{
						if (isn)
						{
							// Leading zeros are trimmed before the length check, so "00000001234"
							// passes but nine significant digits are ignored, and so is empty or
							// non-hex text.
							if (txt.TrimStart('0').Length <= 8)
								typeof(CLRDirectory).GetProperty("EntryPointCodes").SetValue(Object, (NetPE.Core.Rva)UInt32.Parse(txt, System.Globalization.NumberStyles.HexNumber), null);
						}
						else
						{
							if (txt.TrimStart('0').Length <= 8)
								typeof(CLRDirectory).GetProperty("EntryPointToken").SetValue(Object, new MetadataToken(UInt32.Parse(txt, System.Globalization.NumberStyles.HexNumber)), null);
						}
					}
					catch (FormatException)
					{
					}
					// The box is rewritten from the stored value whether or not parsing succeeded,
					// so typing "zz" leaves the previous entry point showing.
					onevent = true;
					if (isn)
						(sender as Windows.Control).Text = typeof(CLRDirectory).GetProperty("EntryPointCodes").GetValue(Object, null).ToString();
					else
						(sender as Windows.Control).Text = ((MetadataToken)typeof(CLRDirectory).GetProperty("EntryPointToken").GetValue(Object, null)).Value.ToString("x8");
					onevent = false;
					return;
				}
				Reflection.PropertyInfo info = (sender as Windows.Control).Tag as Reflection.PropertyInfo;
				try
				{
					switch (info.PropertyType.FullName)
					{
						// Rva properties are not written back; the box is simply reset to the
						// stored value below.
						case "NetPE.Core.Rva":
							break;

						case "System.UInt16":
							// Values wider than four significant hex digits, and text that is not
							// hex, are dropped silently, and the box then reverts to the stored
							// value.
							if (txt.TrimStart('0').Length <= 4)
								info.SetValue(Object, UInt16.Parse(txt, System.Globalization.NumberStyles.HexNumber), null);
							break;
						case "System.UInt32":
							// Nine or more significant digits, such as "100000000", are ignored.
							// The length check keeps Parse inside the UInt32 range, so only
							// FormatException needs catching.
							if (txt.TrimStart('0').Length <= 8)
								info.SetValue(Object, UInt32.Parse(txt, System.Globalization.NumberStyles.HexNumber), null);
							break;
						default:
							throw new InvalidOperationException();

					}
				}
				catch (FormatException)
				{
				}

				// The box is reformatted the same way RefreshData formats it, so "ff" typed into a
				// UInt16 box comes back as "00ff".
				onevent = true;
				switch (info.PropertyType.FullName)
				{
					case "NetPE.Core.Rva":
						(sender as Windows.Control).Text = info.GetValue(Object, null).ToString();
						break;

					case "System.UInt16":
						(sender as Windows.Control).Text = ((UInt16)info.GetValue(Object, null)).ToString("x4");
						break;
					case "System.UInt32":
						(sender as Windows.Control).Text = ((UInt32)info.GetValue(Object, null)).ToString("x8");
						break;
					default:
						throw new InvalidOperationException();

				}
				onevent = false;
			}
		}

		/// <summary>
		/// Handles the value buttons. It opens a flags or plain enum dialog for the tagged
		/// property, writes the dialog's result back if the property is writable, then refreshes
		/// the entry-point box.
		/// </summary>
		void ShowEditDialog(object sender, EventArgs e)
		{
			Reflection.PropertyInfo info = (sender as Windows.Control).Tag as Reflection.PropertyInfo;
			Dialogs.BaseDialog d = null;

			if (info.PropertyType.IsEnum)
			{
				// Enums marked with FlagsAttribute get a dialog that handles combined values, and
				// other enums get a single-choice dialog.
				if (info.PropertyType.IsDefined(typeof(FlagsAttribute), true))
					d = new Dialogs.FlagEnumDialog(info.GetValue(Object, null));
				else
					d = new Dialogs.EnumDialog(info.GetValue(Object, null));
				d.ShowDialog();
			}
			if (info.CanWrite)
				info.SetValue(Object, d.Object, null);
			// Flags may just have changed, so NativeEntryPoint is read again to decide which
			// entry-point property the row 5 box must show.
			bool isn = ((CLRDirectory.RuntimeFlags)typeof(CLRDirectory).GetProperty("Flags").GetValue(Object, null) & CLRDirectory.RuntimeFlags.NativeEntryPoint) == CLRDirectory.RuntimeFlags.NativeEntryPoint;
			onevent = true;
			if (isn)
				panel.GetControlFromPosition(1, 5).Text = typeof(CLRDirectory).GetProperty("EntryPointCodes").GetValue(Object, null).ToString();
			else
				panel.GetControlFromPosition(1, 5).Text = ((MetadataToken)typeof(CLRDirectory).GetProperty("EntryPointToken").GetValue(Object, null)).Value.ToString("x8");
			onevent = false;
		}


	}
}
