// net48 build only: the System.IO and hashing members 068 calls that .NET Framework 4.8 lacks
// (Path.GetRelativePath, HashAlgorithm.ComputeHashAsync); every other member hands on to System.IO.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Cyverex.Plugins.Loader
{
    internal static class Path
    {
        public static readonly char DirectorySeparatorChar = System.IO.Path.DirectorySeparatorChar;
        public static readonly char AltDirectorySeparatorChar = System.IO.Path.AltDirectorySeparatorChar;

        public static string Combine(string path1, string path2) => System.IO.Path.Combine(path1, path2);
        public static string Combine(string path1, string path2, string path3) => System.IO.Path.Combine(path1, path2, path3);
        public static string GetTempPath() => System.IO.Path.GetTempPath();
        public static string GetRandomFileName() => System.IO.Path.GetRandomFileName();
        public static string GetDirectoryName(string path) => System.IO.Path.GetDirectoryName(path);
        public static string GetFileName(string path) => System.IO.Path.GetFileName(path);
        public static string GetFullPath(string path) => System.IO.Path.GetFullPath(path);
        public static bool IsPathRooted(string path) => System.IO.Path.IsPathRooted(path);

        public static string GetRelativePath(string relativeTo, string path)
        {
            var from = System.IO.Path.GetFullPath(relativeTo).TrimEnd(DirectorySeparatorChar, AltDirectorySeparatorChar) + DirectorySeparatorChar;
            var relative = new Uri(from).MakeRelativeUri(new Uri(System.IO.Path.GetFullPath(path)));
            return Uri.UnescapeDataString(relative.ToString()).Replace('/', DirectorySeparatorChar);
        }
    }

    internal static class HashAlgorithmCompat
    {
        public static Task<byte[]> ComputeHashAsync(this HashAlgorithm hasher, Stream stream) => Task.FromResult(hasher.ComputeHash(stream));
    }
}
