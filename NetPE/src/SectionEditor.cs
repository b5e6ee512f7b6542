/*
 * Editor control that lists the sections of a SectionHeaders object and shows a PropertyEditor for
 * the selected section. RefreshData wraps the SectionHeaders collection in a BindingList, so the
 * list box binds to it, and Add and Delete made through that list go through to the wrapped
 * collection. When a property changes, the bindings are reset so the list shows edited names.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Forms;
using NetPE.Core.Pe;

namespace NetPE
{
    public class SectionEditor : BaseEditor
    {
        private SplitContainer splitContainer1;
        private ListBox sects;
        private PropertyEditor prop;
        public SectionEditor()
        {
            InitializeComponent();
            sects.SelectedIndexChanged += new EventHandler(ItemChanged);
            sects.ContextMenuStrip = new ContextMenuStrip();
            ToolStripMenuItem tsm = new ToolStripMenuItem("Add");
            tsm.Click += Add;
            sects.ContextMenuStrip.Items.Add(tsm);
            tsm = new ToolStripMenuItem("Delete");
            tsm.Click += Delete;
            sects.ContextMenuStrip.Items.Add(tsm);
            prop.PropertyChanged += new EventHandler(RefreshText);
        }

        #region Code

        private void InitializeComponent()
        {
            splitContainer1 = new SplitContainer();
            sects = new ListBox();
            prop = new PropertyEditor();
            splitContainer1.Panel1.SuspendLayout();
            splitContainer1.Panel2.SuspendLayout();
            splitContainer1.SuspendLayout();
            this.SuspendLayout();
            // 
            // splitContainer1
            // 
            splitContainer1.BackColor = System.Drawing.Color.White;
            splitContainer1.Dock = DockStyle.Fill;
            splitContainer1.Location = new System.Drawing.Point(0, 0);
            splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            splitContainer1.Panel1.Controls.Add(this.sects);
            // 
            // splitContainer1.Panel2
            // 
            splitContainer1.Panel2.BackColor = System.Drawing.Color.Black;
            splitContainer1.Panel2.Controls.Add(this.prop);
            splitContainer1.Size = new System.Drawing.Size(461, 389);
            splitContainer1.SplitterDistance = 75;
            splitContainer1.TabIndex = 0;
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
            sects.Name = "sects";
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
            prop.Name = "prop";
            prop.Object = null;
            prop.Size = new System.Drawing.Size(357, 389);
            prop.TabIndex = 0;
            prop.Text = "propertyEditor1";
            // 
            // SectionEditor
            // 
            this.Controls.Add(this.splitContainer1);
            this.Name = "SectionEditor";
            this.Size = new System.Drawing.Size(461, 389);
            splitContainer1.Panel1.ResumeLayout(false);
            splitContainer1.Panel2.ResumeLayout(false);
            splitContainer1.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        private void Delete(object sender, EventArgs e)
        {
            if (sects.SelectedItem != null)
                (sects.DataSource as BindingList<Section>).Remove(sects.SelectedItem as Section);
        }
        private void Add(object sender, EventArgs e)
        {
            BindingList<Section> coll = sects.DataSource as BindingList<Section>;
            // The new section is given the current SectionHeaders as its constructor argument and
            // the placeholder name "newSect".
            Section ss = new Section(Object as SectionHeaders);
            ss.Name = "newSect";
            coll.Add(ss);
        }
        /// <summary>
        /// Each override just defers to BindingList, which applies the change to the wrapped
        /// Collection passed to the constructor.
        /// </summary>
        class CollectionLinkingBindingList<T> : BindingList<T>
        {
            public CollectionLinkingBindingList(Collection<T> coll) : base(coll) { }
            protected override void ClearItems()
            {
                base.ClearItems();
            }

            protected override void InsertItem(int index, T item)
            {
                base.InsertItem(index, item);
            }

            protected override void RemoveItem(int index)
            {
                base.RemoveItem(index);
            }

            protected override void SetItem(int index, T item)
            {
                base.SetItem(index, item);
            }
        } 
        #endregion

        protected override void RefreshData()
        {
            SectionHeaders dr = Object as SectionHeaders;
            CollectionLinkingBindingList<Section> bindingList = new CollectionLinkingBindingList<Section>(dr);
            sects.DisplayMember = "Name";
            sects.DataSource = bindingList;
            // The property editor stays hidden until a section is selected in the list.
            prop.Object = null;
            prop.Visible = false;
        }

        private void ItemChanged(object sender, EventArgs e)
        {
            if (sects.SelectedItem != null)
            {
                prop.Visible = false;
                prop.Object = sects.SelectedItem as Section;
                prop.Visible = true;
            }
        }

        /// <summary>
        /// ResetBindings makes the list box read every item again, so a Name changed in the
        /// property editor shows up in the list.
        /// </summary>
        private void RefreshText(object sender,EventArgs e)
        {
            ((BindingList<Section>)sects.DataSource).ResetBindings();
        }
    }
}
