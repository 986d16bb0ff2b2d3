// net48 build only: the two System.IO members 039 calls that .NET Framework 4.8 lacks
// (Path.EndsInDirectorySeparator, File.Move with overwrite); every other member hands on to System.IO.
using System.IO;

namespace Cyverex.Plugins.Common
{
    internal static class Path
    {
        public static readonly char DirectorySeparatorChar = System.IO.Path.DirectorySeparatorChar;

        public static string Combine(string path1, string path2) => System.IO.Path.Combine(path1, path2);
        public static string GetTempPath() => System.IO.Path.GetTempPath();
        public static string GetRandomFileName() => System.IO.Path.GetRandomFileName();
        public static string GetDirectoryName(string path) => System.IO.Path.GetDirectoryName(path);
        public static string GetFileName(string path) => System.IO.Path.GetFileName(path);
        public static string GetFullPath(string path) => System.IO.Path.GetFullPath(path);

        public static bool EndsInDirectorySeparator(string path) =>
            !string.IsNullOrEmpty(path) && (path[path.Length - 1] == System.IO.Path.DirectorySeparatorChar || path[path.Length - 1] == System.IO.Path.AltDirectorySeparatorChar);
    }

    internal static class File
    {
        public static void Move(string source, string target) => System.IO.File.Move(source, target);

        public static void Move(string source, string target, bool overwrite)
        {
            if (overwrite && System.IO.File.Exists(target))
                System.IO.File.Delete(target);
            System.IO.File.Move(source, target);
        }

        public static void Delete(string path) => System.IO.File.Delete(path);
        public static FileStream OpenRead(string path) => System.IO.File.OpenRead(path);
        public static System.DateTime GetLastWriteTimeUtc(string path) => System.IO.File.GetLastWriteTimeUtc(path);
        public static bool Exists(string path) => System.IO.File.Exists(path);
    }
}
