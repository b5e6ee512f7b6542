namespace NetPE.Core.DataDirectories
{
    /// <summary>
    /// The data directories in the order of the optional header's entries.
    /// </summary>
    public enum DataDirectoryType
    {
        ExportTable = 0,
        ImportTable = 1,
        Resource = 2,
        Exception = 3,
        Certificate = 4,
        BaseReloc = 5,
        DebugData = 6,
        Architecture = 7,
        GlobalPtr = 8,
        TLSTable = 9,
        LoadConfig = 10,
        BoundImport = 11,
        IAT = 12,
        DelayImport = 13,
        CLRRuntimeHeader = 14,
        Reserved = 15
    }
}
