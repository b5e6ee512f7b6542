/*
 * Builds a form for an object from its public properties through reflection and lets the user edit
 * them in place. RefreshData turns the properties declared on the object's own type into rows of
 * name and editor: hex text boxes for the unsigned integers and Rva, a text box for strings, a
 * date picker, and a button that opens a dialog for any other type. PropChanged stores typed
 * values when a box loses focus, ShowEditDialog stores what enum and byte-array dialogs return,
 * and both then raise PropertyChanged. Entries in Actions become extra buttons under the table,
 * each running its own callback.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;
using NetPE.Core;
using NetPE.Core.Pe;
using NetPE.Dialogs;

namespace NetPE
{
    public class PropertyEditor : BaseEditor
    {
        /// <summary>
        /// Read afresh on every RefreshData, so actions added later appear only after the next
        /// refresh.
        /// </summary>
        private List<PropertyAction> acts = new List<PropertyAction>();
        private TableLayoutPanel panel;
        private FlowLayoutPanel actPanel;
        /// <summary>
        /// Set while old controls are disposed or a box is rewritten; PropChanged ignores calls
        /// while it is true.
        /// </summary>
        private bool onevent;

        /// <summary>
        /// Returns the list itself, not a copy; callers add actions to it directly.
        /// </summary>
        public List<PropertyAction> Actions
        {
            get { return acts; }
        }

        /// <summary>
        /// Raised after PropChanged handles a focus loss and after ShowEditDialog applies an enum
        /// or byte-array dialog, whether or not the value actually changed.
        /// </summary>
        private event EventHandler propertyChanged;

        public event EventHandler PropertyChanged
        {
            add { propertyChanged += value; }
            remove { propertyChanged -= value; }
        }

        public PropertyEditor()
        {
            DoubleBuffered = true;

            panel = new TableLayoutPanel();
            panel.ColumnCount = 2;
            panel.Location = new Point(0, 0);
            panel.AutoSize = true;
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200));
            panel.CellBorderStyle = TableLayoutPanelCellBorderStyle.Single;
            panel.Padding = new Padding(5);

            // actPanel fills the editor, flows top to bottom and scrolls, and holds the property
            // table first, then the action buttons.
            actPanel = new FlowLayoutPanel();
            actPanel.AutoScroll = true;
            actPanel.FlowDirection = FlowDirection.TopDown;
            actPanel.Padding = new Padding(5);
            actPanel.Dock = DockStyle.Fill;

            Controls.Add(actPanel);
            actPanel.Controls.Add(panel);
        }

        protected override void RefreshData()
        {
            // Layout is suspended on all three levels while the controls are rebuilt and resumed
            // in reverse order at the end.
            this.SuspendLayout();
            actPanel.SuspendLayout();
            panel.SuspendLayout();

            // actPanel is cleared and the table added back first, which keeps the property table
            // above the action buttons and drops the action buttons from the previous refresh.
            // The controls that are dropped are disposed.
            List<Control> old = new List<Control>();
            foreach (Control c in actPanel.Controls)
                if (c != panel) old.Add(c);
            foreach (Control c in panel.Controls)
                old.Add(c);
            actPanel.Controls.Clear();
            actPanel.Controls.Add(panel);
            panel.Controls.Clear();
            // A box that had the focus loses it as it is disposed, and must not write its text
            // into the new object.
            onevent = true;
            foreach (Control c in old)
                c.Dispose();
            onevent = false;

            // GetProperties with no flags returns the public instance and static properties,
            // inherited ones included; the filters below drop those declared elsewhere.
            var pros = Object.GetType().GetProperties();
            // Row 0 is the Name/Value header; each property that passes the filters adds one row.
            panel.RowCount = 1;
            for (var i = 0; i < pros.Length; i++)
            {
                // Only properties declared on the object's own type get a row, so properties from
                // a base class are not shown.
                if (pros[i].DeclaringType != Object.GetType())
                    continue;
                // A property that cannot be both read and written is still shown when its type has
                // no base type, or when that base type's name is Collection`1. Names are compared,
                // so any type argument matches. Read-write properties always pass.
                if (!(pros[i].CanRead && pros[i].CanWrite) && (pros[i].PropertyType.BaseType != null &&
                                                               pros[i].PropertyType.BaseType.Name !=
                                                               typeof(Collection<>).Name))
                    continue;
                // Indexers appear as a property named Item, and reading one needs an index, which
                // GetValue is not given here.
                if (pros[i].Name == "Item")
                    continue;

                panel.RowCount++;
            }
            panel.Controls.Add(new Label
            {
                Text = "Name",
                Dock = DockStyle.Fill,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter
            }, 0, 0);
            panel.Controls.Add(new Label
            {
                Text = "Value",
                Dock = DockStyle.Fill,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter
            }, 1, 0);

            // This loop must apply exactly the same filters as the counting loop, or j would not
            // match the rows counted above.
            var j = 0;
            for (var i = 0; i < pros.Length; i++)
            {
                if (pros[i].DeclaringType != Object.GetType())
                    continue;
                if (!(pros[i].CanRead && pros[i].CanWrite) && (pros[i].PropertyType.BaseType != null &&
                                                               pros[i].PropertyType.BaseType.Name !=
                                                               typeof(Collection<>).Name))
                    continue;
                if (pros[i].Name == "Item")
                    continue;
                j++;
                panel.Controls.Add(new Label
                {
                    Text = pros[i].Name,
                    Dock = DockStyle.Fill,
                    AutoSize = false,
                    TextAlign = ContentAlignment.MiddleCenter
                }, 0, j);
                // Number editors show fixed-width hex, e.g. a ushort of 0x1F as 001f, the same
                // form PropChanged writes back.
                switch (pros[i].PropertyType.FullName)
                {
                    case "NetPE.Core.Rva":
                        var rtb = new TextBox();
                        rtb.BackColor = Color.Black;
                        rtb.ForeColor = Color.White;
                        rtb.BorderStyle = BorderStyle.None;
                        rtb.TextAlign = HorizontalAlignment.Center;
                        rtb.Width = 200;
                        rtb.Anchor = AnchorStyles.None;
                        rtb.Text = pros[i].GetValue(Object, null).ToString();
                        rtb.LostFocus += PropChanged;
                        rtb.Tag = pros[i];
                        panel.Controls.Add(rtb, 1, j);
                        break;
                    case "System.String":
                        var stb = new TextBox();
                        stb.BackColor = Color.Black;
                        stb.ForeColor = Color.White;
                        stb.BorderStyle = BorderStyle.None;
                        stb.TextAlign = HorizontalAlignment.Center;
                        stb.Width = 200;
                        stb.Anchor = AnchorStyles.None;
                        stb.Text = pros[i].GetValue(Object, null) as string;
                        stb.LostFocus += PropChanged;
                        stb.Tag = pros[i];
                        panel.Controls.Add(stb, 1, j);
                        break;
                    case "System.Byte":
                        var sb1 = new TextBox();
                        sb1.BackColor = Color.Black;
                        sb1.ForeColor = Color.White;
                        sb1.BorderStyle = BorderStyle.None;
                        sb1.TextAlign = HorizontalAlignment.Center;
                        sb1.Width = 200;
                        sb1.Anchor = AnchorStyles.None;
                        sb1.Text = ((byte) pros[i].GetValue(Object, null)).ToString("x2");
                        sb1.LostFocus += PropChanged;
                        sb1.Tag = pros[i];
                        panel.Controls.Add(sb1, 1, j);
                        break;
                    case "System.UInt16":
                        var sb2 = new TextBox();
                        sb2.BackColor = Color.Black;
                        sb2.ForeColor = Color.White;
                        sb2.BorderStyle = BorderStyle.None;
                        sb2.TextAlign = HorizontalAlignment.Center;
                        sb2.Width = 200;
                        sb2.Anchor = AnchorStyles.None;
                        sb2.Text = ((ushort) pros[i].GetValue(Object, null)).ToString("x4");
                        sb2.LostFocus += PropChanged;
                        sb2.Tag = pros[i];
                        panel.Controls.Add(sb2, 1, j);
                        break;
                    case "System.UInt32":
                        var sb3 = new TextBox();
                        sb3.BackColor = Color.Black;
                        sb3.ForeColor = Color.White;
                        sb3.BorderStyle = BorderStyle.None;
                        sb3.TextAlign = HorizontalAlignment.Center;
                        sb3.Width = 200;
                        sb3.Anchor = AnchorStyles.None;
                        sb3.Text = ((uint) pros[i].GetValue(Object, null)).ToString("x8");
                        sb3.LostFocus += PropChanged;
                        sb3.Tag = pros[i];
                        panel.Controls.Add(sb3, 1, j);
                        break;
                    case "System.UInt64":
                        var sb4 = new TextBox();
                        sb4.BackColor = Color.Black;
                        sb4.ForeColor = Color.White;
                        sb4.BorderStyle = BorderStyle.None;
                        sb4.TextAlign = HorizontalAlignment.Center;
                        sb4.Width = 200;
                        sb4.Anchor = AnchorStyles.None;
                        sb4.Text = ((ulong) pros[i].GetValue(Object, null)).ToString("x16");
                        sb4.LostFocus += PropChanged;
                        sb4.Tag = pros[i];
                        panel.Controls.Add(sb4, 1, j);
                        break;
                    case "System.DateTime":
                        var dtp = new DateTimePicker();
                        dtp.BackColor = Color.Black;
                        // The picker draws its text on its own white box, so the text is black.
                        dtp.ForeColor = Color.Black;
                        dtp.Format = DateTimePickerFormat.Custom;
                        // HH is the 24-hour clock, so 13:00 and 01:00 read apart.
                        dtp.CustomFormat = "dd/MM/yyyy HH:mm:ss";
                        dtp.Width = 200;
                        dtp.Anchor = AnchorStyles.None;
                        dtp.Value = (DateTime) pros[i].GetValue(Object, null);
                        dtp.LostFocus += PropChanged;
                        dtp.Tag = pros[i];
                        panel.Controls.Add(dtp, 1, j);
                        break;
                    // Any other type, such as an enum, an array, a list or a class, gets a button
                    // named after the type that opens a dialog.
                    default:
                        var btn = new Button
                        {
                            FlatStyle = FlatStyle.Popup,
                            Anchor = AnchorStyles.None,
                            Dock = DockStyle.Fill,
                            Text = pros[i].PropertyType.Name
                        };
                        btn.Click += ShowEditDialog;
                        btn.Tag = pros[i];
                        panel.Controls.Add(btn, 1, j);
                        break;
                }
            }

            // One 32-pixel row style per counted row, the header included.
            for (var k = 0; k < panel.RowCount; k++)
            {
                panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            }

            // Each action's callback is kept in its button's tag and run through ActionDispatcher.
            foreach (var act in acts)
            {
                var btn = new Button();
                btn.Text = act.Name;
                btn.Click += ActionDispatcher;
                btn.FlatStyle = FlatStyle.Popup;
                btn.AutoSize = true;
                btn.Tag = act.Callback;

                actPanel.Controls.Add(btn);
            }

            panel.ResumeLayout();
            actPanel.ResumeLayout();
            this.ResumeLayout();
        }

        /// <summary>
        /// Runs when an editor loses focus. It parses the text, assigns it to the property and then
        /// writes back the property's value as stored. Text that does not parse, such as empty or
        /// non-hex text, leaves the value as it was, as too many digits do.
        /// </summary>
        private void PropChanged(object sender, EventArgs e)
        {
            if (!onevent)
            {
                var pro = (sender as Control).Tag as PropertyInfo;
                var value = (sender as Control).Text;
                try
                {
                    switch (pro.PropertyType.FullName)
                    {
                        case "NetPE.Core.Rva":
                            // Leading zeros are stripped before the digits are counted, and the
                            // limits 8, 2, 4, 8 and 16 match each type's width. So 0000000001 is
                            // accepted for an Rva, while 0100 for a byte has three significant
                            // digits and is refused.
                            if (value.TrimStart('0').Length <= 8)
                                pro.SetValue(Object, (Rva) uint.Parse(value, NumberStyles.HexNumber), null);
                            break;
                        case "System.String":
                            // Any text, the empty string included, is stored as it is.
                            pro.SetValue(Object, value, null);
                            break;
                        case "System.Byte":
                            if (value.TrimStart('0').Length <= 2)
                                pro.SetValue(Object, byte.Parse(value, NumberStyles.HexNumber), null);
                            break;
                        case "System.UInt16":
                            if (value.TrimStart('0').Length <= 4)
                                pro.SetValue(Object, ushort.Parse(value, NumberStyles.HexNumber), null);
                            break;
                        case "System.UInt32":
                            if (value.TrimStart('0').Length <= 8)
                                pro.SetValue(Object, uint.Parse(value, NumberStyles.HexNumber), null);
                            break;
                        case "System.UInt64":
                            if (value.TrimStart('0').Length <= 16)
                                pro.SetValue(Object, ulong.Parse(value, NumberStyles.HexNumber), null);
                            break;
                        case "System.DateTime":
                            // The date is taken from the picker's Value, not from its text.
                            pro.SetValue(Object, (sender as DateTimePicker).Value, null);
                            break;
                        default:
                            // Only the cases above get a box or picker, so another type ends here;
                            // this exception is not caught by the FormatException handler.
                            throw new InvalidOperationException();
                    }
                }
                catch (FormatException)
                {
                }
                // The editor is rewritten in the same format RefreshData used, so it shows what
                // the property now holds, not what was typed.
                onevent = true;
                switch (pro.PropertyType.FullName)
                {
                    case "NetPE.Core.Rva":
                        (sender as Control).Text = pro.GetValue(Object, null).ToString();
                        break;
                    case "System.String":
                        (sender as Control).Text = pro.GetValue(Object, null).ToString();
                        break;
                    case "System.Byte":
                        (sender as Control).Text = ((byte) pro.GetValue(Object, null)).ToString("x2");
                        break;
                    case "System.UInt16":
                        (sender as Control).Text = ((ushort) pro.GetValue(Object, null)).ToString("x4");
                        break;
                    case "System.UInt32":
                        (sender as Control).Text = ((uint) pro.GetValue(Object, null)).ToString("x8");
                        break;
                    case "System.UInt64":
                        (sender as Control).Text = ((ulong) pro.GetValue(Object, null)).ToString("x16");
                        break;
                    case "System.DateTime":
                        (sender as DateTimePicker).Value = (DateTime) pro.GetValue(Object, null);
                        break;
                    default:
                        throw new InvalidOperationException();
                }
                onevent = false;

                // Raised on every handled focus loss, even when the text did not parse and nothing
                // was assigned.
                if (propertyChanged != null)
                    propertyChanged(this, new EventArgs());
            }
        }

        private void ShowEditDialog(object sender, EventArgs e)
        {
            var prop = (sender as Control).Tag as PropertyInfo;
            BaseDialog dlg;
            // Enums are tested before the type name; an enum marked with FlagsAttribute gets the
            // dialog for combined values.
            if (prop.PropertyType.IsEnum)
            {
                if (prop.PropertyType.IsDefined(typeof (FlagsAttribute), true))
                {
                    dlg = new FlagEnumDialog(prop.GetValue(Object, null));
                    dlg.ShowDialog();
                }
                else
                {
                    dlg = new EnumDialog(prop.GetValue(Object, null));
                    dlg.ShowDialog();
                }
            }
            else
                switch (prop.PropertyType.FullName)
                {
                    // An array of bytes also implements IList<byte>, so it must be matched here,
                    // before the IList`1 test below, to get the hex dialog.
                    case "System.Byte[]":
                        dlg = new HexDialog(prop.GetValue(Object, null) as byte[]);
                        dlg.ShowDialog();
                        break;
                    default:
                        if (prop.PropertyType.GetInterface("IList`1") != null)
                        {
                            // Type.GetTypeCode gives Object for element types that are not
                            // built-in, such as classes and most structs. String, DateTime and the
                            // numeric types, and enums through their underlying type, take the
                            // primitive dialog instead.
                            if (
                                Type.GetTypeCode(
                                    prop.PropertyType.GetInterface("IList`1").GetGenericArguments()[0]) ==
                                TypeCode.Object)
                            {
                                // The dialog type is closed over the element type at run time and
                                // given the current list. This path and the two below return
                                // early, so the property is not assigned and PropertyChanged is
                                // not raised.
                                var type =
                                    typeof (CollectionDialog<>).MakeGenericType(
                                        prop.PropertyType.GetInterface("IList`1").GetGenericArguments()[0]);
                                (dlg = (BaseDialog) Activator.CreateInstance(type, prop.GetValue(Object, null)))
                                    .ShowDialog();
                                return;
                            }
                            else
                            {
                                var type =
                                    typeof (PrimitiveCollectionDialog<>).MakeGenericType(
                                        prop.PropertyType.GetInterface("IList`1").GetGenericArguments()[0]);
                                (dlg = (BaseDialog) Activator.CreateInstance(type, prop.GetValue(Object, null)))
                                    .ShowDialog();
                                return;
                            }
                        }
                        else
                        {
                            dlg = new PropertyDialog(prop.GetValue(Object, null));
                            dlg.ShowDialog();
                            return;
                        }
                }

            // Only the enum and byte-array dialogs reach here. A writable property is set to the
            // dialog's Object; a read-only one keeps its value, and the user is told so unless its
            // type tests as a subclass of Collection<>.
            if (prop.CanWrite)
                prop.SetValue(Object, dlg.Object, null);
            else if (!prop.PropertyType.IsSubclassOf(typeof (Collection<>)))
                MessageBox.Show("Readonly--Change will discard");

            if (propertyChanged != null)
                propertyChanged(this, new EventArgs());
        }

        private void ActionDispatcher(object sender, EventArgs e)
        {
            // The button's tag holds the action's callback, which runs with this editor as sender
            // and the click's event args.
            var btn = sender as Button;
            var callback = btn.Tag as EventHandler;
            callback(this, e);
        }
    }
}
