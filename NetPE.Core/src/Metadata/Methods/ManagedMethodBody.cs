using System.Collections.Generic;
using System.Collections.ObjectModel;
using NetPE.Core.Metadata.Heaps;
using NetPE.Core.Metadata.Tables;
using NetPE.Core.Pe;

namespace NetPE.Core.Metadata.Methods
{
    public enum ExceptionClauseFlags : uint
    {
        Exception = 0,
        Filter = 1,
        Finally = 2,
        Fault = 4
    }

    /// <summary>
    /// One exception handling clause. ClassToken (the caught type) and FilterOffset share one
    /// field; which one holds depends on Flags.
    /// </summary>
    public class ExceptionClause
    {
        private ExceptionClauseFlags flags;
        private uint tryOffset, tryLength, handlerOffset, handlerLength, classTokenOrFilter;
        private TablesHeap heap;

        internal ExceptionClause(TablesHeap heap, ExceptionClauseFlags flags, uint tryOffset, uint tryLength, uint handlerOffset, uint handlerLength, uint classTokenOrFilter)
        {
            this.heap = heap;
            this.flags = flags;
            this.tryOffset = tryOffset;
            this.tryLength = tryLength;
            this.handlerOffset = handlerOffset;
            this.handlerLength = handlerLength;
            this.classTokenOrFilter = classTokenOrFilter;
        }

        public ExceptionClauseFlags Flags { get { return flags; } }
        public uint TryOffset { get { return tryOffset; } }
        public uint TryLength { get { return tryLength; } }
        public uint HandlerOffset { get { return handlerOffset; } }
        public uint HandlerLength { get { return handlerLength; } }
        public MetadataTokenProvider ClassToken { get { return new MetadataTokenProvider(heap, new MetadataToken(classTokenOrFilter)); } }
        public uint FilterOffset { get { return classTokenOrFilter; } }
    }

    /// <summary>
    /// One section of extra data after a method's code: its exception clauses, in small or fat
    /// form.
    /// </summary>
    public class DataSection : Collection<ExceptionClause>
    {
        private bool fat;

        internal DataSection(bool fat)
        {
            this.fat = fat;
        }

        public bool IsFat
        {
            get { return fat; }
        }
    }

    /// <summary>
    /// The IL body of a MethodDef row, read at the row's RVA: a tiny header (code size in the high
    /// six bits of one byte) or a fat one, the code, and with a fat header's MoreSects flag the
    /// data sections, each aligned to 4 bytes.
    /// </summary>
    public class ManagedMethodBody
    {
        private ushort maxStack = 8;
        private uint localVarSigToken;
        private byte[] codes;
        private List<DataSection> sections = new List<DataSection>();

        public ManagedMethodBody(MetadataRow methodDef)
        {
            TablesHeap heap = methodDef.Table.Heap;
            VirtualReader r = new VirtualReader(heap.GetVirtualStream());
            r.BaseStream.Position = (Rva)methodDef[0];
            byte first = r.ReadByte();
            if ((first & 3) == 2)
            {
                codes = r.ReadBytes(first >> 2);
                return;
            }
            ushort flags = (ushort)(first | (r.ReadByte() << 8));
            maxStack = r.ReadUInt16();
            uint codeSize = r.ReadUInt32();
            localVarSigToken = r.ReadUInt32();
            codes = r.ReadBytes((int)codeSize);
            bool more = (flags & 0x8) != 0;
            while (more)
            {
                r.BaseStream.Position = (r.BaseStream.Position + 3) & ~3L;
                uint head = r.ReadUInt32();
                bool fat = (head & 0x40) != 0;
                more = (head & 0x80) != 0;
                uint size = fat ? head >> 8 : (head >> 8) & 0xff;
                DataSection s = new DataSection(fat);
                for (uint i = 0; i < (size - 4) / (fat ? 24u : 12u); i++)
                {
                    if (fat)
                        s.Add(new ExceptionClause(heap, (ExceptionClauseFlags)r.ReadUInt32(), r.ReadUInt32(), r.ReadUInt32(), r.ReadUInt32(), r.ReadUInt32(), r.ReadUInt32()));
                    else
                        s.Add(new ExceptionClause(heap, (ExceptionClauseFlags)r.ReadUInt16(), r.ReadUInt16(), r.ReadByte(), r.ReadUInt16(), r.ReadByte(), r.ReadUInt32()));
                }
                sections.Add(s);
            }
        }

        public ushort MaxStack { get { return maxStack; } }
        public uint LocalVarSigToken { get { return localVarSigToken; } }
        public byte[] Codes { get { return codes; } }
        public List<DataSection> DataSections { get { return sections; } }
    }
}
