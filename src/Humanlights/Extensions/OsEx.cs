/*
 * Thin wrappers over System.IO. Folder.Create makes a directory, first deleting it with all its
 * contents when recreate is set. File.Exists forwards to the framework check.
 */
using System.IO;

namespace Humanlights.Extensions
{
    /// <summary>
    /// File system helpers.
    /// </summary>
    public static class OsEx
    {
        public static class Folder
        {
            public static void Create(string folder, bool recreate)
            {
                if (recreate && Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }

                Directory.CreateDirectory(folder);
            }
        }

        public static class File
        {
            public static bool Exists(string file)
            {
                return System.IO.File.Exists(file);
            }
        }
    }
}
