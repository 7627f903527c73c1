using System;
using System.IO;
using Xunit;

// The library keeps its parse state in statics, so only one file may be open at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MKVLibrary.Tests
{
    /// <summary>
    /// Writes are in place, so each test works on its own temporary copy of a sample file.
    /// </summary>
    static class Samples
    {
        public static string Copy(string sample)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mkv");
            File.Copy(Path.Combine(AppContext.BaseDirectory, sample), path);
            return path;
        }

        public static string Write(string contents)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mkv");
            File.WriteAllText(path, contents);
            return path;
        }
    }
}
