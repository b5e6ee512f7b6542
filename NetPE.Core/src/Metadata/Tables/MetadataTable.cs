/*
 * Builds a table's column list from a compact text schema indexed by table number, so that
 * TablesHeap can read and write any table's rows the same way. Each schema entry is split into
 * Name:Kind pairs. The first character of the kind picks the CLR type of the cells and is stored
 * on the column for TablesHeap's Width, Decode and Encode. T and C kinds also record the tables
 * the column can point into, and for a coded index the number of tag bits. Rows is a plain list
 * that TablesHeap fills in stored order on read and writes back in the same order.
 */
using System;
using System.Collections.Generic;
using NetPE.Core.Metadata.Heaps;

namespace NetPE.Core.Metadata.Tables
{
    /// <summary>
    /// One metadata table: its columns, from the ECMA-335 schema, and its rows.
    /// </summary>
    public class MetadataTable
    {
        // Per table, its columns as Name:Kind, where the kind is 2 or 4 (fixed bytes), R (an RVA),
        // S, G or B (a #Strings, #GUID or #Blob index), T and a table (a table index) or C and a
        // coded index kind.
        private static readonly string[] schema = {
            "Generation:2 Name:S Mvid:G EncId:G EncBaseId:G",
            "ResolutionScope:CResolutionScope TypeName:S TypeNamespace:S",
            "Flags:4 TypeName:S TypeNamespace:S Extends:CTypeDefOrRef FieldList:TField MethodList:TMethodDef",
            "Field:TField",
            "Flags:2 Name:S Signature:B",
            "Method:TMethodDef",
            "RVA:R ImplFlags:2 Flags:2 Name:S Signature:B ParamList:TParam",
            "Param:TParam",
            "Flags:2 Sequence:2 Name:S",
            "Class:TTypeDef Interface:CTypeDefOrRef",
            "Class:CMemberRefParent Name:S Signature:B",
            "Type:2 Parent:CHasConstant Value:B",
            "Parent:CHasCustomAttribute Type:CCustomAttributeType Value:B",
            "Parent:CHasFieldMarshal NativeType:B",
            "Action:2 Parent:CHasDeclSecurity PermissionSet:B",
            "PackingSize:2 ClassSize:4 Parent:TTypeDef",
            "Offset:4 Field:TField",
            "Signature:B",
            "Parent:TTypeDef EventList:TEvent",
            "Event:TEvent",
            "EventFlags:2 Name:S EventType:CTypeDefOrRef",
            "Parent:TTypeDef PropertyList:TProperty",
            "Property:TProperty",
            "Flags:2 Name:S Type:B",
            "Semantics:2 Method:TMethodDef Association:CHasSemantics",
            "Class:TTypeDef MethodBody:CMethodDefOrRef MethodDeclaration:CMethodDefOrRef",
            "Name:S",
            "Signature:B",
            "MappingFlags:2 MemberForwarded:CMemberForwarded ImportName:S ImportScope:TModuleRef",
            "RVA:R Field:TField",
            "Token:4 FuncCode:4",
            "Token:4",
            "HashAlgId:4 MajorVersion:2 MinorVersion:2 BuildNumber:2 RevisionNumber:2 Flags:4 PublicKey:B Name:S Culture:S",
            "Processor:4",
            "OSPlatformID:4 OSMajorVersion:4 OSMinorVersion:4",
            "MajorVersion:2 MinorVersion:2 BuildNumber:2 RevisionNumber:2 Flags:4 PublicKeyOrToken:B Name:S Culture:S HashValue:B",
            "Processor:4 AssemblyRef:TAssemblyRef",
            "OSPlatformID:4 OSMajorVersion:4 OSMinorVersion:4 AssemblyRef:TAssemblyRef",
            "Flags:4 Name:S HashValue:B",
            "Flags:4 TypeDefId:4 TypeName:S TypeNamespace:S Implementation:CImplementation",
            "Offset:4 Flags:4 Name:S Implementation:CImplementation",
            "NestedClass:TTypeDef EnclosingClass:TTypeDef",
            "Number:2 Flags:2 Owner:CTypeOrMethodDef Name:S",
            "Method:CMethodDefOrRef Instantiation:B",
            "Owner:TGenericParam Constraint:CTypeDefOrRef"
        };

        // The tables of each coded index in tag order; None marks a tag that is not used.
        private const TableType None = (TableType)(-1);
        /// <summary>
        /// An array's position is the tag value that Decode reads from the low bits, so reordering
        /// an entry changes how every stored value decodes. CustomAttributeType has five slots,
        /// which gives it 3 tag bits even though only tags 2 and 3 name tables.
        /// </summary>
        private static readonly Dictionary<string, TableType[]> coded = new Dictionary<string, TableType[]>
        {
            { "TypeDefOrRef", new[] { TableType.TypeDef, TableType.TypeRef, TableType.TypeSpec } },
            { "HasConstant", new[] { TableType.Field, TableType.Param, TableType.Property } },
            { "HasCustomAttribute", new[] { TableType.MethodDef, TableType.Field, TableType.TypeRef, TableType.TypeDef,
                TableType.Param, TableType.InterfaceImpl, TableType.MemberRef, TableType.Module, TableType.DeclSecurity,
                TableType.Property, TableType.Event, TableType.StandAloneSig, TableType.ModuleRef, TableType.TypeSpec,
                TableType.Assembly, TableType.AssemblyRef, TableType.File, TableType.ExportedType,
                TableType.ManifestResource, TableType.GenericParam, TableType.GenericParamConstraint, TableType.MethodSpec } },
            { "HasFieldMarshal", new[] { TableType.Field, TableType.Param } },
            { "HasDeclSecurity", new[] { TableType.TypeDef, TableType.MethodDef, TableType.Assembly } },
            { "MemberRefParent", new[] { TableType.TypeDef, TableType.TypeRef, TableType.ModuleRef, TableType.MethodDef, TableType.TypeSpec } },
            { "HasSemantics", new[] { TableType.Event, TableType.Property } },
            { "MethodDefOrRef", new[] { TableType.MethodDef, TableType.MemberRef } },
            { "MemberForwarded", new[] { TableType.Field, TableType.MethodDef } },
            { "Implementation", new[] { TableType.File, TableType.AssemblyRef, TableType.ExportedType } },
            { "CustomAttributeType", new[] { None, None, TableType.MethodDef, TableType.MemberRef, None } },
            { "ResolutionScope", new[] { TableType.Module, TableType.ModuleRef, TableType.AssemblyRef, TableType.TypeRef } },
            { "TypeOrMethodDef", new[] { TableType.TypeDef, TableType.MethodDef } }
        };

        private TablesHeap heap;
        private TableType type;
        private MetadataColumn[] columns;
        private List<MetadataRow> rows = new List<MetadataRow>();

        /// <summary>
        /// The schema string at (int)type lists the columns in stored order. The schema array runs
        /// from Module through GenericParamConstraint, so any higher number throws
        /// IndexOutOfRangeException.
        /// </summary>
        public MetadataTable(TablesHeap heap, TableType type)
        {
            this.heap = heap;
            this.type = type;
            string[] cols = schema[(int)type].Split(' ');
            columns = new MetadataColumn[cols.Length];
            for (int i = 0; i < cols.Length; i++)
            {
                // The name is the text before the first colon and the kind is the rest. For
                // example, "Extends:CTypeDefOrRef" gives the name Extends and the kind
                // CTypeDefOrRef.
                string name = cols[i].Substring(0, cols[i].IndexOf(':'));
                string kind = cols[i].Substring(name.Length + 1);
                System.Type t;
                switch (kind[0])
                {
                    case '2': t = typeof(ushort); break;
                    case '4': t = typeof(uint); break;
                    case 'R': t = typeof(Rva); break;
                    case 'S': t = typeof(StringToken); break;
                    case 'G': t = typeof(GUIDToken); break;
                    case 'B': t = typeof(BlobToken); break;
                    // T and C columns both hold a MetadataToken, which is what Decode returns for
                    // them.
                    default: t = typeof(MetadataToken); break;
                }
                MetadataColumn c = new MetadataColumn(i, name, t);
                c.kind = kind[0];
                // A T kind names exactly one table by its TableType member name, such as
                // TMethodDef. Enum.Parse throws on a name that is not a member.
                if (kind[0] == 'T')
                    c.tables = new[] { (TableType)Enum.Parse(typeof(TableType), kind.Substring(1)) };
                else if (kind[0] == 'C')
                {
                    // The coded arrays are shared by every column of the same kind. An unknown
                    // kind name throws KeyNotFoundException.
                    c.tables = coded[kind.Substring(1)];
                    // Raises bits until 2^bits can number every tag. For example, TypeDefOrRef's 3
                    // tables need 2 bits, HasCustomAttribute's 22 need 5, and a two-table kind
                    // needs 1.
                    while ((1 << c.bits) < c.tables.Length)
                        c.bits++;
                }
                columns[i] = c;
            }
        }

        public TablesHeap Heap
        {
            get { return heap; }
        }

        public TableType Type
        {
            get { return type; }
        }

        public MetadataColumn[] Columns
        {
            get { return columns; }
        }

        /// <summary>
        /// The live list, not a copy, is returned, so rows are added and removed in place.
        /// TablesHeap.ToArray takes both the row count and the row order from this list.
        /// </summary>
        public List<MetadataRow> Rows
        {
            get { return rows; }
        }
    }
}
