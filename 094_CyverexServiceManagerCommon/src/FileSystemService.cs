/*
 * Wraps file and folder operations behind IFileSystemService and logs changes through log4net. The
 * read, write, existence and enumeration helpers resolve relative paths with GetFullPath against
 * the folder of the executing assembly. The delete, size, write-check, unique-name and
 * folder-creation methods pass their path straight to System.IO, where a relative path follows the
 * process's current directory. CreateFolder and GrantFullAccess build Windows access rules and
 * apply them through the shared GrantFileAccess helper. The Try methods return null or an empty
 * sequence instead of throwing; the others let System.IO exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Security.Principal;
using Cyverex.ServiceManager.Common.Contracts;
using log4net;
using System.Reflection;
using Path = System.IO.Path;
using File = System.IO.File;
using System.Security.AccessControl;
using Directory = System.IO.Directory;
using System.IO.Compression;

namespace Cyverex.ServiceManager.Common
{
    public class FileSystemService : IFileSystemService
    {
        private readonly ILog logger;
        private readonly string installationRoot;

        public FileSystemService(ILog logger)
        {
            this.logger = logger;
            // Captured once at construction and used as the base for every relative path given to
            // GetFullPath.
            this.installationRoot = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// The folder is created only if it is absent; an existing folder is reused and, when
        /// grantAdminAccess is set, still gets the access rules added.
        /// </summary>
        public void CreateFolder(string path, bool grantAdminAccess)
        {
            if (Directory.Exists(path))
            {
                logger.Debug($"Folder already exists: {path}");
            }
            else
            {
                logger.Info($"Creating folder: {path}");
                Directory.CreateDirectory(path);
            }

            if (grantAdminAccess)
            {
                // Both rules give full control that is inherited by files (ObjectInherit) and
                // subfolders (ContainerInherit), one for the Windows account the process runs as
                // and one for the built-in Administrators group.
                FileSystemAccessRule ownerRule = new FileSystemAccessRule(
                    WindowsIdentity.GetCurrent().User, FileSystemRights.FullControl,
                        InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                        PropagationFlags.None, AccessControlType.Allow);

                FileSystemAccessRule adminRule = new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), FileSystemRights.FullControl,
                        InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                        PropagationFlags.None, AccessControlType.Allow);

                GrantFileAccess(path, ownerRule, adminRule);
            }
        }

        /// <summary>
        /// identity is passed as an account name string; the granted rule inherits to files and
        /// subfolders like those in CreateFolder.
        /// </summary>
        public void GrantFullAccess(string path, string identity)
        {
            FileSystemAccessRule ownerRule = new FileSystemAccessRule(
             identity, FileSystemRights.FullControl,
               InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
               PropagationFlags.None, AccessControlType.Allow);

            GrantFileAccess(path, ownerRule);
        }

        /// <summary>
        /// A fully qualified path is returned unchanged; otherwise it is joined to the assembly
        /// folder, so "logs\a.txt" with the assembly in C:\App becomes C:\App\logs\a.txt.
        /// </summary>
        public string GetFullPath(string relativePath)
        {
            if (Path.IsPathFullyQualified(relativePath))
                return relativePath;

            return Path.Combine(installationRoot, relativePath);
        }

        /// <summary>
        /// A missing folder and an exception from the EnumerateFiles call are both logged as
        /// warnings and give an empty sequence.
        /// </summary>
        public IEnumerable<string> TryEnumFiles(string folderPath, string pattern)
        {
            string fullFolderPath = GetFullPath(folderPath);
            if (!Directory.Exists(fullFolderPath))
            {
                logger.Warn($"Folder doesn't exist: {fullFolderPath}");
                return Array.Empty<string>();
            }

            try
            {
                return Directory.EnumerateFiles(fullFolderPath, pattern);
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to enum files. Path: " + fullFolderPath, ex);

                return Array.Empty<string>();
            }
        }

        public void RemoveFile(string path)
        {
            logger.Info($"Deleting file {path}");
            File.Delete(path);
        }

        public void RemoveFolder(string path)
        {
            logger.Info($"Deleting folder {path}");
            Directory.Delete(path, true);
        }

        public void CheckWriteAccess(string folder)
        {
            // Creates a randomly named file in the folder with DeleteOnClose, so it is removed
            // when disposed; missing write access surfaces as the exception from File.Create
            // rather than as a return value.
            using (File.Create(Path.Combine(folder, Guid.NewGuid().ToString()), 1024, FileOptions.DeleteOnClose))
            {
                logger.Info("Folder " + folder + " is accessible");
            }
        }

        /// <summary>
        /// Returns null both when the file is missing and when reading fails; the warning logs the
        /// path as passed, not the resolved one.
        /// </summary>
        public string TryReadText(string filePath)
        {
            try
            {
                string fullPath = GetFullPath(filePath);
                if (!File.Exists(fullPath))
                {
                    logger.Warn("File was not found. Path: " + filePath);
                    return null;
                }

                return File.ReadAllText(fullPath);
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to read file was not found. Path: " + filePath, ex);
                return null;
            }
        }

        /// <summary>
        /// Async twin of TryReadText with the same contract of null on a missing file or a failure.
        /// </summary>
        public async Task<string> TryReadTextAsync(string filePath)
        {
            try
            {
                string fullPath = GetFullPath(filePath);
                if (!File.Exists(fullPath))
                {
                    logger.Warn("File was not found. Path: " + filePath);
                    return null;
                }

                return await File.ReadAllTextAsync(fullPath);
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to read file was not found. Path: " + filePath, ex);
                return null;
            }
        }

        public bool IsFileExists(string path) => File.Exists(GetFullPath(path));

        /// <summary>
        /// Unlike the Try variants, these throw when the file is missing.
        /// </summary>
        public Task<string> ReadAllTextAsync(string filePath) => File.ReadAllTextAsync(GetFullPath(filePath), default);
        public string ReadAllText(string filePath) => File.ReadAllText(GetFullPath(filePath));

        public void WriteText(string filePath, string content) => File.WriteAllText(GetFullPath(filePath), content);

        /// <summary>
        /// Inserts " (n)" before the extension, starting at 2, until no file with that name exists:
        /// if report.txt and "report (2).txt" both exist, the result is "report (3).txt" in the
        /// same folder.
        /// </summary>
        public string CreateUniqueFilePath(string path)
        {
            if (!File.Exists(path))
                return path;

            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(path);
            string fileExt = Path.GetExtension(path);
            string pathDir = Path.GetDirectoryName(path);

            int c = 2;
            while (File.Exists(path))
            {
                path = Path.Combine(pathDir, $"{fileNameWithoutExtension} ({c})" + fileExt);
                c++;
            }

            return path;
        }

        /// <summary>
        /// Any exception, such as one for a missing file, yields null.
        /// </summary>
        public long? TryGetFileSize(string path)
        {
            try
            {
                return GetFileSize(path);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public long GetFileSize(string path)
        {
            // FileInfo.Length throws FileNotFoundException when the path does not exist.
            FileInfo fl = new FileInfo(path);
            return fl.Length;
        }

        /// <summary>
        /// Reads the folder's current ACL, adds each rule to it and writes it back, so existing
        /// entries stay alongside the new ones.
        /// </summary>
        private void GrantFileAccess(string path, params FileSystemAccessRule[] aces)
        {
            var dInfo = new DirectoryInfo(path);
            var dSecurity = dInfo.GetAccessControl();

            foreach (var ace in aces)
                dSecurity.AddAccessRule(ace);

            dInfo.SetAccessControl(dSecurity);
        }

        /// <summary>
        /// Unlike TryEnumFiles, this collects the names eagerly and throws if the folder is
        /// missing.
        /// </summary>
        public IEnumerable<string> EnumFiles(string folder, string pattern) =>  Directory.GetFiles(GetFullPath(folder), pattern); 
    }
}
