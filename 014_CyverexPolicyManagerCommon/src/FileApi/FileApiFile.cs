/*
 * Mirrors one named file between a remote folder, reached through the given downloader and
 * uploader, and a local folder. Download writes the remote content locally and keeps its SHA-256
 * hash as RemoteHash. IsFileChanged later compares a fresh hash of the local file against that
 * value, so Download has to run first for the comparison to mean anything. Upload sends the local
 * file but leaves RemoteHash unchanged.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Cyverex.PolicyManager.Common.Utils;

namespace Cyverex.PolicyManager.Common.FileApi
{
    public sealed class FileApiFile
    {
        private readonly FileApiDownloader downloader;
        private readonly FileApiUploader uploader;

        public byte[] RemoteHash { get; private set; }

        public string Name { get; private set; }

        public string RemoteFolder { get; private set; }

        public string LocalFolder { get; private set; }

        /// <summary>
        /// Path.Combine throws on a null part, so these paths work only once the name and folders
        /// are set.
        /// </summary>
        public string RemotePath => Path.Combine(RemoteFolder, Name);

        public string LocalPath => Path.Combine(LocalFolder, Name);

        public FileApiFile(string name, string remoteFolder, string localFolder, FileApiDownloader downloader, FileApiUploader uploader)
        {
            Name = name;
            RemoteFolder = remoteFolder;
            LocalFolder = localFolder;
            this.downloader = downloader;
            this.uploader = uploader;
        }

        public void Download()
        {
            if (string.IsNullOrWhiteSpace(RemoteFolder) || string.IsNullOrWhiteSpace(LocalFolder))
            {
                throw new InvalidOperationException();
            }

            // Passing null selects the downloader's default chunk size.
            var content = downloader.Download(RemotePath, null);
            File.WriteAllBytes(LocalPath, content);
            // The hash covers the downloaded bytes, which equal what was just written, so the file
            // counts as unchanged right after Download.
            RemoteHash = ComputeHash(content);
        }

        public void Upload()
        {
            if (string.IsNullOrWhiteSpace(RemoteFolder) || string.IsNullOrWhiteSpace(LocalFolder))
            {
                throw new InvalidOperationException();
            }

            var content = File.ReadAllBytes(LocalPath);
            uploader.Upload(RemotePath, content);
        }

        public bool IsFileChanged()
        {
            if (string.IsNullOrWhiteSpace(LocalPath))
            {
                throw new InvalidOperationException();
            }

            // A missing local file hashes to null instead of throwing.
            var currentLocalHash = ComputeFileHash(LocalPath);
            return !MiscUtils.AreArraysEquals(currentLocalHash, RemoteHash);
        }

        public void SetName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                // The setters reject null or blank values, though the constructor accepts any
                // value.
                throw new ArgumentException(nameof(name));
            }

            Name = name;
        }

        public void SetRemoteFolder(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder))
            {
                throw new ArgumentException(nameof(folder));
            }

            RemoteFolder = folder;
        }

        public void SetLocalFolder(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder))
            {
                throw new ArgumentException(nameof(folder));
            }

            LocalFolder = folder;
        }

        private static byte[] ComputeHash(byte[] content)
        {
            if (content == null)
            {
                return null;
            }

            // This hash and the one in ComputeFileHash must use the same algorithm, because
            // IsFileChanged compares one against the other.
            using (var sha256 = SHA256.Create())
            {
                return sha256.ComputeHash(content);
            }
        }

        private static byte[] ComputeFileHash(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return null;
            }

            using (var stream = File.OpenRead(filePath))
            using (var sha256 = SHA256.Create())
            {
                return sha256.ComputeHash(stream);
            }
        }
    }
}
