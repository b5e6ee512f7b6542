namespace NetPE.Core
{
    public enum PeFileType
    {
        /// <summary>
        /// An image (.exe, .dll): MS-DOS header, PE signature, file header and optional header.
        /// </summary>
        Type1,
        /// <summary>
        /// A COFF object file: the file header and the section table, with no MS-DOS or optional
        /// header.
        /// </summary>
        Type2
    }
}
