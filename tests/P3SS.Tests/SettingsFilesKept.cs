using System;
using System.IO;
using System.Linq;
using Xunit;

// The tests share the one settings file and Mono's WinForms: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace P3SS.Tests
{
    /// <summary>
    /// Keeps what the settings and UID files hold and puts it back on Dispose.
    /// </summary>
    public sealed class SettingsFilesKept : IDisposable
    {
        private static readonly string folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        public static readonly string SettingsFile = folder + @"\P3SS\p3ss.config";
        public static readonly string UidlFile = folder + @"\P3SS\uidls.xml";

        private readonly string[] files = { SettingsFile, UidlFile };
        private readonly byte[][] contents;

        /// <summary>
        /// The files are read here, so the using has to open before any test code writes them.
        /// </summary>
        public SettingsFilesKept()
        {
            // A null entry marks a file that did not exist.
            contents = files.Select(f => File.Exists(f) ? File.ReadAllBytes(f) : null).ToArray();
        }

        public void Dispose()
        {
            for (int i = 0; i < files.Length; i++)
            {
                // A file that was absent before is removed, so no test leaves one behind.
                if (contents[i] == null) File.Delete(files[i]);
                else File.WriteAllBytes(files[i], contents[i]);
            }
        }
    }
}
