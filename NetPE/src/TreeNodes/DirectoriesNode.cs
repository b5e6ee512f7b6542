/*
 * Tree nodes for the data directories. The parent node is built from the data directories header
 * and adds one child per entry, labelled by the entry's type; other nodes stand for the import and
 * certificate directories. Each node keeps the object it wraps, returns it from Data and creates
 * its own editor control. The certificate node adds an action that loads a certificate entry,
 * edits it in a modal property dialog and writes the saved bytes back to that entry.
 */
using System;

using NetPE.Core.DataDirectories;
using NetPE.Core.Pe;
using NetPE.Dialogs;

namespace NetPE.TreeNodes
{
    /// <summary>
    /// Represents the data directories node
    /// </summary>
    public class DirectoriesNode : BaseNode
    {
        private DataDirectoriesHeader hdr;

        public DirectoriesNode(DataDirectoriesHeader hdr) : base(hdr)
        {
            this.hdr = hdr;

            Text = "Data Directories";

            ImageIndex = SelectedImageIndex = NodeType.Header;

            // Child nodes are made only here, one per entry, in the order the header enumerates
            // them.
            foreach (DataDirectoryEntry e in hdr)
            {
                Nodes.Add(new DirectoryNode(e));
            }
        }

        public override object Data
        {
            get
            {
                return hdr;
            }
        }

        public override BaseEditor GetEditorControl()
        {
            // The parent node gets a plain BaseEditor rather than a property or collection editor.
            return new BaseEditor();
        }
    }

    /// <summary>
    /// Represents the data directory node
    /// </summary>
    public class DirectoryNode : BaseNode
    {
        private DataDirectoryEntry hdr;

        public DirectoryNode(DataDirectoryEntry hdr)
            : base(hdr)
        {
            this.hdr = hdr;

            Text = hdr.Type.ToString();

            ImageIndex = SelectedImageIndex = NodeType.Header;
        }

        public override object Data
        {
            get
            {
                return hdr;
            }
        }

        public override BaseEditor GetEditorControl()
        {
            // The location editor is given this node itself, not just the entry.
            return new DirectoryLocationEditor(this);
        }
    }

    /// <summary>
    /// Import directory
    /// </summary>
    public class ImportDNode : BaseNode
    {
        private DataDirectory hdr;

        public ImportDNode(DataDirectory hdr) : base(hdr)
        {
            this.hdr = hdr;

            Text = "Import Directory";

            ImageIndex = SelectedImageIndex = NodeType.Directory;
        }

        public override object Data
        {
            get
            {
                return hdr;
            }
        }

        public override BaseEditor GetEditorControl()
        {
            // Import entries can be viewed but not added or changed from this editor.
            return new ReadonlyCollectionEditor<Core.DataDirectories.ImportDirectory.ImportDirectoryEntry>();
        }
    }

    /// <summary>
    /// Certificate directory
    /// </summary>
    public class CertificateDNode : BaseNode
    {
        private DataDirectory hdr;

        public CertificateDNode(DataDirectory hdr) : base(hdr)
        {
            this.hdr = hdr;

            Text = "Certificate Directory";

            ImageIndex = SelectedImageIndex = NodeType.Directory;
        }

        public override object Data
        {
            get
            {
                return hdr;
            }
        }

        public override BaseEditor GetEditorControl()
        {
            var ed = new ReadonlyCollectionEditor<Core.DataDirectories.CertificateDirectory.CertificateEntry>();
            // Rows in the list are named by each entry's CertificateType.
            ed.PropertyName = "CertificateType";
            ed.Actions.Add(new PropertyAction() { Name = "Edit Certificate", Callback = EditCert });
            return ed;
        }

        /// <summary>
        /// Runs when the action is chosen; sender is taken to be the PropertyEditor showing one
        /// certificate entry. ShowDialog blocks until the dialog closes, so every edit is already
        /// made when Save serialises the certificate and its bytes replace the entry's
        /// CertificateData.
        /// </summary>
        private void EditCert(object sender, EventArgs e)
        {
            var p = sender as PropertyEditor;
            var ent = p.Object as Core.DataDirectories.CertificateDirectory.CertificateEntry;
            var cert = ent.LoadCertificate();
            var dlg = new PropertyDialog(cert);
            dlg.ShowDialog();
            dlg.Dispose();
            byte[] n;
            cert.Save(out n);
            ent.CertificateData = n;
        }
    }
}
