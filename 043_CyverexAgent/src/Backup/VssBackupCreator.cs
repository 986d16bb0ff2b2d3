/*
 * Takes a Volume Shadow Copy snapshot of selected VSS writers' files and packs it into a VHD
 * backup, optionally BitLocker-encrypted, with JSON metadata and CRC32 checksums. MakeInternal
 * drives the sequence: fetch Active Directory info, initialize VSS, check writers, snapshot, check
 * disk space and per-writer file policies, size and create the VHD, copy each writer's files,
 * complete the VSS backup, then write the metadata files. The instance holds the VSS and VHD
 * services for a whole run. Any failure after VSS initialization aborts the VSS backup and deletes
 * the VHD before rethrowing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Cyverex.Agent.Backup.Contracts;
using Cyverex.Agent.Backup.Contracts.VSS;
using Cyverex.Agent.Backup.Metadata;
using Cyverex.Agent.Backup.Options;
using Cyverex.Agent.Backup.Utils;
using Cyverex.Agent.Contracts;
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Common.Contracts.Native;
using Cyverex.Agent.ForestRecovery.Logging;
using Cyverex.Agent.ForestRecovery.Resources;
using Cyverex.Agent.ForestRecovery.Storage.Contracts;
using Cyverex.Agent.VSS;
using Cyverex.Agent.VSS.Native;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using AsyncHelper = Cyverex.Agent.ForestRecovery.Common.Contracts.AsyncHelper;
using log4net;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace Cyverex.Agent.Backup
{
    public class VssBackupCreator : IVssBackupCreator, IDisposable
    {
        /// <summary>
        /// Plain-text log used for debug and progress lines; _logger below is used for event-id
        /// entries.
        /// </summary>
        private ILog _log;

        private IVssService _vssService;
        
        private IVhdService _vhdService;

        private IFileCopy _fileCopy;
        private ILogger _logger;
        private IADMetadataService _adMetadataService;
        private IKernel32Api _kernel32Api;
        private IFactory<IVssWriterValidator> _vssWriterValidatorFactories;
        /// <summary>
        /// Copied once from the options at construction, so later option changes do not reach this
        /// instance.
        /// </summary>
        private BackupConfig _config;
        private IBitLockerService _bitLockerService;

        public VssBackupCreator(
            ILog log, 
            ILogger<VssBackupCreator> logger,
            IVssService vssService, 
            IVhdService vhdService, 
            IFileCopy fileCopy, 
            IADMetadataService adMetadataService,
            IKernel32Api kernel32Api,
            IFactory<IVssWriterValidator> vssWriterValidatorFactories,
            IOptions<BackupConfig> options,
            IBitLockerService bitLockerService
        )
        {
            _log = log;
            _logger = logger;
            _fileCopy = fileCopy;
            _vssService = vssService;
            _vhdService = vhdService;
            _adMetadataService = adMetadataService;
            _kernel32Api = kernel32Api;
            _vssWriterValidatorFactories = vssWriterValidatorFactories;
            _config = options.Value;
            _bitLockerService = bitLockerService;
        }

        /// <summary>
        /// Write the backup files on a VHD file
        /// </summary>
        /// <param name="backupPath">backup path</param>
        /// <param name="writers"></param>
        /// <returns></returns>
        public BackupMetadata Make(IOperationContext context,
            CancellationToken cancellationToken,
            string backupPath, string adminUserName, string adminUserPassword, string passphrase, params Guid[] writers)
        {
            try
            {
                return MakeInternal(context, cancellationToken, backupPath, adminUserName, adminUserPassword, passphrase,
                    writers);
            }
            catch (COMException ex)
            {
                // Turns the COM failure into this agent's own exception type; the trailing return
                // null is reached only if this call returns instead of throwing.
                VSS.ExceptionConverter.ThrowConverted(ex);
            }

            return null;
        }

        /// <summary>
        /// Fixed display names for the well-known writers, also used as folder names inside the
        /// VHD. DFSR and FRS share "Sys Vol" because either one carries SYSVOL.
        /// </summary>
        private static Dictionary<Guid, string> WriterNames = new Dictionary<Guid, string>
        {
            {WriterClasses.REGISTRY, "Registry"},
            {WriterClasses.NTDS, "Active Directory"},
            {WriterClasses.DFSR, "Sys Vol"},
            {WriterClasses.FRS, "Sys Vol"}
        };

        /// <summary>
        /// Built on first use by reflecting over every public static field of WriterClasses. Each
        /// such field must hold a Guid with a distinct value, otherwise the cast or ToDictionary
        /// throws. The map turns writer ids into field names for error text.
        /// </summary>
        private static Lazy<Dictionary<Guid, string>> WriterGuids = new Lazy<Dictionary<Guid, string>>(() =>
            typeof(WriterClasses)
            .GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
            .ToDictionary(d=>(Guid)d.GetValue(null), d=>d.Name));

        /// <summary>
        /// Validates if writers can proceed
        /// </summary>
        /// <param name="writers">writers to validate</param>
        /// <returns></returns>
        public bool CheckWriters(Guid[] writers)
        {
            // Puts VSS into backup context for these writers before querying their state;
            // MakeInternal repeats this initialization itself, so calling this first is not
            // required. Returns true or throws from ValidateWriters.
            _vssService.Initialize(VSS_SNAPSHOT_CONTEXT.VSS_CTX_BACKUP, writers);
            ValidateWriters(writers);
            return true;
        }

        /// <summary>
        /// Validates if writers can proceed
        /// </summary>
        /// <param name="selectedWriters">writers to validate</param>
        /// <returns></returns>
        internal void ValidateWriters(params Guid[] selectedWriters)
        {
            // Ids of the selected writers that VSS currently reports; any selected id missing from
            // this set counts as not supported.
            var writersState = _vssService.GetWritersState(selectedWriters)
                .Select(d=>d.WriterId)
                .ToHashSet();
            var notSuportedWriters = selectedWriters.Where(d=>!writersState.Contains(d)).ToList();

            // SYSVOL uses FRS or DFSR, we validate both writers but we require one of them
            if (notSuportedWriters.Contains(WriterClasses.DFSR) && writersState.Contains(WriterClasses.FRS))
                notSuportedWriters.Remove(WriterClasses.DFSR);
            // Example: selected {NTDS, DFSR, FRS} with DFSR present and FRS absent leaves only FRS
            // here, and this line removes it, so nothing is thrown.
            if (notSuportedWriters.Contains(WriterClasses.FRS) && writersState.Contains(WriterClasses.DFSR))
                notSuportedWriters.Remove(WriterClasses.FRS);
            // When neither SYSVOL writer is present, FRS is dropped so the error names the missing
            // requirement once, through DFSR.
            if (notSuportedWriters.Contains(WriterClasses.DFSR) && notSuportedWriters.Contains(WriterClasses.FRS))
                notSuportedWriters.Remove(WriterClasses.FRS);

            if (notSuportedWriters.Count > 0)
            {
                var writerNames = string.Join(",\r\n", notSuportedWriters.Select(d => 
                { 
                    return WriterGuids.Value.TryGetValue(d, out var name)         
                    ? $"{name} ({d})"
                    : $"{d}";
                }));
                // The message lists each missing writer as "Name (guid)", or the bare guid when
                // WriterClasses has no field for it. The exception also carries the missing ids as
                // Payload and a fixed HResult for callers to inspect.
                throw new VssException(string.Format(Errors.VssWritersNotReady, writerNames)){ HResult=unchecked((int)0x80042304), Payload = notSuportedWriters};
            }
        }

        internal BackupMetadata MakeInternal(IOperationContext context, CancellationToken cancellationToken, string backupPath, string adminUserName, string adminUserPassword, string passphrase, params Guid[] writers)
        {
            // backupPath names the VHD file; its parent folder is created here and also used for
            // the free-space check.
            var backupFolder = Path.GetDirectoryName(backupPath);
            if (!Directory.Exists(backupFolder)) Directory.CreateDirectory(backupFolder);

            var isEncrypted = !string.IsNullOrEmpty(passphrase);
            if (isEncrypted)
            {
                // BitLocker policy is checked before any AD query or snapshot, so a policy problem
                // fails fast with nothing to roll back.
                _bitLockerService.ValidatePolicySettings();
            }

            _adMetadataService.OperationContext = context;
            // If AD info is incomplete the method returns null before VSS is touched, so the
            // rollback in the catch block does not run.
            var adMetadata = AsyncHelper.Run(() => _adMetadataService.GetActiveDirectoryInfoAsync(adminUserName, adminUserPassword));
            if (adMetadata == null || adMetadata.DomainController == null || adMetadata.Domain == null || adMetadata.Forest == null || adMetadata.ForestControllers == null)
            {
                return null;
            }

            try
            {
                _vssService.Initialize(VSS_SNAPSHOT_CONTEXT.VSS_CTX_BACKUP, writers);

                ValidateWriters(writers);

                context?.Report(Messages.Vss_CreatingSnapshot, Severity.Informational);
                _logger.LogInformation(
                    Events.SnapshotStarting,
                    EventLogMessages.SnapshotStarting);

                SnapshotResult snapshotResult = _vssService.StartSnapshot();
                var filesToBackup = _vssService.EnumerateSnapshotFiles(snapshotResult).ToList();
                // Throws when the target folder lacks space, before the VHD exists; the returned
                // byte total drives the VHD size below.
                var dataSize = EnsureEnoughSpace(backupFolder, filesToBackup);
                // Per-writer policy checks run while nothing has been copied, and a throwing
                // validator ends in the rollback below.
                ValidateFiles(filesToBackup);

                // The id holds only the snapshot's date in yyyy-MM-dd form, with no time of day.
                var backupId = "BKP-"+snapshotResult.DateTime.ToString("yyyy-MM-dd");
                _logger.LogInformation(
                    Events.BackupCreating,
                    EventLogMessages.BackupCreating, backupId);

                // Sizes are rounded down to multiples of 512 bytes.
                // Free space is the larger of MinVhdxFreeSpaceMb and MinVhdxFreeSpaceRatio percent of the data size.
                // When MaxVhdxSizeMb is set, it is used as the VHD size instead.
                var dataSizeWithoutFreeSpace = ((ulong)dataSize / 512) * 512;
                // Example: 1,000,000 bytes of data rounds down to 999,936. With MinVhdxFreeSpaceMb
                // 100 and ratio 10, free space is max(104,857,600, 99,993) = 104,857,600, giving a
                // VHD of 105,857,536 bytes.
                var freeSpace = Math.Max(_config.MinVhdxFreeSpaceMb * 1024 * 1024, (dataSizeWithoutFreeSpace * _config.MinVhdxFreeSpaceRatio) / 100);
                var freeSpaceWithoutMod = (freeSpace/ 512) * 512;

                _log.Debug($"   MaxVhdxSizeMb = {_config.MaxVhdxSizeMb}");
                _log.Debug($"   MinVhdxFreeSpaceMb = {_config.MinVhdxFreeSpaceMb}");
                _log.Debug($"   MinVhdxFreeSpaceRatio = {_config.MinVhdxFreeSpaceRatio}");
                // A non-zero MaxVhdxSizeMb replaces the computed size outright, without comparing
                // it to the data size.
                var vhdSize = _config.MaxVhdxSizeMb != 0
                    ? _config.MaxVhdxSizeMb * 1024 * 1024
                    : dataSizeWithoutFreeSpace + freeSpaceWithoutMod;
                    
                if (_config.MaxVhdxSizeMb == 0)
                {
                    _log.Debug($"   VhdxSizeMb = DataSize ({dataSizeWithoutFreeSpace}) + FreeSpace ({freeSpaceWithoutMod})");
                }

                // The returned path is the root under which files and metadata are written, so
                // later Path.Combine calls target the mounted VHD.
                var vhdPath = _vhdService.CreateVhd(backupPath, vhdSize, backupId, true);

                if (isEncrypted)
                {
                    // Encrypt the volume
                    _log.Info($"Encrypting volume");

                    context?.Report(Messages.Action_BackupEncrypting, Severity.Informational);
                        // Encryption starts before files are copied; completion is awaited only
                        // after the metadata is written further down.
                        var result = _bitLockerService.EcryptVolume(vhdPath, passphrase, cancellationToken);

                    _log.Info($"Volume VolumeStatus {result.VolumeStatus}");
                }

                // PassPhraseHash stays null when no passphrase is given.
                var backupMetadata = new BackupMetadata
                    {
                        ComputerName = Environment.MachineName,
                        OSVersion = Environment.OSVersion.Version,
                        DateTime = snapshotResult.DateTime,
                        IsEncrypted = !string.IsNullOrEmpty(passphrase),
                        PassPhraseHash = CreateHash(passphrase)
                    };

                var backupComponents = new List<BackupComponent>();
                // One BackupComponent per writer id. Files are copied in enumeration order within
                // each group.
                foreach (var componentFiles in filesToBackup.GroupBy(d => d.WriterId))
                {

                    // The fixed map wins; otherwise the first name VSS reported for this writer in
                    // the snapshot is used, or null if none matches.
                    var writerName = WriterNames.TryGetValue(componentFiles.Key, out var name)
                        ? name
                        : snapshotResult.Writers.Where(w=>w.WriterId==componentFiles.Key).Select(w=>w.WriterName).FirstOrDefault();
                    context?.Report(string.Format(Messages.Vss_CopyingFiles, writerName), Severity.Informational);
                    _logger.LogInformation(
                        Events.BackupWriting,
                        EventLogMessages.BackupWriting, writerName, backupId);

                    // Cancellation is checked per writer through both the operation context and
                    // the token, and per file through the token only.
                    context?.ThrowIfCancelled();
                    cancellationToken.ThrowIfCancellationRequested();
                    UInt64 size = 0;
                    // size totals bytes copied for this writer only, while backupMetadata.Size
                    // totals bytes across all writers.
                    foreach (var snapFile in componentFiles)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // Skipped reparse points add nothing to either size total. They still
                        // appear in the component's Files list built below, which covers every
                        // file in the group.
                        if (snapFile.IsReparsePoint)
                        {
                            // Reparse points are not copied
                            // https://learn.microsoft.com/en-us/windows/win32/fileio/reparse-point-tags
                            _log.Debug($"Reparse Point '{snapFile.FilePath}' to '{snapFile.FinalPath}'");
                            _log.Debug("Reparse Point is skipped");
                            continue;
                        }

                        var originPath = snapFile.FilePath;
                        var fileName = GetTargetPath(snapFile);

                        // The same GetTargetPath result is stored as BackupFile.Path, so the
                        // metadata paths match the copied layout.
                        var destinationPath = Path.Combine(vhdPath, fileName);
                        _log.Debug("Copy " + originPath);
                        _log.Debug("\tto " + destinationPath);
                        _fileCopy.CopyEx(originPath, destinationPath, context, false);
                        size += snapFile.Size;
                        backupMetadata.Size += snapFile.Size;
                    }

                    _log.Debug($"'{writerName}' files have been copied. Size: {size}");

                    var component = new BackupComponent
                    {
                        WriterId = componentFiles.Key,
                        Name = writerName,
                        Files = componentFiles.Select(snapFile => ConvertToBackupFile(snapFile, cancellationToken)).ToArray(),
                        Locations = componentFiles.Select(d=>d.OriginalRootPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
                    };
                    backupComponents.Add(component);
                }

                _logger.LogInformation(
                    Events.SnapshotCompleting,
                    EventLogMessages.SnapshotCompleting, backupId);

                context?.Report(Messages.Vss_CompletingBackup, Severity.Informational);
                // Tells VSS the backup finished; this runs only after every component has been
                // copied.
                _vssService.CompleteBackup();

                backupMetadata.Components = backupComponents.ToArray();
                if (adMetadata != null)
                {
                    // Each AD part goes to its own JSON file at the VHD root, each with a .crc32
                    // file beside it from SaveMetadata.
                    SaveMetadata(()=>adMetadata.JsonMetadata.DomainController, Path.Combine(vhdPath, "DCmetadata.json"), cancellationToken);
                    SaveMetadata(() => adMetadata.JsonMetadata.Domain, Path.Combine(vhdPath, "DomainMetadata.json"), cancellationToken);
                    SaveMetadata(() => adMetadata.JsonMetadata.Forest, Path.Combine(vhdPath, "ForestMetadata.json"), cancellationToken);
                    backupMetadata.ForestControllers = adMetadata.ForestControllers;
                    backupMetadata.MachineInfo = adMetadata.DomainController;
                }
                // metadata.json is written last, after Components, ForestControllers and
                // MachineInfo are set, so it describes the whole backup.
                SaveBackupMetadata(backupMetadata, Path.Combine(vhdPath, "metadata.json"), cancellationToken);

                if (isEncrypted)
                {
                    _log.Info($"Waiting for volume encrypted");

                    // Blocks until BitLocker reports the volume encrypted, honoring the token and
                    // reporting to the context.
                    var result = _bitLockerService.WaitForVolumeEcrypted(vhdPath, cancellationToken, context);

                    _log.Info($"Volume VolumeStatus {result.VolumeStatus}");
                }

                // A cancellation at this final point still rolls back a fully written backup
                // through the catch block.
                context?.ThrowIfCancelled();
                cancellationToken.ThrowIfCancellationRequested();

                return backupMetadata;
            }
            catch(Exception)
            {
                // rollback
                try
                {
                    // Each cleanup step has its own try, so a failing VSS abort still lets the VHD
                    // be deleted; the original exception is rethrown either way.
                    _vssService.AbortBackup();
                }
                catch (Exception ex2)
                {
                    _log.Error("Failed to abort VSS backup", ex2);
                }

                try
                {
                    _vhdService.Delete();
                }
                catch (Exception ex2)
                {
                    _log.Error("Failed to delete VHD", ex2);
                }

                throw;
            }
        }

        private int GetFreeSpaceRatio(string storagePath)
        {
            try
            {
                // UNC paths and paths starting with a forward slash are treated as network storage
                // without asking the system.
                if(storagePath.StartsWith(@"\\") || storagePath.StartsWith("/"))
                    return _config.NetworkStorageFreeSpaceRatio;

                var driveInfo = new DriveInfo(Path.GetPathRoot(storagePath));
                // For other paths the drive type of the path's root decides between the network
                // and local ratios.
                return driveInfo.DriveType == DriveType.Network
                    ? _config.NetworkStorageFreeSpaceRatio
                    : _config.LocalStorageFreeSpaceRatio;
            }
            catch (Exception)
            {
                // Any failure resolving the drive falls back to a fixed ratio of 3.
                return 3;
            }
        }

        private long EnsureEnoughSpace(string storagePath, IEnumerable<SnapshotFile> filesToBackup)
        {
            // Sums the sizes of all enumerated files, including reparse points that are later
            // skipped.
            var totalVssSize = filesToBackup.Sum(x => (long)x.Size);

            long freeBytesAvailable=0;
            long totalNumberOfBytes=0;
            long totalNumberOfFreeBytes=0;
            try
            {
                // When the API reports failure or throws, the check is skipped and the total is
                // returned unverified.
                if (!_kernel32Api.GetDiskFreeSpaceEx(storagePath, out freeBytesAvailable, out totalNumberOfBytes, out totalNumberOfFreeBytes))
                {
                    return totalVssSize;
                }
            }
            catch (Exception ex)
            {
                _log.Warn($"Cannot verify available space before creating backup at {storagePath}.", ex);
                return totalVssSize;
            }
            // Free space must be at least total times the ratio. Example: 2 GB of data with ratio
            // 3 needs 6 GB free at the backup folder.
            if (totalVssSize* GetFreeSpaceRatio(storagePath) > freeBytesAvailable)
            {
                _log.Warn($"Not enough space at {storagePath} to create a backup of size {totalVssSize}. Available: {freeBytesAvailable}, Total: {totalNumberOfBytes}, TotalFree: {totalNumberOfFreeBytes}");
                throw new Exception(string.Format(Errors.StorageNotEnoughSpace, storagePath, totalVssSize.ToString("n0")));
            }
            return totalVssSize;
        }

        private void ValidateFiles(IEnumerable<SnapshotFile> filesToBackup)
        {
            // process writer metadata, it's more appropriate to process here, if any policy fails this block ends shadow creation
            foreach(var componentFiles in filesToBackup.GroupBy(d=>d.WriterId))
            {
                var writerId = componentFiles.Key;
                // Validators are registered under the writer Guid's string form; writers with no
                // registered validator are not checked.
                if (_vssWriterValidatorFactories.HasNamedService(writerId.ToString()))
                {
                    var validator = _vssWriterValidatorFactories.GetInstance(writerId.ToString());
                    validator.ValidateFiles(componentFiles.Select(d => d).ToArray());
                }
            }
        }

        private string GetTargetPath(SnapshotFile snapFile)
        {
            // Removes the shadow-copy device prefix, leaving the path relative to the volume root.
            var relativePath = snapFile.FilePath.Substring(snapFile.VolumeShadowCopy.Length);
            relativePath = relativePath.TrimStart('\\');

            // Registry and NTDS writers always report the route the same when creating the backup
            if (WriterClasses.REGISTRY == snapFile.WriterId || WriterClasses.NTDS == snapFile.WriterId)
            {
                // Registry and NTDS files are flattened: only the file name is kept, under the
                // writer's display name, so two files with the same name would land on the same
                // target.
                return Path.Combine(WriterNames[snapFile.WriterId], Path.GetFileName(relativePath));
            }

            // FileReplication retains the full route of the file, and we want to store on a different path
            if (WriterClasses.DFSR == snapFile.WriterId || WriterClasses.FRS == snapFile.WriterId)
            {
                // SYSVOL files keep their path relative to the original root, under "Sys Vol" for
                // both DFSR and FRS.
                var suffix = snapFile.OriginalFilePath.Substring(snapFile.OriginalRootPath.Length);
                suffix = suffix.TrimStart('\\');
                return Path.Combine(WriterNames[snapFile.WriterId], suffix);
            }

            // by default we retain the full route by storing on a different path
            return Path.Combine(
                snapFile.SourceVolume.Replace(':', '_').TrimEnd('\\'),
                relativePath);
        }


        private BackupFile ConvertToBackupFile(SnapshotFile snapFile, CancellationToken cancellationToken)
        {
            uint crc32 = 0;
            try
            {
                // Reads the whole snapshot file; this runs after that writer's files have been
                // copied.
                crc32 = Crc32Helper.Calculate(snapFile.FilePath, cancellationToken);
            }
            catch(Exception ex)
            {
                // A CRC failure is logged and recorded as 0 unless cancellation was requested, in
                // which case the exception is rethrown.
                _log.Error("Cannot calculate CRC32 of file "+snapFile.FilePath, ex);
                // cancelled we finish
                if(cancellationToken.IsCancellationRequested)  throw;
            }
            var path = GetTargetPath(snapFile);

            _log.Debug($"CRC32 {path} : {crc32}");
            return new BackupFile
            {
                Path = path,
                SourcePath = snapFile.OriginalFilePath,
                Size = snapFile.Size,
                Crc32 = crc32
            };
        }

        public uint SaveBackupMetadata(BackupMetadata backupMetadata, string path, CancellationToken cancellationToken)
        {
            _log.Debug("Save backup Metadata " + path);
            // Serializes with Json.NET default settings, and returns the CRC32 of the written
            // file.
            var result = SaveMetadata(() => JsonConvert.SerializeObject(backupMetadata), path, cancellationToken);
            _log.Debug("Exit SaveBackupMetadata");
            return result;
        }

        public uint SaveMetadata(Func<string> metadataRetriever, string path, CancellationToken cancellationToken)
        {
            uint crc32 = 0;
            try
            {
                // The retriever runs inside the try, so an error while producing the JSON is
                // logged with the path and rethrown.
                var metadataJson = metadataRetriever();
                _log.Debug("SaveMetadata " + path);
                using (var destination = FileEnumerator.CreateFileStream(path))
                {
                    using (var streamWriter = new StreamWriter(destination))
                    {
                        streamWriter.Write(metadataJson);
                    }
                }

                // The CRC is computed from the file as written to disk, not from the in-memory
                // string.
                crc32 = Crc32Helper.Calculate(path, cancellationToken);
                _log.Debug($"CRC32 {crc32:X}");
                using (var destination = FileEnumerator.CreateFileStream(path+".crc32"))
                {
                    using (var streamWriter = new StreamWriter(destination))
                    {
                        // The sidecar holds the CRC as uppercase hex with no prefix or padding, in
                        // a file named after the target plus ".crc32".
                        streamWriter.Write($"{crc32:X}");
                    }
                }
                _log.Debug("Exit SaveMetadata");
            }
            catch (System.Exception ex2)
            {
                _log.Error("Failed to save metadata " + path, ex2);
                throw;
            }
            return crc32;
        }

        private string CreateHash(string str)
        {
            if (string.IsNullOrEmpty(str)) 
                return null;

            // Unsalted SHA-256 of the UTF-8 bytes, Base64-encoded; null or empty input gives null.
            return Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(str)));
        }



        #region IDisposable Support
        protected virtual void Dispose(bool disposing)
        {
            // Both services are nulled after disposal, so a second Dispose does nothing, but the
            // instance cannot run another backup.
            if (_vssService != null)
            {
                _vssService.Dispose();
                _vssService = null;
            }
            if (_vhdService != null)
            {
                _vhdService.Dispose();
                _vhdService = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
