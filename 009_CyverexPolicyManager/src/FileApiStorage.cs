using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManager
{
    /// <summary>
    /// The service's files the file API reaches: its roots are the Reports, Data and Templates folders of the
    /// program's data store, named in paths as "{root}/folder/file.csv". A path that leaves its root is refused.
    /// </summary>
    internal sealed class FileApiStorage
    {
        private const long DefaultChunkSize = 1024 * 1024;

        internal static readonly string[] Roots = { "Reports", "Data", "Templates" };

        /// <summary>The roots, each as "{root}" with its folder.</summary>
        public List<ExtSetVal> GetRoots()
        {
            return Roots.Select(r => new ExtSetVal { Id = "{" + r + "}", Val = GetRootDirectory(r) }).ToList();
        }

        /// <summary>The folders under the path; with no path, the roots.</summary>
        public List<FileApiDirectoryItemInfo> ListDirectories(string path, string searchPattern, int? top)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return Roots.Select(r => new FileApiDirectoryItemInfo
                {
                    Name = r,
                    Path = "{" + r + "}",
                    IsDrive = true,
                    LastModified = Directory.GetLastWriteTime(GetRootDirectory(r))
                }).ToList();
            }

            var dir = new DirectoryInfo(Resolve(path));
            return Take(dir.EnumerateDirectories(Pattern(searchPattern)), top).Select(d => new FileApiDirectoryItemInfo
            {
                Name = d.Name,
                Path = Combine(path, d.Name),
                LastModified = d.LastWriteTime
            }).ToList();
        }

        public List<FileApiFileItemInfo> ListFiles(string path, string searchPattern, int? top)
        {
            var dir = new DirectoryInfo(Resolve(path));
            return Take(dir.EnumerateFiles(Pattern(searchPattern)), top).Select(f => new FileApiFileItemInfo
            {
                Name = f.Name,
                Path = Combine(path, f.Name),
                Size = f.Length,
                LastModified = f.LastWriteTime
            }).ToList();
        }

        /// <summary>
        /// One chunk of the file from the offset, as Base64; TotalBytesRead gives the file's length, which the
        /// reader (FileApiDownloader) reads on to.
        /// </summary>
        public FileApiFileContentInfoResponse ReadFile(string path, long? chunkSize, long? offset)
        {
            var size = chunkSize.HasValue && chunkSize.Value > 0 ? chunkSize.Value : DefaultChunkSize;
            using (var stream = File.OpenRead(Resolve(path)))
            {
                var start = Math.Min(offset ?? 0, stream.Length);
                var buffer = new byte[Math.Min(size, stream.Length - start)];
                stream.Position = start;
                var read = 0;
                while (read < buffer.Length)
                {
                    var n = stream.Read(buffer, read, buffer.Length - read);
                    if (n == 0)
                        break;
                    read += n;
                }

                return new FileApiFileContentInfoResponse
                {
                    Content = Convert.ToBase64String(buffer, 0, read),
                    TotalBytesRead = stream.Length
                };
            }
        }

        /// <summary>Writes the content at its offset (a whole file from 0); the folder is made when missing.</summary>
        public void WriteFile(FileApiFileContentInfo contentInfo)
        {
            var file = Resolve(contentInfo.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            var content = Convert.FromBase64String(contentInfo.Content ?? string.Empty);
            using (var stream = new FileStream(file, contentInfo.Offset == 0 ? FileMode.Create : FileMode.OpenOrCreate, FileAccess.Write))
            {
                stream.Position = contentInfo.Offset;
                stream.Write(content, 0, content.Length);
            }
        }

        public void DeleteFile(string path)
        {
            File.Delete(Resolve(path));
        }

        /// <summary>The file on disk of a "{root}/..." path.</summary>
        internal string Resolve(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !path.StartsWith("{"))
                throw new ArgumentException("The path must start with a root, as {Reports}/file.csv: " + path);

            var end = path.IndexOf('}');
            var root = end > 0 ? Roots.FirstOrDefault(r => string.Equals(r, path.Substring(1, end - 1), StringComparison.OrdinalIgnoreCase)) : null;
            if (root == null)
                throw new ArgumentException("Unknown root: " + path);

            var rootDir = Path.GetFullPath(GetRootDirectory(root));
            var rest = path.Substring(end + 1).TrimStart('/', '\\').Replace('\\', '/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            var full = Path.GetFullPath(Path.Combine(new[] { rootDir }.Concat(rest).ToArray()));
            if (full != rootDir && !full.StartsWith(rootDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("The path leaves its root: " + path);

            return full;
        }

        private static string GetRootDirectory(string root)
        {
            return PolicyManagerWindowsService.GetDataStoreDirectory("AdminAssistant", root);
        }

        private static string Combine(string path, string name)
        {
            return path.TrimEnd('/', '\\') + "/" + name;
        }

        private static string Pattern(string searchPattern)
        {
            return string.IsNullOrWhiteSpace(searchPattern) ? "*" : searchPattern;
        }

        private static IEnumerable<T> Take<T>(IEnumerable<T> items, int? top)
        {
            return top.HasValue && top.Value > 0 ? items.Take(top.Value) : items;
        }
    }
}
