/*
 * Root tree node for a loaded PeFile, with children for its headers, section table, data
 * directories and virtual space. The DOS header, optional header and directories are added only
 * for PeFileType.Type1 files, while the PE header, sections and virtual space are added for every
 * type, and its editor is a plain BaseEditor.
 */
using System;
using NetPE.Core;

namespace NetPE.TreeNodes
{
    public class FileNode : BaseNode
    {
        PeFile f;
        public FileNode(PeFile file) : base(file)
        {
            f = file;
            if (file.Type == PeFileType.Type1)
                Nodes.Add(new DOSHeaderNode(f.DOSHeader));
            Nodes.Add(new PeHeaderNode(f.PEHeader));
            if (file.Type == PeFileType.Type1)
                Nodes.Add(new OptionalHeaderNode(f.OptionalHeader));
            Nodes.Add(new SectionsNode(f.SectionHeaders));
            if (file.Type == PeFileType.Type1)
                Nodes.Add(new DirectoriesNode(f.OptionalHeader.DataDirectories));
            Nodes.Add(new VirtualSpaceNode(f.SectionHeaders.GetVirtualStream()));
            Text = "File";
            ImageIndex = SelectedImageIndex = NodeType.File;
        }

        #region BaseNode Members

        public override object Data
        {
            get { return f; }
        }

        public override BaseEditor GetEditorControl()
        {
            return new BaseEditor();
        }

        #endregion
    }
}
