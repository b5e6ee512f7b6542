namespace NetPE.Core.Metadata
{
    /// <summary>
    /// A token together with the heap or tables heap that it points into.
    /// </summary>
    public class MetadataTokenProvider
    {
        private object container;
        private MetadataToken token;

        public MetadataTokenProvider(object container, MetadataToken token)
        {
            this.container = container;
            this.token = token;
        }

        public object Container
        {
            get { return container; }
        }

        public MetadataToken Token
        {
            get { return token; }
        }

        public override string ToString()
        {
            return token.Index.ToString("x");
        }
    }

    /// <summary>
    /// An index into the #Strings heap.
    /// </summary>
    public class StringToken : MetadataTokenProvider
    {
        public StringToken(object container, MetadataToken token) : base(container, token) { }
    }

    /// <summary>
    /// An index into the #US heap.
    /// </summary>
    public class USToken : MetadataTokenProvider
    {
        public USToken(object container, MetadataToken token) : base(container, token) { }
    }

    /// <summary>
    /// A 1-based index into the #GUID heap.
    /// </summary>
    public class GUIDToken : MetadataTokenProvider
    {
        public GUIDToken(object container, MetadataToken token) : base(container, token) { }
    }

    /// <summary>
    /// An index into the #Blob heap.
    /// </summary>
    public class BlobToken : MetadataTokenProvider
    {
        public BlobToken(object container, MetadataToken token) : base(container, token) { }
    }
}
