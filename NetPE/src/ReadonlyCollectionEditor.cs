/*
 * Edits a list of items in two panes: the left list box is bound to the edited object, read as
 * IList<T>, and the right property panel shows the selected item. RefreshData rebinds the list and
 * hides the panel. A selection fills the panel with the current Actions and the item. A property
 * change in the panel resets the bindings so the item labels are read again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using NetPE.Core.Pe;

namespace NetPE
{
    public class ReadonlyCollectionEditor<T> : BaseEditor where T:class
    {
        /// <summary>
        /// The member of each item that the list shows as its label.
        /// </summary>
        public String PropertyName
        {
            get { return n; }
            set { n = value; }
        }
        private String n;
        /// <summary>
        /// Copied into the property panel each time the selection changes.
        /// </summary>
        public List<PropertyAction> Actions
        {
            get { return acts; }
        }
        private List<PropertyAction> acts = new List<PropertyAction>();
        public ReadonlyCollectionEditor()
        {
            InitializeComponent();
            // The handlers are attached after InitializeComponent because sects and prop are
            // created there.
            sects.SelectedIndexChanged += new EventHandler(ItemChanged);
            prop.PropertyChanged += new EventHandler(RefreshText);
        }

        #region Code

        private SplitContainer can;
        protected ListBox sects;
        private PropertyEditor prop;
        private void InitializeComponent()
        {
            can = new SplitContainer();
            sects = new ListBox();
            prop = new PropertyEditor();
            can.Panel1.SuspendLayout();
            can.Panel2.SuspendLayout();
            can.SuspendLayout();
            this.SuspendLayout();
            // 
            // can
            // 
            can.BackColor = System.Drawing.Color.White;
            can.Dock = DockStyle.Fill;
            can.Location = new System.Drawing.Point(0, 0);
            // 
            // can.Panel1
            // 
            can.Panel1.Controls.Add(this.sects);
            // 
            // can.Panel2
            // 
            can.Panel2.BackColor = System.Drawing.Color.Black;
            can.Panel2.Controls.Add(this.prop);
            can.Size = new System.Drawing.Size(461, 389);
            can.SplitterDistance = 100;
            can.TabIndex = 0;
            // 
            // sects
            // 
            sects.BackColor = System.Drawing.Color.Black;
            sects.BorderStyle = BorderStyle.None;
            sects.Dock = DockStyle.Fill;
            sects.ForeColor = System.Drawing.Color.White;
            sects.FormattingEnabled = true;
            sects.IntegralHeight = false;
            sects.Location = new System.Drawing.Point(0, 0);
            sects.Size = new System.Drawing.Size(100, 389);
            sects.TabIndex = 0;
            // 
            // prop
            // 
            prop.AutoScroll = true;
            prop.BackgroundImageLayout = ImageLayout.None;
            prop.Dock = DockStyle.Fill;
            prop.Font = new System.Drawing.Font("Arial", 9F);
            prop.Location = new System.Drawing.Point(0, 0);
            prop.Object = null;
            prop.Size = new System.Drawing.Size(357, 389);
            prop.TabIndex = 0;
            // 
            // ReadonlyCollectionEditor
            // 
            this.Controls.Add(this.can);
            this.Size = new System.Drawing.Size(461, 389);
            can.Panel1.ResumeLayout(false);
            can.Panel2.ResumeLayout(false);
            can.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        class CollectionLinkingBindingList<TMember> : BindingList<TMember>
        {
            IList<TMember> collection;
            public CollectionLinkingBindingList(IList<TMember> coll) : base(coll) 
            {
                collection = coll;
            }
            /// <summary>
            /// BindingList works on the wrapped list itself, so an insert or a removal is made
            /// there once, by the base.
            /// </summary>
            protected override void ClearItems()
            {
                collection.Clear();
                base.ClearItems();
            }

            protected override void InsertItem(int index, TMember item)
            {
                base.InsertItem(index, item);
            }

            protected override void RemoveItem(int index)
            {
                base.RemoveItem(index);
            }

            protected override void SetItem(int index, TMember item)
            {
                // BindingList keeps the wrapped list as its store, so this slot is written here
                // and then again by the base with the same item, which also raises the change
                // notice.
                collection[index] = item;
                base.SetItem(index,item);
            }
        }
        #endregion

        protected override void RefreshData()
        {
            // The object must implement IList<T>, otherwise dr is null when the list is built.
            IList<T> dr = Object as IList<T>;
            CollectionLinkingBindingList<T> bindingList = new CollectionLinkingBindingList<T>(dr);
            // DisplayMember is set before DataSource, so the first binding already labels items by
            // PropertyName.
            sects.DisplayMember = n;
            sects.DataSource = bindingList;
            // The panel stays empty and hidden until ItemChanged shows a selected item.
            prop.Object = null;
            prop.Visible = false;
        }

        private void ItemChanged(object sender, EventArgs e)
        {
            if (sects.SelectedItem != null)
            {
                // The panel's actions are replaced, not added to, so each selection shows only the
                // current actions.
                prop.Actions.Clear();
                prop.Actions.AddRange(acts);
                prop.Visible = false;
                // T is constrained to class, so the as cast compiles; an item of another type
                // gives the panel null.
                prop.Object = sects.SelectedItem as T;
                prop.Visible = true;
            }
        }

        /// <summary>
        /// The cast expects the binding list that RefreshData sets; the reset makes the list box
        /// read every label again.
        /// </summary>
        private void RefreshText(object sender, EventArgs e)
        {
            ((BindingList<T>)sects.DataSource).ResetBindings();
        }
    }
}
