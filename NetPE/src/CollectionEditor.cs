using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace NetPE
{
    /// <summary>
    /// The editable twin of ReadonlyCollectionEditor: the same list and property panel, with Add
    /// and Delete on the list's menu.
    /// </summary>
    public class CollectionEditor<T> : ReadonlyCollectionEditor<T> where T : class, new()
    {
        public CollectionEditor()
        {
            sects.ContextMenuStrip = new ContextMenuStrip();
            ToolStripMenuItem tsm = new ToolStripMenuItem("Add");
            tsm.Click += Add;
            sects.ContextMenuStrip.Items.Add(tsm);
            tsm = new ToolStripMenuItem("Delete");
            tsm.Click += Delete;
            sects.ContextMenuStrip.Items.Add(tsm);
        }

        private void Delete(object sender, EventArgs e)
        {
            if (sects.SelectedItem != null)
                (sects.DataSource as BindingList<T>).Remove(sects.SelectedItem as T);
        }

        private void Add(object sender, EventArgs e)
        {
            (sects.DataSource as BindingList<T>).Add(new T());
        }
    }
}
