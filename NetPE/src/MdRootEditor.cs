using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using NetPE.Core.Metadata;
using NetPE.TreeNodes;
using System.ComponentModel;

namespace NetPE
{
    /// <summary>
    /// Editor for the metadata root: the upper panel shows the root's properties and the lower
    /// panel lists its streams by name.
    /// </summary>
    class MdRootEditor : BaseEditor
    {
        MdStrEditor str;
        MdRootNode n;

        protected SplitContainer can;

        public MdRootEditor(MdRootNode n)
        {
            this.n = n;

            can = new SplitContainer();
            str = new MdStrEditor(n);

            can.Panel1.SuspendLayout();
            can.Panel2.SuspendLayout();
            can.SuspendLayout();
            SuspendLayout();
            //
            // can
            //
            can.BackColor = System.Drawing.Color.White;
            can.Dock = System.Windows.Forms.DockStyle.Fill;
            can.Location = new System.Drawing.Point(0, 0);
            can.Orientation = System.Windows.Forms.Orientation.Horizontal;
            //
            // can.Panel1
            //
            can.Panel1.BackColor = System.Drawing.Color.Black;
            can.Panel1.Controls.Add(str);
            //
            // can.Panel2
            //
            can.Panel2.BackColor = System.Drawing.Color.Black;
            //
            // str
            //
            str.Dock = System.Windows.Forms.DockStyle.Fill;
            // Object is read here in the constructor, before any data has been assigned;
            // RefreshData fills the panels later.
            str.Object = Object;

            Controls.Add(can);
            can.Panel1.ResumeLayout(false);
            can.Panel2.ResumeLayout(false);
            can.ResumeLayout(false);
            ResumeLayout(false);

        }

        protected override void RefreshData()
        {
            // The previous refresh's property editor is disposed; the stream list is kept.
            Control[] old = can.Panel1.Controls.Cast<Control>().Where(x => x != str).ToArray();
            can.Panel1.Controls.Clear();
            can.Panel2.Controls.Clear();
            foreach (Control x in old)
                x.Dispose();

            var c = new PropertyEditor();
            c.Object = Object;
            c.Dock = DockStyle.Fill;
            can.Panel1.Controls.Add(c);
            // The stream list moves from the upper panel to the lower one, so the upper panel can
            // hold the property grid.
            can.Panel2.Controls.Add(str);
            str.Object = Object;
            can.SplitterDistance = 150;
        }

        /// <summary>
        /// Virtual-mode grid of stream names, with one extra row at the end for adding a stream.
        /// </summary>
        public class MdStrEditor : BaseEditor
        {
            DataGridViewTextBoxColumn val;
            DataGridView view;
            MdRootNode n;

            public MdStrEditor(MdRootNode n)
            {
                this.n = n;

                view = new DataGridView();
                val = new System.Windows.Forms.DataGridViewTextBoxColumn();
                ((System.ComponentModel.ISupportInitialize)(view)).BeginInit();
                SuspendLayout();
                //
                // view
                //
                view.BackgroundColor = System.Drawing.Color.Black;
                view.BorderStyle = System.Windows.Forms.BorderStyle.None;
                view.ColumnHeadersVisible = false;
                view.Columns.AddRange(new DataGridViewColumn[] { val });
                view.Dock = System.Windows.Forms.DockStyle.Fill;
                view.ForeColor = System.Drawing.Color.Black;
                view.RowHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.None;
                view.RowPostPaint += new DataGridViewRowPostPaintEventHandler(viewRowPostPaint);
                view.VirtualMode = true;
                view.CellValueNeeded += new DataGridViewCellValueEventHandler(viewCellValueNeeded);
                view.CellValuePushed += new DataGridViewCellValueEventHandler(viewCellValuePushed);
                view.NewRowNeeded += new DataGridViewRowEventHandler(viewNewRowNeeded);
                view.RowsRemoved += new DataGridViewRowsRemovedEventHandler(viewRowsRemoved);
                //
                // val
                //
                val.HeaderText = "Name";
                val.Name = "name";
                val.Width = 250;

                Controls.Add(view);
                ((System.ComponentModel.ISupportInitialize)(view)).EndInit();
                ResumeLayout(false);
            }

            /// <summary>
            /// The stream and its tree node are removed at the same index, so the two lists have to
            /// stay in the same order. Mono's grid raises no UserDeletingRow: its Delete key removes
            /// the row and raises RowsRemoved. After such a deletion the grid, its new row counted,
            /// has as many rows as there are streams; rows that the grid removes of its own, such
            /// as all of them as it closes, leave it another count, or come before it has a root.
            /// </summary>
            private void viewRowsRemoved(object sender, DataGridViewRowsRemovedEventArgs e)
            {
                MetadataRoot root = Object as MetadataRoot;
                if (root != null && e.RowIndex < root.Count && view.RowCount == root.Count)
                {
                    root.RemoveAt(e.RowIndex);
                    n.Nodes.RemoveAt(e.RowIndex);
                }
            }

            /// <summary>
            /// Each new row appends an empty stream that points back to this root, and a tree node
            /// for it.
            /// </summary>
            private void viewNewRowNeeded(object sender, DataGridViewRowEventArgs e)
            {
                MetadataStream s = new MetadataStream(Object as MetadataRoot);
                (Object as MetadataRoot).Add(s);
                n.Nodes.Add(new MdStreamNode(s));
            }

            void viewRowPostPaint(object sender, DataGridViewRowPostPaintEventArgs e)
            {
                // The row index is drawn as three hex digits in the row header, so row 26 shows as
                // "01a". The text is centred vertically.
                e.Graphics.DrawString(e.RowIndex.ToString("x3"), Font, System.Drawing.Brushes.Black, e.RowBounds.Location.X + 15,
                    e.RowBounds.Location.Y + ((e.RowBounds.Height - e.Graphics.MeasureString(e.RowIndex.ToString("x3"), Font).Height) / 2));
            }

            protected override void RefreshData()
            {
                // One row more than the stream count leaves room for the new-row line, so an empty
                // root still shows one row.
                view.RowCount = (Object as MetadataRoot).Count + 1;
            }

            void viewCellValueNeeded(object sender, DataGridViewCellValueEventArgs e)
            {
                // The trailing new row has no stream behind it, so it gets no value.
                if (e.RowIndex < (Object as MetadataRoot).Count)
                {
                    if (e.ColumnIndex == 0)
                    {
                        e.Value = (Object as MetadataRoot)[e.RowIndex].Name;
                    }
                }
            }

            void viewCellValuePushed(object sender, DataGridViewCellValueEventArgs e)
            {
                // Mono's grid raises no NewRowNeeded, so a name typed into the new row adds its
                // stream here.
                if (e.RowIndex == (Object as MetadataRoot).Count)
                    viewNewRowNeeded(sender, null);
                if (e.RowIndex < (Object as MetadataRoot).Count)
                {
                    if (e.ColumnIndex == 0)
                    {
                        (Object as MetadataRoot)[e.RowIndex].Name = e.Value as string;
                        // The tree node text follows the rename. This assumes a tree node exists
                        // at the same index as the stream.
                        n.Nodes[e.RowIndex].Text = e.Value as string;
                    }
                }
            }
        }
    }
}
