namespace NetPE
{
    /// <summary>
    /// Represents different types of nodes
    /// </summary>
    static class NodeType
    {
        /// <summary>
        /// These values are image indices, so they must match the order of the images in the tree's
        /// image list.
        /// </summary>
        public const int File = 0;
        public const int Header = 1;
        public const int Directory = 2;
        public const int Stream = 3;
    }
}
