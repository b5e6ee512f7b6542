using System;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections;
using NetPE.Core;
using NetPE.Core.Pe;

namespace NetPE
{
    /// <summary>
    /// Virtual-mode grid over an IList whose values are shown and edited one per row.
    /// </summary>
    public class PrimitiveCollectionEditor<T> : BaseEditor
    {

        private DataGridView view;
        private DataGridViewTextBoxColumn val;

        public PrimitiveCollectionEditor():base()
        {
            view = new DataGridView();
            val = new DataGridViewTextBoxColumn();

            ((ISupportInitialize)(view)).BeginInit();
            SuspendLayout();
            view.BackgroundColor = Color.Black;
            view.BorderStyle = BorderStyle.None;
            view.ColumnHeadersVisible = false;
			view.Columns.Add(val);
			view.Dock = DockStyle.Fill;
			view.ForeColor = Color.Black;
			view.RowHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            view.RowPostPaint += new DataGridViewRowPostPaintEventHandler(viewRowPostPaint);
			// In virtual mode the grid holds no values; they are read and written through the
			// CellValue events.
			view.VirtualMode = true;
            view.CellValueNeeded += new DataGridViewCellValueEventHandler(viewCellValueNeeded);
            view.CellValuePushed += new DataGridViewCellValueEventHandler(viewCellValuePushed);
            view.CellParsing += new DataGridViewCellParsingEventHandler(viewCellParsing);
            view.NewRowNeeded += new DataGridViewRowEventHandler(viewNewRowNeeded);
			view.RowsRemoved += new DataGridViewRowsRemovedEventHandler(viewRowsRemoved);

			val.HeaderText = "Value";
			val.Name = "val";
			val.Width = 250;

            Controls.Add(view);

            ((ISupportInitialize)(view)).EndInit();
            ResumeLayout(false);
		}

		/// <summary>
		/// The deleted row's index is removed from the list, so grid rows and list entries must
		/// stay aligned. Mono's grid raises no UserDeletingRow: its Delete key removes the row and
		/// raises RowsRemoved. After such a deletion the grid, its new row counted, has as many
		/// rows as the list has entries; rows that the grid removes of its own, such as all of
		/// them as it closes, leave it another count.
		/// </summary>
		private void viewRowsRemoved(object sender, DataGridViewRowsRemovedEventArgs e)
		{
			if (e.RowIndex < (Object as IList).Count && view.RowCount == (Object as IList).Count)
				(Object as IList).RemoveAt(e.RowIndex);
		}

		/// <summary>
		/// The new-entry row appends a zero converted to the list's element type, for example 0 as
		/// UInt16.
		/// </summary>
		private void viewNewRowNeeded(object sender, DataGridViewRowEventArgs e)
		{
			(Object as IList).Add(System.Convert.ChangeType(0, Object.GetType().GetInterface("IList`1").GetGenericArguments()[0]));
		}

		private void viewCellParsing(object sender, DataGridViewCellParsingEventArgs e)
		{
			// Unsigned element types are typed in hex, so "1F" parses to 31.
			if (Object.GetType().GetInterface("IList`1").GetGenericArguments()[0].FullName.StartsWith("System.UInt"))
			{
				try
				{
					ulong r = Convert.ToUInt64(e.Value.ToString(), 16);
					e.Value = System.Convert.ChangeType(r, Object.GetType().GetInterface("IList`1").GetGenericArguments()[0]);
				}
				catch { e.Value = (Object as IList)[e.RowIndex]; }
				e.ParsingApplied = true;
			}
		}
		
		/// <summary>
		/// Draws each row's index as three hex digits, for example 10 as "00a", centered vertically
		/// in the row header.
		/// </summary>
		private void viewRowPostPaint(object sender,DataGridViewRowPostPaintEventArgs e)
		{
            e.Graphics.DrawString(e.RowIndex.ToString("x3"), Font, Brushes.Black, e.RowBounds.Location.X + 15,
                e.RowBounds.Location.Y + ((e.RowBounds.Height - e.Graphics.MeasureString(e.RowIndex.ToString("x3"), Font).Height) / 2));
		}

		protected override void RefreshData()
		{
			// One extra row beyond Count is the grid's new-entry row. A list of fixed size, such
			// as an array, has none, and its rows cannot be deleted.
			view.AllowUserToAddRows = view.AllowUserToDeleteRows = !(Object as IList).IsFixedSize;
			view.RowCount = (Object as IList).Count + (view.AllowUserToAddRows ? 1 : 0);
			// Unsigned values are shown in hex to match how CellParsing reads them.
			if (Object.GetType().GetInterface("IList`1").GetGenericArguments()[0].FullName.StartsWith("System.UInt"))
				val.DefaultCellStyle.Format = "x";
			else
				val.DefaultCellStyle.Format = "";
		}

        private void viewCellValueNeeded(object sender, DataGridViewCellValueEventArgs e)
        {
			// The new-entry row at index Count has no list value behind it, so it is skipped.
			// Values are handed to the grid as text in the column's format: Mono's grid reads
			// typed text with the type of the value it holds, which would take hex as decimal.
			if (e.RowIndex < (Object as IList).Count && e.ColumnIndex == val.Index)
				e.Value = string.Format("{0:" + val.DefaultCellStyle.Format + "}", (Object as IList)[e.RowIndex]);
        }

        /// <summary>
        /// Mono's grid raises neither NewRowNeeded nor CellParsing, so a value typed into the new
        /// row adds its entry here, and typed text is parsed here.
        /// </summary>
        private void viewCellValuePushed(object sender, DataGridViewCellValueEventArgs e)
        {
			if (e.RowIndex == (Object as IList).Count)
				viewNewRowNeeded(sender, null);
			if (e.RowIndex < (Object as IList).Count && e.ColumnIndex == val.Index)
			{
				DataGridViewCellParsingEventArgs p = new DataGridViewCellParsingEventArgs(e.RowIndex, e.ColumnIndex, e.Value, null, null);
				if (e.Value is string)
					viewCellParsing(sender, p);
				(Object as IList)[e.RowIndex] = p.Value;
			}
        }
    }
}
