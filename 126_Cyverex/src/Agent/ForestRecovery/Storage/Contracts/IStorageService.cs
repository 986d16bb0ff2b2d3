/*
 * Contract for backup storage work: gaining access to a BackupLocation, reading or creating
 * BackupSetMetadata, copying, uploading, downloading, querying local storage and deleting backups.
 * Each transfer method returns the metadata of the resulting backup set. The upload and download
 * methods take an IStorageClient, which CreateStorageClientAsync can build from a location.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Cyverex.Agent.Backup.Metadata;
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts.Models;
using Cyverex.ServiceManager.Storage.Management.Contracts;

namespace Cyverex.Agent.ForestRecovery.Storage.Contracts
{
    public interface IStorageService
    {
        Task<IEnumerable<string>> AccessStorageAsync(BackupLocation location, bool existingFile, IOperationContext context);

        Task<BackupSetMetadata> GetBackupMetaAsync(string filePath);

        Task<BackupSetMetadata> CopyBackupAsync(string sourcePath, string targetPath, IOperationContext context);

        /// <summary>
        /// Location-based overload of the copy; unlike the path-based one it also takes a
        /// cancellation token.
        /// </summary>
        Task<BackupSetMetadata> CopyBackupAsync(BackupLocation source, BackupLocation target, IOperationContext context, CancellationToken cancelToken);

        Task<BackupSetMetadata> UploadBackupAsync(string sourcePath, string targetPath, IStorageClient client, IOperationContext context, CancellationToken cancelToken);

        Task<BackupSetMetadata> DownloadBackupAsync(string sourcePath, string targetPath, IStorageClient client, IOperationContext context, CancellationToken cancelToken);

        Task<BackupSetMetadata> CreateBackupSetMetaAsync(BackupMetadata metadata, string filePath);

        Task<LocalStorageInfo> GetStorageInfoAsync(string storagePath, bool compress);

        Task<bool> DeleteBackupAsync(string filePath);

        /// <summary>
        /// Takes a storage path and an array of ids and returns a string array, so callers get
        /// per-call results rather than the single bool of DeleteBackupAsync.
        /// </summary>
        Task<string[]> DeleteBackupsAsync(string storagePath, string[] ids);

        Task<IStorageClient> CreateStorageClientAsync(BackupLocation location);

        /// <summary>
        /// The only synchronous member; it answers from the location alone.
        /// </summary>
        bool IsCloudStorage(BackupLocation location);
    }
}
