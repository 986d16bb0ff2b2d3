/*
 * Manages backup images and their sidecar metadata files across local folders, SMB shares and
 * cloud object storage (S3 and Azure). Every image "name.ext" is paired with "name.frmeta" in the
 * same directory, and copy, upload, download, delete and listing all derive one path from the
 * other by that rule. The public AccessStorageAsync takes the primary and alternate paths, stores
 * or opens share credentials, probes each path and returns the reachable ones;
 * CopyBackupInternalAsync uses the first of those as its source. CopyBackupAsync chooses upload,
 * download or local copy from the two locations and builds a storage client when either side is
 * cloud. GetStorageInfoAsync scans a storage root for metadata files, and DeleteBackupsAsync
 * relies on that scan to find backups by id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Amazon;
using Amazon.Runtime;
using Cyverex.Agent.Backup.Metadata;
using Cyverex.Agent.Contracts;
using Cyverex.Agent.ForestRecovery.Client;
using Cyverex.Agent.ForestRecovery.Client.Contracts;
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Common.Contracts.Native;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts.Extensions;
using Cyverex.Agent.ForestRecovery.Contracts.Models;
using Cyverex.Agent.ForestRecovery.Core.Contracts;
using Cyverex.Agent.ForestRecovery.Resources;
using Cyverex.Agent.ForestRecovery.Storage.Contracts;
using Cyverex.ServiceManager.Cloud.AWS;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Compression;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using Cyverex.ServiceManager.Storage.Management.Contracts;
using log4net;
using MoreLinq;
using Polly;
using IStorageService = Cyverex.Agent.ForestRecovery.Storage.Contracts.IStorageService;
using BackupComponent = Cyverex.Agent.ForestRecovery.Contracts.Models.BackupComponent;

namespace Cyverex.Agent.ForestRecovery.Storage
{
	public class StorageService : IStorageService
	{
		/// <summary>
		/// Suffix of the metadata file that sits beside each image. For example, "D:\b\x.vhdx"
		/// pairs with "D:\b\x.frmeta"; every path derivation in the class depends on this naming.
		/// </summary>
		private const string metaExtension = ".frmeta";

		private readonly ILog log;

		private readonly IAgentConfiguration agentconfig;

		private readonly IFileSerializer serializer;

		private readonly IFileCopy fileCopy;

		private readonly ICredentialService credentialService;

		private readonly IKernel32Api kernel32Api;

		private readonly IWNetService wNetService;

		private readonly ISystemEnvironment systemEnvironment;

		private readonly IServiceEndpoints serviceEndpoints;

		private readonly IFactory<IStorageClient> storageClientFactory;

		private readonly IHostService hostService;

		private readonly IJsonSerializer jsonSerializer;

		private readonly ICompressionService compressionService;

		public StorageService(
			ILog log, 
			ICredentialService credentialService,
			IFileCopy fileCopy,
			IAgentConfiguration agentconfig,
			IKernel32Api kernel32Api,
			IWNetService wNetService,
			IFileSerializer serializer,
			ISystemEnvironment systemEnvironment,
			IServiceEndpoints serviceEndpoints,
			IFactory<IStorageClient> storageClientFactory,
			IHostService hostService,
			IJsonSerializer jsonSerializer,
			ICompressionService compressionService)
		{
			this.log = log;
			this.agentconfig = agentconfig;
			this.serializer = serializer;
			this.credentialService = credentialService;
			this.fileCopy = fileCopy;
			this.kernel32Api = kernel32Api;
			this.wNetService = wNetService;
			this.systemEnvironment = systemEnvironment;
			this.serviceEndpoints = serviceEndpoints;
			this.storageClientFactory = storageClientFactory;
			this.hostService = hostService;
			this.jsonSerializer = jsonSerializer;
			this.compressionService = compressionService;
		}

		/// <summary>
		/// Cloud locations are probed through a storage client built from the location's type. All
		/// other locations go through the credential and SMB path, which also resolves endpoints
		/// and expands environment variables.
		/// </summary>
		public async Task<IEnumerable<string>> AccessStorageAsync(BackupLocation location, bool existingFile, IOperationContext context)
		{
			if (IsCloudStorage(location))
			{
				var path = location.path;
				var client = await CreateStorageClientAsync(location);
				return await AccessCloudStorageAsync(path, client, location.alternatePath, existingFile, context);
			}
			
			return await AccessStorageAsync(location.path, location.account, location.key, location.alternatePath, existingFile, context);
		}

		/// <summary>
		/// Probes the primary path and then each alternate path, and returns every one that answers
		/// rather than only the first. With existingFile the file itself must exist; otherwise a
		/// size query on the parent directory serves as the reachability probe. The last exception
		/// is rethrown only when nothing was reachable. If probes simply report the file as absent,
		/// with no exception, the result is an empty set.
		/// </summary>
		private async Task<IEnumerable<string>> AccessCloudStorageAsync(string filePath, IStorageClient client, string[] altPath, bool existingFile, IOperationContext context)
		{
			var pathsToTry = new List<string> { filePath };

			if (altPath != null && altPath.Any())
			{
				pathsToTry.AddRange(altPath);
			}

			Exception lastError = null;
			// Swallows and records the exception so that one unreachable path does not stop the
			// loop from trying the remaining alternates.
			async Task<bool> CheckExistenceAsync(string path)
			{
				try
				{
					if (existingFile)
					{
						return await client.FileExistsAsync(path);
					}

					await client.GetSizeAsync(path.PathGetDirectoryName());
					return true;
				}
				catch (Exception e)
				{
					log.Warn("Storage access check failed: " + path + " Error: " + e.Message);
					lastError = e;
				}

				return false;
			}

			// A HashSet collapses duplicates when an alternate path repeats the primary path.
			var accessed = new HashSet<string>();
			foreach (var path in pathsToTry)
			{
				context?.ThrowIfCancelled();

				if (await CheckExistenceAsync(path))
				{
					accessed.Add(path);
				}
			}

			if (!accessed.Any() && lastError != null)
			{
				throw lastError;
			}

			return accessed;
		}

		/// <summary>
		/// Works like the cloud variant, but the paths first pass through endpoint resolution and
		/// environment-variable expansion. The expanded form is what gets probed and returned. For
		/// example, "%BACKUP%\x.vhdx" is returned with the variable already substituted.
		/// </summary>
		private async Task<IEnumerable<string>> AccessStorageAsync(string filePath, string account, string password, string[] altPath, bool existingFile, IOperationContext context)
		{
			var pathsToTry = new List<string> { filePath };

			if (altPath != null && altPath.Any())
			{
				pathsToTry.AddRange(altPath);
			}

			Exception lastError = null;

			async Task<bool> CheckExistenceAsync(string path)
			{
				AccessCheckResult accessCheck = null;
				try
				{
					accessCheck = await AccessStorageAsync(path, account, password, context);
					// A failed check with no exception attached leaves lastError unchanged. That
					// failure therefore yields an empty result rather than a throw, unless another
					// path recorded an error.
					if (!accessCheck.Succeeded && accessCheck.Error != null)
					{
						lastError = accessCheck.Error;
					}

					return accessCheck.Succeeded;
				}
				catch (Exception e)
				{
					log.Warn("Storage access check failed: " + path + " Error: " + e.Message);
					lastError = e;
				}

				return false;
			}

			var accessed = new HashSet<string>();
			foreach (var path in await serviceEndpoints.ResolveUrisAsync(pathsToTry))
			{
				context?.ThrowIfCancelled();

				var expandedPath = Environment.ExpandEnvironmentVariables(path);
				if (await CheckExistenceAsync(expandedPath))
				{
					accessed.Add(expandedPath);
				}
			}

			if (!accessed.Any() && lastError != null)
			{
				throw lastError;
			}

			return accessed;
		}

		/// <summary>
		/// Probes one path. Anything that is not an absolute UNC URI, such as a local drive or
		/// relative path, gets its directory created and checked directly. For a UNC share the
		/// sequence is: replace the stored credential for the host, fall back to a direct network
		/// connection if the credential store fails, retry the access check while the server
		/// refuses the request, and reconnect once on an access or IO error.
		/// </summary>
		private async Task<AccessCheckResult> AccessStorageAsync(string filePath, string account, string password, IOperationContext context)
		{
			log.Info("Accessing backup path " + filePath + ". Account: " + account);

			filePath = Environment.ExpandEnvironmentVariables(filePath);
			var directoryPath = Path.GetDirectoryName(filePath);
			if (!Uri.TryCreate(directoryPath, UriKind.Absolute, out var uri) || !uri.IsUnc)
			{
				if (!Directory.Exists(directoryPath))
				{
					Directory.CreateDirectory(directoryPath);
				}

				return CheckAccess(directoryPath);
			}

			// UNC access needs an account. Without one, a failed result carrying an
			// ArgumentException is returned before any credential or connection is touched.
			if (string.IsNullOrEmpty(account))
			{
				return new AccessCheckResult { Error = new ArgumentException(), Succeeded = false, ErrorCode = 0 };
			}

			// The credential target is the share host. When the first path segment matches the
			// host ignoring case, that segment's spelling is used instead. For
			// "\\Server01\share\dir" the target becomes "Server01", as written in the path, rather
			// than the Uri's normalized host form.
			var root = uri.Host;
			var parts = directoryPath.Split(@"\", StringSplitOptions.RemoveEmptyEntries);
			var firstDir = parts.FirstOrDefault();
			if (!string.IsNullOrEmpty(firstDir))
			{
				if (firstDir.Equals(root, StringComparison.OrdinalIgnoreCase))
				{
					root = firstDir;
				}
			}

			try
			{
				// Any credential already stored for the host is removed before the new one is
				// written, so the stored credential is always the account and password passed in.
				var credential = await credentialService.GetCredentialAsync(root);
				if (credential != null)
				{
					await credentialService.RemoveCredentialAsync(root);
				}

				credential = await credentialService.SetCredentialAsync(root, account, password);

				// Reads the credential back only so its type can be logged. This extra round trip
				// happens only when debug logging is enabled.
				if (log.IsDebugEnabled)
				{
					credential = await credentialService.GetCredentialAsync(root);
					log.Info($"Saved credentials Root: {root}. Account: {account} Type:{credential.CredentialType}");
				}
			}
			catch (Exception e)
			{
				log.Error("Failed to use Credential Manager", e);

				log.Info("Trying to connect to " + directoryPath);
				// Connections already open to the same host are dropped first, presumably so the
				// new account can be used for the mapping.
				CancelSmbConnections(uri.Host);
				wNetService.AddConnection(directoryPath, account, password);
			}

			// The access check is retried while its code is 71, or the same Win32 code in HRESULT
			// form (0x80070047). CheckAccess reports the native code when it finds a
			// Win32Exception and an HResult when it finds an IOException, so both forms must
			// match. The wait before retry n is 2^n seconds: 2, 4, 8 and so on up to 16384 seconds
			// on the 14th retry. That allows up to 15 attempts and about 32766 seconds of waiting
			// in total.
			var result = Policy.HandleResult<AccessCheckResult>(b =>
					b.ErrorCode == 71 || // ERROR_REQ_NOT_ACCEP
					b.ErrorCode == unchecked((int)0x80070047))
				.WaitAndRetry(
					14, // _maxRetries
					attempt =>
					{
						var seconds = Math.Pow(2, attempt);
						return TimeSpan.FromSeconds(seconds);
					}, 
					(delegateResult, span) =>
					{
						log.Info($"Retrying SMB limit {span}");
					})
				.Execute(() =>
				{
					// Cancellation is checked before every attempt, so a cancelled operation stops
					// the retry loop. The resulting exception propagates to the caller.
					context?.ThrowIfCancelled();
					return CheckAccess(directoryPath);
				});

			if (!result.Succeeded)
			{
				// Only access-denied and IO failures trigger a fresh connection. A Win32Exception
				// from that reconnect is logged and swallowed, and the returned result is the one
				// from the retry loop.
				if (result.Error is UnauthorizedAccessException ||
				    result.Error is IOException)
				{
					CancelSmbConnections(uri.Host);
					try
					{
						wNetService.AddConnection(directoryPath, account, password);
					}
					catch (Win32Exception e)
					{
						log.Error("Failed to connect to network share " + filePath, e);
					}
				}
			}

			if (!Directory.Exists(directoryPath))
			{
				Directory.CreateDirectory(directoryPath);
			}

			return result;
		}

		/// <summary>
		/// Accepts either the image path or the metadata path. Any other extension is replaced, so
		/// "x.vhdx" becomes "x.frmeta". The metadata is loaded synchronously and wrapped in a
		/// completed task, and a missing metadata file throws FileNotFoundException.
		/// </summary>
		public Task<BackupSetMetadata> GetBackupMetaAsync(string filePath)
		{
			if (Path.GetExtension(filePath) != metaExtension)
			{
				filePath = Path.ChangeExtension(filePath, metaExtension);
			}

			if (!File.Exists(filePath))
			{
				throw new FileNotFoundException(string.Format(Errors.BackupMetaNotFound, filePath));
			}

			var meta = new BackupSetMetadata();
			serializer.Load(filePath, ref meta, false);

			return Task.FromResult(meta);
		}

		/// <summary>
		/// Uses File.GetAttributes as a cheap existence and permission probe. On failure it records
		/// the code in priority order: the native code of a nested Win32Exception, then the HResult
		/// of a nested IOException, then the HResult of the exception itself.
		/// </summary>
		private AccessCheckResult CheckAccess(string path)
		{
			var result = new AccessCheckResult { Error = null, Succeeded = true, ErrorCode = 0 };
			try
			{
				log.Info("Checking file path access: " + path);
				File.GetAttributes(path);
			}
			catch (Exception e)
			{
				var innerException = e.FindInnerException<Win32Exception>();
				if (innerException != null)
				{
					result.ErrorCode = innerException.NativeErrorCode;
				}
				else
				{
					var ioException = e.FindInnerException<IOException>();
					result.ErrorCode = ioException != null ? ioException.HResult : e.HResult;
				}

				log.Warn($"File path access check failed. Path: {path} Code: {result.ErrorCode}", e);
				result.Succeeded = false;
				result.Error = e;
			}

			return result;
		}

		/// <summary>
		/// Cancels every open SMB connection whose remote name parses as a URI with a host equal to
		/// targetHost, ignoring case. Names that do not parse are skipped. A failed cancel is
		/// logged, and the loop moves on to the remaining connections.
		/// </summary>
		private void CancelSmbConnections(string targetHost)
		{
			var connections = wNetService.GetSmbConnections();
			foreach (var con in connections)
			{
				if (Uri.TryCreate(con.RemoteName, UriKind.Absolute, out var uri) &&
				    uri.Host.Equals(targetHost, StringComparison.OrdinalIgnoreCase))
				{
					try
					{
						log.Info("Trying to delete SMB connection: " + con.RemoteName);
						wNetService.CancelConnection(con.RemoteName);
					}
					catch (Exception e)
					{
						log.Error("Delete SMB connection failed. ", e);
					}
				}
			}
		}

		/// <summary>
		/// Streams the image to the target first and then its sibling metadata file into the
		/// target's directory. The returned metadata points at the target path. That change exists
		/// only in the returned object, because the uploaded metadata file is a byte copy of the
		/// local one.
		/// </summary>
		public async Task<BackupSetMetadata> UploadBackupAsync(string sourcePath, string targetPath, IStorageClient client, IOperationContext context, CancellationToken cancelToken)
		{
			log.Info("Copying backup. Source: " + sourcePath + " Target: " + targetPath);

			var expandedSourcePath = Environment.ExpandEnvironmentVariables(sourcePath);
			using var srcStream = File.OpenRead(expandedSourcePath);
			await client.CopyStreamAsync(srcStream, targetPath, cancelToken);

			var dir = expandedSourcePath.PathGetDirectoryName();
			var filename = Path.GetFileNameWithoutExtension(expandedSourcePath);
			var metadataPath = dir.PathCombine(filename) + metaExtension;
			using (var stream = File.OpenRead(metadataPath))
			{
				var metaTargetPath = targetPath.PathGetDirectoryName().PathCombine(filename) + metaExtension;
				await client.CopyStreamAsync(stream, metaTargetPath, cancelToken);

				var meta = new BackupSetMetadata();
				serializer.Load(metadataPath, ref meta, false);
				meta.location = targetPath;

				return meta;
			}
		}

		/// <summary>
		/// Downloads an image and its metadata into the target directory, unless a local copy
		/// already matches the recorded size. The target directory is created and its free space is
		/// checked against the remote file size before any bytes are written. The image is
		/// downloaded first, then the metadata, and the loaded metadata is returned pointing at the
		/// local image. Unlike most other methods here, context is used without a null check.
		/// </summary>
		public async Task<BackupSetMetadata> DownloadBackupAsync(string sourcePath, string targetFilePath, IStorageClient client, IOperationContext context, CancellationToken cancelToken)
		{
			log.Info("Copying backup. Source: " + sourcePath + " Target: " + targetFilePath);

			targetFilePath = Environment.ExpandEnvironmentVariables(targetFilePath);
			var targetDir = targetFilePath.PathGetDirectoryName();
			// The metadata name comes from the source file name, while the image keeps the
			// caller's target name. If the two names differ, the local metadata is not named after
			// the local image.
			var filename = Path.GetFileNameWithoutExtension(sourcePath);
			var metadataPath = targetDir.PathCombine(filename) + metaExtension;

			if (GetExistingLocalBackup(targetFilePath, metadataPath, out var existingBackupMeta))
			{
				context.Report(string.Format(Messages.Action_BackupFileAlreadyExists, filename, targetDir), Severity.Warning);
				return existingBackupMeta;
			}

			Directory.CreateDirectory(targetDir);

			var fileSize = await client.GetFileSizeAsync(sourcePath);
			CheckFreeSpace(targetDir, fileSize);

			log.Debug($"Download from {sourcePath} to {targetFilePath}");
			using (var stream = File.Create(targetFilePath))
			{
				await client.DownloadFileAsync(sourcePath, stream, cancelToken);
			}

			using (var stream = File.Create(metadataPath))
			{
				var srcMetadataPath = sourcePath.PathGetDirectoryName().PathCombine(filename) + metaExtension;
				log.Debug($"Download from {srcMetadataPath} to {metadataPath}");
				await client.DownloadFileAsync(srcMetadataPath, stream, cancelToken);
			}

			var meta = new BackupSetMetadata();
			serializer.Load(metadataPath, ref meta, false);
			meta.location = targetFilePath;

			context.Report(string.Format(Messages.Action_BackupFileDownloaded, filename, targetDir), Severity.Warning);

			return meta;
		}

		/// <summary>
		/// Throws ERROR_DISK_FULL when the file would not fit. For example, a 10 GB image against 8
		/// GB free fails before the download starts. If the disk query fails, freeSpace keeps
		/// whatever default LocalStorageInfo gives it.
		/// </summary>
		private void CheckFreeSpace(string targetPath, long fileSize)
		{
			var targetStorageInfo = new LocalStorageInfo();

			GetSize(targetPath, targetStorageInfo);

			if (fileSize > targetStorageInfo.freeSpace)
			{
				throw new Win32Exception(112); // ERROR_DISK_FULL
			}
		}

		/// <summary>
		/// A local backup counts as present only when its metadata loads and the image length
		/// equals the recorded size. A missing image throws inside FileInfo.Length and is caught.
		/// Any failure returns false with a null out value, so the caller copies again.
		/// </summary>
		private bool GetExistingLocalBackup(string targetFilePath, string targetMetaPath, out BackupSetMetadata existingBackupMeta)
		{
			if (File.Exists(targetMetaPath))
			{
				try
				{
					existingBackupMeta = new BackupSetMetadata();
					serializer.Load(targetMetaPath, ref existingBackupMeta, false);
					var actualSize = new FileInfo(targetFilePath).Length;
					if (actualSize == existingBackupMeta.size)
					{
						existingBackupMeta.location = targetFilePath;
						log.Info($"Found Backup file {targetFilePath}. Size: {existingBackupMeta.size}");
						return true;
					}
				}
				catch (Exception e)
				{
					log.Warn("Failed to open the existing backup file.", e);
				}
			}

			existingBackupMeta = null;
			return false;
		}

		/// <summary>
		/// Local or share-to-share copy. The metadata is read from beside the source and written
		/// beside the target. A target that already holds a matching backup is reused. When source
		/// and target are the same path, ignoring case, nothing is copied or saved and the source
		/// metadata is returned.
		/// </summary>
		public Task<BackupSetMetadata> CopyBackupAsync(string sourcePath, string targetPath, IOperationContext context)
		{
			log.Info("Copying backup. Source: " + sourcePath + " Target: " + targetPath);

			sourcePath = Environment.ExpandEnvironmentVariables(sourcePath);
			var expandedTargetPath = Environment.ExpandEnvironmentVariables(targetPath);

			var filename = Path.GetFileNameWithoutExtension(sourcePath);
			var metadataPath = sourcePath.PathGetDirectoryName().PathCombine(filename) + metaExtension;
			var metaTargetPath = expandedTargetPath.PathGetDirectoryName().PathCombine(filename) + metaExtension;

			if (GetExistingLocalBackup(expandedTargetPath, metaTargetPath, out var existingBackupMeta))
			{
				context.Report(string.Format(Messages.Action_BackupFileAlreadyExists, filename, targetPath), Severity.Warning);
				return Task.FromResult(existingBackupMeta);
			}

			var meta = new BackupSetMetadata();
			serializer.Load(metadataPath, ref meta, false);
			// Source metadata without a recorded location is treated as a missing backup.
			if (string.IsNullOrEmpty(meta.location))
			{
				throw new FileNotFoundException();
			}

			if (!string.Equals(sourcePath, expandedTargetPath, StringComparison.OrdinalIgnoreCase))
			{
				// Environment.TickCount is in milliseconds, so the logged duration is the copy
				// time in milliseconds.
				var tickCount = Environment.TickCount;
				log.Info("Copying " + sourcePath + " to " + expandedTargetPath);
				fileCopy.CopyEx(sourcePath, expandedTargetPath, context, false);
				tickCount = Environment.TickCount - tickCount;
				log.Info($"Copying completed: {tickCount}");

				// The stored location is the caller's unexpanded target path, so environment
				// variables in it are kept in the saved metadata.
				meta.location = targetPath;
				serializer.Save(meta, metaTargetPath, false);
			}

			return Task.FromResult(meta);
		}

		/// <summary>
		/// The target is checked first. If both sides are cloud locations, the upload path is taken
		/// with the target's client, and the source path is read as a local file.
		/// </summary>
		public async Task<BackupSetMetadata> CopyBackupAsync(BackupLocation source, BackupLocation target, IOperationContext context, CancellationToken cancelToken)
		{
			if (IsCloudStorage(target))
			{
				var sourcePath = source.path;
				var targetPath = target.path;
				var client = await CreateStorageClientAsync(target);
				return await UploadBackupAsync(sourcePath, targetPath, client, context, cancelToken);
			}

			if (IsCloudStorage(source))
			{
				var sourcePath = source.path;
				var targetPath = target.path;
				var client = await CreateStorageClientAsync(source);
				return await DownloadBackupAsync(sourcePath, targetPath, client, context, cancelToken);
			}

			return await CopyBackupInternalAsync(source, target, context);
		}

		/// <summary>
		/// Copies from the first source endpoint that passed the access check, trying the primary
		/// path before the alternates.
		/// </summary>
		private async Task<BackupSetMetadata> CopyBackupInternalAsync(BackupLocation source, BackupLocation target, IOperationContext context)
		{
			var accessibleEndpoints = await AccessStorageAsync(source.path, source.account, source.key, source.alternatePath, true, context);

			var meta = await CopyBackupAsync(accessibleEndpoints.FirstOrDefault(), target.path, context);

			return meta;
		}

		/// <summary>
		/// Builds metadata for a finished image and saves it beside the image. Each call gets a new
		/// GUID id. The size is the image's current length, so the image must already exist. The
		/// completion time is the current UTC time, and a component's size is the sum of its file
		/// sizes.
		/// </summary>
		public Task<BackupSetMetadata> CreateBackupSetMetaAsync(BackupMetadata metadata, string filePath)
		{
			log.Info("Creating backup metadata. Image: " + filePath);

			filePath = Environment.ExpandEnvironmentVariables(filePath);
			var meta = new BackupSetMetadata
			{
				id = Guid.NewGuid().ToString(),
				agentId = agentconfig.Id,
				backupDateTime = metadata.DateTime,
				completionDateTime = DateTime.UtcNow,
				hostName = agentconfig.HostName,
				osVersion = metadata.OSVersion?.ToString(),
				agentVersion = agentconfig.AgentVersion,
				components = metadata.Components?.Select(b => new BackupComponent
				{
					name = b.Name,
					size = b?.Files.Sum(f => (long)f.Size),
					locations = b.Locations?.ToArray()
				}).ToArray(),
				location = filePath,
				size = new FileInfo(filePath).Length,
				type = BackupType.Full,
				hostInfo = metadata.MachineInfo?.ConvertMachineInfo(),
				isEncrypted = metadata.IsEncrypted,
				passphraseHash = metadata.PassPhraseHash
			};

			// Host details from the system environment are used only when the backup metadata
			// carried no machine information.
			if (meta.hostInfo == null)
			{
				meta.hostInfo = new HostInfo
				{
					hostName = systemEnvironment.HostName,
					systemId = systemEnvironment.SystemId,
					osVersion = systemEnvironment.OsVersion
				};
			}

			if (metadata.ForestControllers != null)
			{
				// Null controller entries are dropped before conversion. When the list is null,
				// controllers stays unset.
				meta.controllers = metadata.ForestControllers
					.Where(b => b != null)
					.Select(dc => dc.ConvertMachineInfo())
					.ToArray();
			}

			var metaFilename = Path.GetFileNameWithoutExtension(filePath);
			var dir = filePath.PathGetDirectoryName();
			var metadataPath = dir.PathCombine(metaFilename) + metaExtension;

			serializer.Save(meta, metadataPath, false);

			log.Info("Backup metadata created: " + metadataPath);

			return Task.FromResult(meta);
		}

		/// <summary>
		/// Reports disk capacity and free space for a storage path, along with the backups found
		/// there. A bare drive such as "D:" becomes "D:\", because "D:" alone means the current
		/// directory on that drive. A missing directory still returns disk figures, taken from its
		/// root.
		/// </summary>
		public async Task<LocalStorageInfo> GetStorageInfoAsync(string storagePath, bool compress)
		{
			log.Info("Retrieving storage info: " + storagePath);

			if (storagePath.EndsWith(":"))
			{
				storagePath += @"\";
			}

			var expandedPath = Environment.ExpandEnvironmentVariables(storagePath);
			var result = new LocalStorageInfo { location = expandedPath };
			// Runs before the existence check so the figures are filled in when the path exists.
			// If the directory is missing, the call on the root overwrites them whenever that
			// query succeeds.
			GetSize(expandedPath, result);

			if (!Directory.Exists(expandedPath))
			{
				GetSize(Path.GetPathRoot(expandedPath), result);

				log.Warn("Local storage is not available: " + expandedPath);
				return result;
			}
			
			try
			{
				var backupSets = new List<BackupSetMetadata>();
				var subFolders = Directory.EnumerateDirectories(expandedPath, "*", SearchOption.TopDirectoryOnly);
				try
				{
					// The root itself is scanned only when it has no subfolders. Otherwise only
					// the top-level subfolders are scanned, and metadata files sitting directly in
					// the root are not listed.
					if (!subFolders.Any())
					{
						backupSets.AddRange(GetFolderBackups(expandedPath));
					}

					foreach (var subFolder in subFolders)
					{
						backupSets.AddRange(GetFolderBackups(subFolder));
					}
				}
				catch (Exception e)
				{
					log.Warn("Failed to enum backups. Path: " + expandedPath, e);
				}

				// Backups with no recorded size count as zero toward used space.
				result.usedSpace = backupSets.Sum(b => b.size.GetValueOrDefault());
				result.backupSets = backupSets.ToArray();

				// With compress set, the list is sent only as compressed JSON and backupSets is
				// cleared. Callers that need the array, such as DeleteBackupsAsync, pass false.
				if (compress)
				{
					var metadataJsonString = jsonSerializer.Serialize(result.backupSets, false);
					log.Debug($"BackupSets Metadata length={metadataJsonString.Length}");

					result.compressedMetadata = await compressionService.CompressAsync(metadataJsonString);
					log.Debug($"Compressed BackupSet Metadata size={result.compressedMetadata.Length}");

					result.backupSets = null;
				}
			}
			catch (Exception e)
			{
				log.Warn("Failed to enum backups. Path: " + expandedPath, e);
			}

			return result;
		}
		
		/// <summary>
		/// Deletes the metadata file before the image. The result is true only when the image
		/// existed and was deleted. A missing image returns false, and any exception is logged and
		/// also returns false.
		/// </summary>
		public Task<bool> DeleteBackupAsync(string filePath)
		{
			log.Info("Deleting backup " + filePath);
			filePath = Environment.ExpandEnvironmentVariables(filePath);

			var result = false;
			try
			{
				if (File.Exists(filePath))
				{
					var filename = Path.GetFileNameWithoutExtension(filePath);
					var metadataPath = filePath.PathGetDirectoryName().PathCombine(filename) + metaExtension;
					if (File.Exists(metadataPath))
					{
						File.Delete(metadataPath);
						log.Info("Backup meta " + metadataPath + " deleted");
					}

					File.Delete(filePath);
					log.Info("Backup stream " + filePath + " deleted");
					result = true;
				}
			}
			catch (Exception e)
			{
				log.Warn("Failed to delete backup " + filePath, e);
			}

			return Task.FromResult(result);
		}

		/// <summary>
		/// Deletes the listed backups under a storage path and returns the ids that were actually
		/// removed. The ids are compared as GUIDs, so differences in case or braces still match.
		/// Ids that are not GUIDs are dropped. For example, ids "abc" and one valid GUID select at
		/// most one backup.
		/// </summary>
		public async Task<string[]> DeleteBackupsAsync(string storagePath, string[] ids)
		{
			log.Info($"Deleting backups. Path: {storagePath} Count: {ids?.Length}");

			var deleted = new List<string>();
			var storageInfo = await GetStorageInfoAsync(storagePath, false);
			if (storageInfo?.backupSets != null && storageInfo.backupSets.Any())
			{
				// This query is lazy, so it is parsed again for every backup tested in the filter
				// below.
				var parsed = ids.Select(b =>
					{
						Guid.TryParse(b, out var id);
						return id;
					})
					.Where(b => b != Guid.Empty);

				var toDelete = storageInfo?.backupSets
					.Where(b =>
						Guid.TryParse(b.id, out var id) &&
						parsed.Contains(id));

				foreach (var backup in toDelete)
				{
					if (await DeleteBackupAsync(backup.location))
					{
						deleted.Add(backup.id);
					}
				}
			}

			return deleted.ToArray();
		}

		/// <summary>
		/// Fills capacity and free space from the disk query. If the query returns false, info is
		/// left unchanged, and an exception is only logged.
		/// </summary>
		private void GetSize(string storagePath, LocalStorageInfo info)
		{
			try
			{
				if (kernel32Api.GetDiskFreeSpaceEx(storagePath, out _, out var total, out var free))
				{
					info.capacity = total;
					info.freeSpace = free;
				}
			}
			catch (Exception e)
			{
				log.Warn("Failed to retrieve storage size. Path:" + storagePath + " Error: " + e.Message);
			}
		}

		/// <summary>
		/// Lists the backups in one folder, one level deep, from their metadata files. Each image
		/// is expected beside its metadata with the same name, so "x.frmeta" looks for "x.vhdx".
		/// Entries without an image are skipped. A broken metadata file is logged and skipped
		/// without stopping the scan.
		/// </summary>
		private IEnumerable<BackupSetMetadata> GetFolderBackups(string folder)
		{
			var backupSets = new List<BackupSetMetadata>();
			log.Info("Processing folder: " + folder);
			try
			{
				foreach (var metadataFilePath in Directory.EnumerateFiles(folder, "*" + metaExtension, SearchOption.TopDirectoryOnly))
				{
					try
					{
						var metadata = new BackupSetMetadata();
						serializer.Load(metadataFilePath, ref metadata, false);

						var imageFile = Path.ChangeExtension(metadataFilePath, "vhdx");
						if (!File.Exists(imageFile))
						{
							log.Warn($"Missing vhdx. Original location: {metadata?.location} New Location: {imageFile}");
							continue;
						}

						log.Info($"Found backup image {imageFile}");

						// When the folder has been moved, the recorded location no longer matches.
						// It is rewritten to the image's actual path and saved, so later reads
						// find the file without another correction.
						if (string.IsNullOrEmpty(metadata?.location) || 
						    string.Compare(metadata.location, imageFile, StringComparison.OrdinalIgnoreCase) != 0)
						{
							log.Warn($"Updating vhdx location. Original location: {metadata?.location} New Location: {imageFile}");

							metadata.location = imageFile;
							serializer.Save(metadata, metadataFilePath, false);
						}

						backupSets.Add(metadata);
					}
					catch (Exception e)
					{
						log.Warn("Failed to get backup info. Path: " + metadataFilePath, e);
					}
				}
			}
			catch (Exception e)
			{
				log.Warn("Failed to enum backups. Path: " + folder, e);
			}

			return backupSets;
		}

		/// <summary>
		/// The location type decides the client. S3 wins even when useRestApi is set. useRestApi,
		/// or the AzureRest type, gives the Azure REST client, and anything that is not cloud gets
		/// an SMB client. For S3, explicit credentials are used only when both account and key are
		/// non-empty; otherwise the connection is given null credentials.
		/// </summary>
		public async Task<IStorageClient> CreateStorageClientAsync(BackupLocation location)
		{
			if (location.storageClientType == storageClientType.AwsS3)
			{
				var connection = !string.IsNullOrEmpty(location.account) && !string.IsNullOrEmpty(location.key)
					? new AwsConnection(location.account, location.key)
					: new AwsConnection((AWSCredentials)null);

				var region = await GetStorageRegionAsync(connection, location.path);
				var regionConnection = new AwsRegionalConnection(connection, region);

				return storageClientFactory.CreateInstance(storageClientType.AwsS3.ToString(), new AwsShareParameters
				{
					Connection = regionConnection,
					AccessKey = location.account,
					Secret = location.key
				});
			}
			
			if (location.storageClientType == storageClientType.AzureRest || location.useRestApi)
			{
				return storageClientFactory.CreateInstance(storageClientType.AzureRest.ToString(), location.account, location.key);
			}

			if (location.storageClientType == storageClientType.AzureSas || location.useRestApi)
			{
				return storageClientFactory.CreateInstance(storageClientType.AzureSas.ToString(), location.account, location.key);
			}

			return storageClientFactory.CreateInstance(storageClientType.Smb.ToString(), location.account, location.key);
		}

		/// <summary>
		/// The bucket's region is resolved in a fixed order. First the bucket is queried from the
		/// region of the VM this host runs on, if known. Next it is queried with the default client
		/// configuration. Finally us-east-1 is used. A lookup that fails returns null, which moves
		/// on to the next step.
		/// </summary>
		private async Task<string> GetStorageRegionAsync(AwsConnection connection, string path)
		{
			var s3Uri = new Amazon.S3.Util.AmazonS3Uri(path);
			
			var vm = await hostService.GetVmInfoAsync();

			// Check in AWS EC2 region
			var region = string.IsNullOrEmpty(vm?.region) ? null : await TryGetRegionAsync(connection, s3Uri.Bucket, vm.region);

			// Check in default config region
			region ??= await TryGetRegionAsync(connection, s3Uri.Bucket, null);

			// Check in US_East_1 region
			region ??= RegionEndpoint.USEast1.SystemName;

			log.Info("S3 storage region to use: " + region);
			return region;
		}

		/// <summary>
		/// A bucket in us-east-1 reports an empty location constraint to a bucket location query,
		/// so an empty value is mapped to us-east-1. Any exception returns null, so the caller can
		/// try the next source.
		/// </summary>
		private async Task<string> TryGetRegionAsync(AwsConnection connection, string bucket, string region)
		{
			try
			{
				log.Info("Try getting S3 storage region through " + region);
				var s3Client = connection.CreateS3Client(region == null ? null : RegionEndpoint.GetBySystemName(region));
				var locationResponse = await s3Client.GetBucketLocationAsync(bucket);

				// Ref: https://docs.aws.amazon.com/AmazonS3/latest/userguide/Bucket-find-bucket-location.html
				return !string.IsNullOrEmpty(locationResponse.Location?.Value) 
					? locationResponse.Location?.Value 
					: RegionEndpoint.USEast1.SystemName;
			}
			catch (Exception e)
			{
				log.Warn("Failed getting S3 storage region", e);
				return null;
			}
		}

		/// <summary>
		/// A location counts as cloud storage when its type is S3, Azure REST or Azure SAS, or when
		/// useRestApi is set, whatever its type.
		/// </summary>
		public bool IsCloudStorage(BackupLocation location)
		{
			return location.storageClientType == storageClientType.AwsS3 ||
			       location.storageClientType == storageClientType.AzureRest ||
			       location.storageClientType == storageClientType.AzureSas ||
			       location.useRestApi;
		}
	}
}
