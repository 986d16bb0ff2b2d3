namespace Cyverex.ServiceManager.Common.Contracts
{
    /// <summary>
    /// File and folder access for the service; relative paths are resolved against the installation folder.
    /// </summary>
    public interface IFileSystemService
    {
        void CreateFolder(string path, bool grantAdminAccess);

        void GrantFullAccess(string path, string identity);

        string GetFullPath(string relativePath);

        IEnumerable<string> TryEnumFiles(string folderPath, string pattern);

        IEnumerable<string> EnumFiles(string folder, string pattern);

        void RemoveFile(string path);

        void RemoveFolder(string path);

        void CheckWriteAccess(string folder);

        string TryReadText(string filePath);

        Task<string> TryReadTextAsync(string filePath);

        bool IsFileExists(string path);

        Task<string> ReadAllTextAsync(string filePath);

        string ReadAllText(string filePath);

        void WriteText(string filePath, string content);

        string CreateUniqueFilePath(string path);

        long? TryGetFileSize(string path);

        long GetFileSize(string path);
    }
}
