using System.IO;
using System.Runtime.CompilerServices;

namespace FacadeTools.Tests
{
    internal static class Paths
    {
        /// <summary>A file under src/, found from this source file's own place in the tree.</summary>
        public static string Source(string name, [CallerFilePath] string here = "") =>
            Path.Combine(Path.GetDirectoryName(here), "..", "..", "src", name);
    }
}
