/*
 * Shows a stream as a hex dump of 16 bytes per row, with offsets on the left, hex in the middle
 * and characters on the right. The user can select, edit, copy, search, jump to an offset and
 * resize the stream. The mouse handlers turn pixel positions into byte indices through ResolveIdx
 * and IsLeft, and keep selStart, selEnd, mode, canEdit and isLeft up to date; OnPaint and TypeByte
 * both read these. The scroll bar value counts rows, so the first byte shown is vs.Value * 16.
 * RefreshData clears the selection and sizes the scroll range from the stream length.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection.Emit;

namespace NetPE
{
    public class StreamHexEditor : BaseEditor
    {
        /// <summary>
        /// Its Value is the index of the top row shown; OnFind and OnGoto scroll by setting it.
        /// </summary>
        VScrollBar vs;

        enum EditMode
        {
            Hex,
            Char,
            None
        }

        /// <summary>
        /// Records which column the last click landed in: Hex for x up to 400, Char beyond that.
        /// Typing acts only in these two modes.
        /// </summary>
        EditMode mode;

        /// <summary>
        /// True only while the selection is a single clicked byte. Dragging onto another byte
        /// clears it, which stops typing and widens the highlight to whole cells.
        /// </summary>
        bool canEdit = false;
        /// <summary>
        /// In hex mode, says whether the next typed digit replaces the high (left) or the low
        /// (right) half of the byte.
        /// </summary>
        bool isLeft;
        bool mouseDown = false;

        /// <summary>
        /// Inclusive byte indices into the stream, or -1 when nothing is selected. OnMouseUp orders
        /// them so that selStart is never the larger.
        /// </summary>
        int selStart = -1;
        int selEnd = -1;


        public StreamHexEditor()
            : base()
        {
            this.Controls.Add(vs = new VScrollBar());
            vs.Scroll += new ScrollEventHandler(Scrolling);
            this.DoubleBuffered = true;
            // The width that OnResize pins, so that a host that docks the editor lays it out at
            // that width too instead of resizing it back and forth.
            this.MinimumSize = this.MaximumSize = new Size(575, 0);
            this.Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, 8f);
            // Lets the control take focus, so the Focus call in OnMouseDown sends key presses to
            // OnKeyPress.
            this.SetStyle(ControlStyles.Selectable, true);

            this.ContextMenuStrip = new ContextMenuStrip();

            var m = new ToolStripMenuItem("Copy");
            m.Click += new EventHandler(Copy);
            this.ContextMenuStrip.Items.Add(m);

            var mf = new ToolStripMenuItem("Find");
            mf.Click += new EventHandler(Find);
            this.ContextMenuStrip.Items.Add(mf);

            var mg = new ToolStripMenuItem("Goto");
            mg.Click += new EventHandler(Goto);
            this.ContextMenuStrip.Items.Add(mg);

            var ms = new ToolStripMenuItem("Resize");
            ms.Click += new EventHandler(Resizes);
            this.ContextMenuStrip.Items.Add(ms);
        }

        void Scrolling(object sender, ScrollEventArgs e)
        {
            this.Refresh();
        }

        protected override void RefreshData()
        {
            selStart = -1;
            selEnd = -1;
            vs.Value = 0;
            vs.Minimum = 0;
            // One scroll step per 16-byte row, plus 8 spare. A 1000-byte stream gives 1000 / 16 +
            // 8 = 70.
            vs.Maximum = (int)(Object as Stream).Length / 16 + 8;
            this.Refresh();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (Object != null)
            {
                vs.Dock = DockStyle.Right;
                Stream str = Object as Stream;
                // Number of rows that fit at 15 pixels each below a 5-pixel top margin; a height
                // of 310 gives 20 rows.
                int linecount = (Height - 10) / 15;

                e.Graphics.Clear(Color.Black);

                StringFormat f = new StringFormat();

                // Byte offset of the first row shown.
                int line = vs.Value * 16;
                for (int i = 0; i < linecount; i++)
                {
                    if (line + i * 16 < str.Length)
                        e.Graphics.DrawString((line + i * 16).ToString("x8").ToUpper(), Font, Brushes.White, new PointF(5, 5 + i * 15));
                }

                e.Graphics.DrawLine(Pens.White, new Point(65, 0), new Point(65, Height - 1));

                // Reads one screen of bytes in a single call. A short read near the end leaves
                // zeros in the buffer, but every cell below checks its index against the length
                // and skips those.
                byte[] dat = new byte[16 * linecount];
                str.Position = line;
                str.Read(dat, 0, 16 * linecount);

                for (int i = 0; i < 16; i++)
                    for (int j = 0; j < linecount; j++)
                        if (line + i + j * 16 < str.Length)
                        {
                            // In hex mode with an editable single byte, only the half being typed
                            // into is shaded: the left 10 pixels for the high digit, or from 8
                            // pixels in for the low digit. Otherwise the whole 20-pixel cell is
                            // shaded.
                            if (line + i + j * 16 >= selStart && line + i + j * 16 <= selEnd)
                            {
                                if (canEdit && mode != EditMode.Char && isLeft)
                                    e.Graphics.FillRectangle(Brushes.DimGray, new RectangleF(70 + i * 20 - 1, 5 + j * 15, 10, 15));
                                else if (canEdit && mode != EditMode.Char)
                                    e.Graphics.FillRectangle(Brushes.DimGray, new RectangleF(70 + i * 20 + 8, 5 + j * 15, 10, 15));
                                else
                                    if (line + i + j * 16 >= selStart && line + i + j * 16 <= selEnd)
                                        e.Graphics.FillRectangle(Brushes.DimGray, new RectangleF(70 + i * 20 - 2, 5 + j * 15, 20, 15));
                            }
                            e.Graphics.DrawString(dat[i + j * 16].ToString("x2").ToUpper(), Font, Brushes.White, new PointF(70 + i * 20, 5 + j * 15));
                        }

                e.Graphics.DrawLine(Pens.White, new Point(400, 0), new Point(400, Height - 1));

                for (int i = 0; i < 16; i++)
                    for (int j = 0; j < linecount; j++)
                        if (line + i + j * 16 < str.Length)
                        {
                            if (line + i + j * 16 >= selStart && line + i + j * 16 <= selEnd)
                                e.Graphics.FillRectangle(Brushes.DimGray, new RectangleF(410 + i * 8 + 2, 5 + j * 15, 8, 15));

                            // Bytes up to and including 32, the space, are drawn as a dot.
                            if (dat[i + j * 16] > 32)
                                e.Graphics.DrawString(((char)dat[i + j * 16]).ToString(), Font, Brushes.White, new PointF(410 + i * 8, 5 + j * 15));
                            else
                                e.Graphics.DrawString(".", Font, Brushes.White, new PointF(410 + i * 8, 5 + j * 15));
                        }
                f.Dispose();
            }
        }

        /// <summary>
        /// Maps a point to a stream index. Right of x 400, each character is 8 pixels wide starting
        /// at x 410; between 65 and 400, each hex cell is 20 wide starting at x 70; rows are 15
        /// high starting at y 5. For x 130, y 50: column (130 - 70) / 20 = 3, row 45 / 15 = 3,
        /// index vs.Value * 16 + 51. Columns are clamped to 0..15, and the offset column gives -1.
        /// The index can lie past the stream end, which OnPaint and TypeByte check.
        /// </summary>
        int ResolveIdx(Point pt)
        {
            if (pt.X > 400)
            {
                int col = Math.Max(0, Math.Min(15, (pt.X - 410) / 8));
                int line = (pt.Y - 5) / 15;
                return vs.Value * 16 + line * 16 + col;
            }
            else if (pt.X > 65)
            {
                int col = Math.Max(0, Math.Min(15, (pt.X - 70) / 20));
                int line = (pt.Y - 5) / 15;
                return vs.Value * 16 + line * 16 + col;
            }
            else return -1;
        }

        /// <summary>
        /// Takes the fractional part of the cell position; under one half means the first half of
        /// the cell. In the hex column, x 135 gives 65 / 20 = 3.25, which is left, and x 145 gives
        /// 3.75, which is right.
        /// </summary>
        bool IsLeft(Point pt)
        {
            if (pt.X > 475)
            {
                return (Math.Abs(Math.Truncate((pt.X - 410) / 8.0) - (pt.X - 410) / 8.0) < 0.5);
            }
            else
                return (Math.Abs(Math.Truncate((pt.X - 70) / 20.0) - (pt.X - 70) / 20.0) < 0.5);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();

            // If Not LClick
            if (e.Button != System.Windows.Forms.MouseButtons.Left)
                return;

            // A click in the offset column leaves the selection as it was.
            if (ResolveIdx(e.Location) != -1)
            {
                mouseDown = true;
                selStart = ResolveIdx(e.Location);
                selEnd = ResolveIdx(e.Location);
                // A new click makes an editable single-byte selection in whichever column it hit.
                mode = e.X > 400 ? EditMode.Char : EditMode.Hex;
                canEdit = true;
                if (mode == EditMode.Hex)
                    isLeft = IsLeft(e.Location);
                Refresh();
            }
            // Or Nothing Happens
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (mouseDown)
            {
                mouseDown = false;
                if (ResolveIdx(e.Location) != -1)
                    selEnd = ResolveIdx(e.Location);
                // A selection dragged backwards is stored start first.
                if (selEnd < selStart)
                {
                    int first = selEnd;
                    selEnd = selStart;
                    selStart = first;
                }
                this.Refresh();
            }
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (mouseDown)
            {
                // Moving onto any other byte, or into the offset column, turns the selection into
                // a range that typing no longer edits. Only the next click sets canEdit again.
                if (ResolveIdx(e.Location) != selEnd)
                    canEdit = false;

                if (ResolveIdx(e.Location) != -1)
                    selEnd = ResolveIdx(e.Location);
                this.Refresh();
            }
        }

        /// <summary>
        /// A byte that the stream refuses, such as one where the image has no data in the file,
        /// is shown as a message and nothing moves.
        /// </summary>
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            try
            {
                TypeByte(e);
            }
            catch (IOException ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        void TypeByte(KeyPressEventArgs e)
        {
            // Typing needs a single clicked byte that lies inside the stream.
            if (!canEdit || selStart == -1 || selStart >= (Object as Stream).Length)
                return;

            Stream s = Object as Stream;
            s.Position = selStart;

            if (mode == EditMode.Hex && "1234567890abcdefABCDEF".Contains(e.KeyChar))
            {
                // Replaces one digit of the current byte's two-digit hex text. For byte 0x3A with
                // the high half chosen, key F gives "Fa", which is written back as 0xFA. Position
                // is set again because ReadByte moved it.
                string str = s.ReadByte().ToString("x2");
                char[] cs = str.ToCharArray();
                if (isLeft)
                    cs[0] = e.KeyChar;
                else
                    cs[1] = e.KeyChar;

                s.Position = selStart;
                s.WriteByte(Byte.Parse(new string(cs), System.Globalization.NumberStyles.HexNumber));

                // After the high digit, the cursor moves to the low digit. After the low digit it
                // moves to the next byte's high digit, unless this is the last byte, where it
                // stays.
                if (isLeft)
                {
                    isLeft = false;
                }
                else if (selStart != s.Length - 1)
                {
                    selEnd = ++selStart;
                    isLeft = true;
                }
            }
            else if (mode == EditMode.Char)
            {
                // The key's character code is cut to its low 8 bits, so U+00E9 writes 0xE9. The
                // selection then moves on one byte unless this is the last byte.
                s.WriteByte((byte)e.KeyChar);
                if (selStart != (Object as Stream).Length - 1)
                {
                    selStart++;
                    selEnd = selStart;
                }
            }
            this.Refresh();
        }

        /// <summary>
        /// Pins the width to 575, the same as MinimumSize and MaximumSize. Dock is cleared and set
        /// again so the scroll bar is laid out anew on the right edge.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            this.Width = 575;
            vs.Dock = DockStyle.None;
            vs.Dock = DockStyle.Right;
            Refresh();
        }

        /// <summary>
        /// Copies the inclusive selected range as upper-case hex pairs: one space between bytes,
        /// two spaces after every 8th byte and a line break after every 16th. So 20 bytes give one
        /// row of 16 and one row of 4.
        /// </summary>
        void Copy(object sender, EventArgs e)
        {
            if (selStart != -1 && selEnd != -1)
            {
                Stream s = Object as Stream;
                byte[] dat = new byte[selEnd - selStart + 1];
                s.Position = selStart;
                s.Read(dat, 0, selEnd - selStart + 1);

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < dat.Length; i++)
                {
                    sb.AppendFormat(dat[i].ToString("X2"));
                    if (i != 0 && (i + 1) % 16 == 0) sb.Append("\r\n");
                    else if (i != 0 && (i + 1) % 8 == 0) sb.Append("  ");
                    else sb.Append(" ");
                }
                Clipboard.SetText(sb.ToString());
            }
        }

        void Find(object sender, EventArgs e)
        {
            Dialogs.FindDialog dlg = new Dialogs.FindDialog();
            dlg.Find += OnFind;
            dlg.ShowDialog();
        }

        /// <summary>
        /// Searches byte by byte for the first match of the pattern, starting at the selection
        /// start, or at 0 when nothing is selected, and selects the match's first byte. The start
        /// is inclusive, so a match already at selStart is found again. It then scrolls to the
        /// match's row: offset 37 gives (37 - 5) / 16 = 2.
        /// </summary>
        void OnFind(object sender, Dialogs.FindEventArgs e)
        {
            BinaryReader r = new BinaryReader(Object as Stream);
            // The bound stops the search before a match would run past the end of the stream.
            for (int i = Math.Max(selStart, 0); i <= r.BaseStream.Length - e.Value.Length; i++)
            {
                r.BaseStream.Position = i;
                bool found = true;
                for (int j = 0; j < e.Value.Length; j++)
                    if (r.ReadByte() != e.Value[j])
                    {
                        found = false;
                        break;
                    }
                if (found)
                {
                    selStart = i;
                    selEnd = i;
                    vs.Value = (i - i % 16) / 16;
                    Refresh();
                    return;
                }
            }
            MessageBox.Show("Not found!");
        }

        void Goto(object sender, EventArgs e)
        {
            Dialogs.GotoDialog dlg = new Dialogs.GotoDialog();
            dlg.Goto += OnGoto;
            dlg.ShowDialog();
        }

        /// <summary>
        /// Selects the byte at an in-range position and scrolls so its row is at the top; position
        /// 100 gives row (100 - 4) / 16 = 6.
        /// </summary>
        void OnGoto(object sender, Dialogs.GotoEventArgs e)
        {
            if (e.Position >= 0 && e.Position < (Object as Stream).Length)
            {
                selStart = e.Position;
                selEnd = e.Position;
                vs.Value = (e.Position - (e.Position) % 16) / 16;
                Refresh();
            }
            else MessageBox.Show("Invaild position!");
        }

        /// <summary>
        /// An ArgumentOutOfRangeException from SetLength, such as for a negative size, is shown as
        /// a message; any other exception from the stream passes on. RefreshData then clears the
        /// selection and resizes the scroll range to the new length.
        /// </summary>
        void Resizes(object sender, EventArgs e)
        {
            ResizeDialog dlg = new ResizeDialog();
            if (dlg.ShowDialog() != DialogResult.OK)
                return;

            try
            {
                (Object as Stream).SetLength(dlg.NewSize);
            }
            catch (ArgumentOutOfRangeException)
            {
                MessageBox.Show("Invalid size!");
                return;
            }
            RefreshData();
        }
    }
}
