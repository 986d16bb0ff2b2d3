using System;
using System.Collections.Generic;
using System.ServiceModel;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManager
{
    /// <summary>
    /// The file API (the console's server-side open, save and folder dialogs): the files of the service's Reports,
    /// Data and Templates folders (FileApiStorage); administrators only, as the host's access check admits.
    /// </summary>
    internal partial class RulesService : IFileApi
    {
        private readonly FileApiStorage _fileStorage = new FileApiStorage();

        public List<FileApiDirectoryItemInfo> ListDirectories(string path, string searchPattern, int? top)
        {
            CheckAdministrator();
            return FileApiCall(() => _fileStorage.ListDirectories(path, searchPattern, top));
        }

        public List<FileApiFileItemInfo> ListFiles(string path, string searchPattern, int? top)
        {
            CheckAdministrator();
            return FileApiCall(() => _fileStorage.ListFiles(path, searchPattern, top));
        }

        public FileApiFileContentInfoResponse ReadFile(string path, long? chunkSize, long? offset)
        {
            CheckAdministrator();
            return FileApiCall(() => _fileStorage.ReadFile(path, chunkSize, offset));
        }

        public void WriteFile(FileApiFileContentInfo contentInfo)
        {
            CheckAdministrator();
            FileApiCall(() => { _fileStorage.WriteFile(contentInfo); return true; });
        }

        public void DeleteFile(string path)
        {
            CheckAdministrator();
            FileApiCall(() => { _fileStorage.DeleteFile(path); return true; });
        }

        public List<FileApiFileItemInfo> ListReports(string searchPattern)
        {
            return ListFiles("{Reports}", searchPattern, null);
        }

        public List<FileApiFileItemInfo> ListData(string searchPattern)
        {
            return ListFiles("{Data}", searchPattern, null);
        }

        public List<FileApiFileItemInfo> ListTemplates(string searchPattern)
        {
            return ListFiles("{Templates}", searchPattern, null);
        }

        public List<ExtSetVal> GetRoots()
        {
            CheckAdministrator();
            return _fileStorage.GetRoots();
        }

        /// <summary>A file error goes back to the console as the fault's message.</summary>
        private static T FileApiCall<T>(Func<T> call)
        {
            try
            {
                return call();
            }
            catch (Exception ex) when (ex is ArgumentException || ex is System.IO.IOException || ex is UnauthorizedAccessException || ex is FormatException)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "FileApi");
                throw new FaultException(ex.Message);
            }
        }
    }
}
