/*
 * Tree node for one metadata stream, labelled with the stream's name and edited as raw bytes in a
 * new StreamHexEditor. A tables stream also gets two children over its TablesHeap: one for the
 * table header and one for the tables themselves.
 */
using System;

using NetPE.Core.Metadata;
using NetPE.Core.Metadata.Heaps;

namespace NetPE.TreeNodes
{
    class MdStreamNode : BaseNode
    {
        MetadataStream dat;
        public MdStreamNode(MetadataStream dat) : base (dat)
        {
            this.dat = dat;
            Text = dat.Name;
            ImageIndex = SelectedImageIndex = NodeType.Stream;

            // If tbls heap
            if (dat.Type == MetadataStreamType.Tables)
            {
                Nodes.Add(new TblHdrNode(dat.Heap as TablesHeap));
                Nodes.Add(new TblsNode(dat.Heap as TablesHeap));
            }
        }
        public override object Data
        {
            get { return dat; }
        }
        public override BaseEditor GetEditorControl()
        {
            return new StreamHexEditor();
        }
    }
}
