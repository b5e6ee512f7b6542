using System;
using System.IO;

namespace NetPE.Tests
{
    /// <summary>
    /// The test inputs: the native files under data/ (see data/native.c) and this test build's
    /// own managed DLL.
    /// </summary>
    static class Files
    {
        public static string Data(string name)
        {
            return Path.Combine(Path.GetDirectoryName(Managed), "data", name);
        }

        public static string Managed
        {
            get { return new Uri(typeof(Files).Assembly.CodeBase).LocalPath; }
        }

        public static string Temp()
        {
            return Path.Combine(Path.GetTempPath(), "netpe-" + Guid.NewGuid().ToString("N") + ".bin");
        }
    }
}
