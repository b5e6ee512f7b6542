using System;
using NetPE.Core.Metadata.Tables;
using NetPE.Core.Pe;

namespace NetPE.Core.Metadata.Methods
{
    /// <summary>
    /// The native code of a MethodDef row whose ImplFlags say native: the bytes from the row's RVA
    /// up to the next method body, or to the end of the section that holds it.
    /// </summary>
    public class NativeMethodBody
    {
        private byte[] codes;

        public NativeMethodBody(MetadataRow methodDef)
        {
            VirtualStream vs = methodDef.Table.Heap.GetVirtualStream();
            uint start = (Rva)methodDef[0];
            long end = vs.Length;
            foreach (MetadataRow row in methodDef.Table.Rows)
                if ((Rva)row[0] > start)
                    end = Math.Min(end, (Rva)row[0]);
            foreach (Section s in methodDef.Table.Heap.GetSections())
                if (start >= s.VirtualAddress && start < (long)s.VirtualAddress + s.VirtualExtent)
                    end = Math.Min(end, (long)s.VirtualAddress + s.VirtualExtent);
            vs.Position = start;
            codes = new VirtualReader(vs).ReadBytes((int)(end - start));
        }

        public byte[] Codes
        {
            get { return codes; }
        }
    }
}
