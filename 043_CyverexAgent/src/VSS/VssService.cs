/*
 * Runs a Volume Shadow Copy backup through one IVssBackupComponents COM object shared by every
 * member. Initialize creates that object, sets the context and a full online backup state,
 * optionally enables chosen writer classes and gathers writer metadata, so it must run before
 * anything else. StartSnapshot registers the selected writers' components and the volumes their
 * files sit on, then prepares and takes the snapshot set. EnumerateSnapshotFiles maps each
 * component's file descriptors onto snapshot device paths and yields the files that the writers'
 * exclusions do not cover. CompleteBackup marks components succeeded and finishes, and Dispose
 * frees gathered metadata and status before releasing the COM object.
 */
using Cyverex.Agent.Backup;
using Cyverex.Agent.Backup.Contracts;
using Cyverex.Agent.Backup.Contracts.VSS;
using Cyverex.Agent.Backup.Options;
using Cyverex.Agent.VSS.Native;
using log4net;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Cyverex.Agent.VSS
{

    public class VssService :
        IVssService, IDisposable
    {
        /// <summary>
        /// Static and shared by all instances; HRESULTs from native calls and from async
        /// completions are passed to it with the &lt;&lt; operator.
        /// </summary>
        private static HresultChecker checker;
        /// <summary>
        /// Writer failure codes that CheckWritersState treats as worth another DoSnapshotSet
        /// attempt, matched against each writer's HResultFailure.
        /// </summary>
        private static readonly VssErrorCode[] RetryableErrors;

        static VssService()
        {
            RetryableErrors = new VssErrorCode[]
            {
                VssErrorCode.VSS_E_WRITERERROR_OUTOFRESOURCES,
                VssErrorCode.VSS_E_WRITERERROR_TIMEOUT,
                VssErrorCode.VSS_E_WRITERERROR_RETRYABLE
            };
        }
        /// <summary>
        /// Common signature of the native GetLogicalPath, GetDatabase and GetDatabaseLogFile calls,
        /// so one GetFiles overload can page through any of them.
        /// </summary>
        private delegate int GetFileDelegate(IntPtr iUnknown, uint iDbLogFile, out VssFileDesc fileDesc);
        private IVssBackupComponents _vssBackupComponents;
        /// <summary>
        /// Shape of the IVssBackupComponents methods that start an operation and return an
        /// IVssAsync; it lets CallAsyncMethod take GatherWriterMetadata, GatherWriterStatus,
        /// PrepareForBackup, DoSnapshotSet and BackupComplete alike.
        /// </summary>
        private delegate void VssAsyncMethod(out IVssAsync result);
        /// <summary>
        /// Writer class ids given to Initialize; an empty array means GetSelectedWritersMetadata
        /// applies no filter, and the same array limits which writers the retry check inspects.
        /// </summary>
        private Guid[] _selectedWriters;
        /// <summary>
        /// Set only after InitializeForBackup returns, so AbortBackup does nothing when creation or
        /// initialization failed.
        /// </summary>
        private bool _initialized;
        private ILog _log;
        private BackupConfig _options;

        /// <summary>
        /// Only stores dependencies; options.Value is read once here, and no COM work happens until
        /// Initialize.
        /// </summary>
        public VssService(ILog log, IOptions<BackupConfig> options)
        {
            _log = log;
            _options = options.Value;
        }


        /// <summary>
        /// Because selectedWriters is params, a call with no ids passes an empty array, not null.
        /// InitializeForBackup has to come before SetContext and SetBackupState, and
        /// GatherWriterMetadata comes last so that GetWritersMetadata has data to read.
        /// </summary>
        public void Initialize(VSS_SNAPSHOT_CONTEXT ctx = VSS_SNAPSHOT_CONTEXT.VSS_CTX_BACKUP, params Guid[] selectedWriters)
        {
            _log.Debug(nameof(VssService) + "." + nameof(Initialize) + "()");

            _ = checker << NativeMethods.CreateVssBackupComponentsProxy(out _vssBackupComponents);
            _vssBackupComponents.InitializeForBackup(null);
            // Set before the later calls so that if SetContext or metadata gathering throws,
            // AbortBackup still reaches the initialized object.
            _initialized = true;

            _vssBackupComponents.SetContext((int)ctx);
            // Declares a full, online backup that has not yet completed; success is reported later
            // per component in CompleteWriters and then through BackupComplete.
            _vssBackupComponents.SetBackupState(
                online: true,
                completedSuccessfully: false,
                backupType: VSS_BACKUP_TYPE.VSS_BT_FULL,
                A6: true);

            // With no ids, EnableWriterClasses is not called at all.
            if (selectedWriters.Length > 0)
            {
                _log.Debug("VssBackupComponents.EnableWriterClasses: " + string.Join(';', selectedWriters));
                _vssBackupComponents.EnableWriterClasses(selectedWriters, (uint)selectedWriters.Length);
            }

            // GatherWriterMetadata
            _selectedWriters = selectedWriters;
            // Blocks until metadata gathering finishes; the gathered metadata stays held by the
            // COM object until Dispose calls FreeWriterMetadata.
            CallAsyncMethod(_vssBackupComponents.GatherWriterMetadata);
        }


        /// <summary>
        /// Iterator, so nothing runs until the result is enumerated, and every enumeration reads
        /// the metadata from COM again. For each writer index it reads identity, include and
        /// exclude file descriptors and components, and each list is turned into an array before
        /// the yield so the native objects are read while the writer's metadata is current.
        /// </summary>
        public IEnumerable<VssWriterMetadata> GetWritersMetadata()
        {
            _log.Debug("VssBackupComponents.GetWritersMetadata()");

            // Count comes from the last GatherWriterMetadata call made in Initialize.
            _vssBackupComponents.GetWriterMetadataCount(out var countWriters);

            _log.Debug($"WriterMetadataCount {countWriters}");

            for (uint i = 0; i < countWriters; i++)
            {
                var writerMetadata = default(VssWriterMetadata);
                _vssBackupComponents.GetWriterMetadata(i, out var writerId, out var metadata);

                metadata.GetIdentity(
                    out writerMetadata.InstanceId,
                    out writerMetadata.WriterId,
                    out writerMetadata.WriterName,
                    out writerMetadata.UsageType,
                    out writerMetadata.SourceType
                    );

                metadata.GetFileCounts(out var countIncludeFiles, out var countExcludeFiles, out var countComponents);

                // GetFiles skips descriptors whose conversion raises a COMException, so
                // IncludeFiles and ExcludeFiles can hold fewer entries than the counts reported by
                // GetFileCounts.
                writerMetadata.IncludeFiles = GetFiles(countIncludeFiles, idx =>
                {
                    metadata.GetIncludeFile(idx, out var iUnknown);
                    return iUnknown;
                }).ToArray();

                writerMetadata.ExcludeFiles = GetFiles(countExcludeFiles, idx =>
                {
                    metadata.GetExcludeFile(idx, out var iUnknown);
                    return iUnknown;
                }).ToArray();

                // ToArray runs the local iterator now, while metadata for this writer is still in
                // hand, instead of when the caller reads Components later.
                writerMetadata.Components = GetComponents().ToArray();

                yield return writerMetadata;

                // Local iterator that captures this writer's metadata and countComponents; each
                // component pointer it obtains is released in the finally below.
                IEnumerable<VssComponent> GetComponents()
                {
                    for (uint iComponent = 0; iComponent < countComponents; iComponent++)
                    {
                        // iUnknown is a raw native pointer to the component; it must be released
                        // exactly once, which the finally does even if a later native call throws.
                        metadata.GetComponent(iComponent, out var iUnknown);
                        try
                        {
                            // These local wrappers match GetFileDelegate, so they can be passed to
                            // GetFiles, and their names appear in error logs through
                            // get.Method.Name.
                            int GetLogicalPath(IntPtr p, uint iDes, out VssFileDesc fileDesc) => NativeMethods.GetLogicalPath(p, iDes, out fileDesc);

                            int GetDatabase(IntPtr p, uint iDes, out VssFileDesc fileDesc) => NativeMethods.GetDatabase(p, iDes, out fileDesc);

                            int GetDatabaseLogFile(IntPtr p, uint iDes, out VssFileDesc fileDesc) => NativeMethods.GetDatabaseLogFile(p, iDes, out fileDesc);

                            VssComponent component;
                            NativeMethods.GetComponentType(iUnknown, out var componentType);
                            NativeMethods.GetComponentName(iUnknown, out var componentName);
                            NativeMethods.GetPathInfo(iUnknown, out var logicalPath);

                            component = new VssComponent();
                            component.ComponentType = componentType;
                            component.ComponentName = componentName;
                            component.LogicalPath = logicalPath;

                            // Files, databases and log files are read through the same paging
                            // GetFiles overload, differing only in which native getter it calls.
                            component.Files = GetFiles(iUnknown, iComponent, GetLogicalPath).ToArray();
                            component.Databases = GetFiles(iUnknown, iComponent, GetDatabase).ToArray();
                            component.LogFiles = GetFiles(iUnknown, iComponent, GetDatabaseLogFile).ToArray();

                            yield return component;
                        }
                        finally
                        {
                            NativeMethods.Release(iUnknown);
                        }
                    }
                }
            }

            // Reached only when the caller enumerates every writer.
            _log.Debug("Exit VssBackupComponents.GetWritersMetadata()");
        }


        /// <summary>
        /// Iterator: GatherWriterStatus runs on the first MoveNext, not at the call. Status entries
        /// are valid only during enumeration, because the finally calls FreeWriterStatus once the
        /// loop ends, the caller stops early and the iterator is disposed, or a call throws.
        /// </summary>
        public IEnumerable<VssWriterState> GetWritersState()
        {
            _log.Debug(nameof(VssService) + "." + nameof(GetWritersState) + "()");

            try
            {
                _log.Debug("IVssBackupComponents.GatherWriterStatus()");
                // Refreshes status so the count and entries below reflect the writers' current
                // states.
                CallAsyncMethod(_vssBackupComponents.GatherWriterStatus);

                _vssBackupComponents.GetWriterStatusCount(out var cWriters);
                _log.Debug($"WriterStatusCount {cWriters}");

                for (uint i = 0; i < cWriters; i++)
                {
                    var state = default(VssWriterState);
                    _vssBackupComponents.GetWriterStatus(
                        writerIndex: i,
                        pidInstance: out state.InstanceId,
                        pidWriter: out state.WriterId,
                        pbstrWriter: out state.WriterName,
                        pvssWriterState: out state.State,
                        pvhrResultFailure: out state.HResultFailure);

                    _log.Debug(state);

                    yield return state;
                }
            }
            finally
            {
                _vssBackupComponents.FreeWriterStatus();
            }

            _log.Debug("Exit " + nameof(VssService) + "." + nameof(GetWritersState) + "()");
        }


        /// <summary>
        /// Inner join on WriterId: a writer whose id is not listed is dropped, an empty array
        /// yields nothing, and an id listed twice yields that writer twice. Still lazy, so status
        /// is gathered only when the result is enumerated.
        /// </summary>
        public IEnumerable<VssWriterState> GetWritersState(params Guid[] selectedWriters)
        {
            return GetWritersState()
                .Join(selectedWriters, writerState => writerState.WriterId, writerId => writerId, (writerState, writerId) => writerState);
        }


        /// <summary>
        /// Requires Initialize. The order is StartSnapshotSet, AddComponents, AddVolumes,
        /// PrepareForBackup, then DoSnapshotSet, which is reissued while a selected writer reports
        /// a retryable error. The returned time comes from the first entry in the snapshots
        /// dictionary, so if no component file named any volume, First throws
        /// InvalidOperationException.
        /// </summary>
        public SnapshotResult StartSnapshot()
        {
            _log.Debug(nameof(VssService) + "." + nameof(StartSnapshot) + "()");

            var setId = Guid.Empty;
            _vssBackupComponents.StartSnapshotSet(out setId);
            _log.Debug($"SnapshotSetId {setId}");

            // With no selected writers this is the lazy iterator, so AddComponents, AddVolumes and
            // the ExcludedFiles projection each read metadata from COM again.
            var writerMetadata = GetSelectedWritersMetadata();

            AddComponents(writerMetadata);
            // Maps each source volume, and any mount points it has, to its snapshot id within the
            // set.
            var snapshots = AddVolumes(writerMetadata.SelectMany(w => w.Components));

            CallAsyncMethod(_vssBackupComponents.PrepareForBackup);
            // The retry check only looks at the writers selected in Initialize.
            RetryOnWriterState(() => CallAsyncMethod(_vssBackupComponents.DoSnapshotSet), _selectedWriters);

            _log.Debug("Exit " + nameof(VssService) + "." + nameof(StartSnapshot) + "()");

            return new SnapshotResult
            {
                SnapshotSetId = setId,
                Snapshots = snapshots,
                DateTime = GetSnapshotTime(snapshots.Values.First()),
                Writers = writerMetadata,
                ExcludedFiles = writerMetadata.SelectMany(w => w.ExcludeFiles).ToArray()
            };
        }

        /// <summary>
        /// Lazy, so shadow paths are resolved only as the caller reads. Exclusion sets are rebuilt
        /// for each writer, which means one writer's exclusions never hide another writer's files.
        /// The map from source volume to snapshot device path is cached across all writers for one
        /// enumeration.
        /// </summary>
        public IEnumerable<SnapshotFile> EnumerateSnapshotFiles(SnapshotResult snapResult)
        {
            _log.Debug(nameof(VssService) + "." + nameof(EnumerateSnapshotFiles) + "()");

            var sourceToShadowCopyVolMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            (string volumeShadowCopy, string shadowCopyFilePath) GetVolumeShadowCopyOfFile(
                string filePath)
            {
                // Maps a live path to the same path under the snapshot device. For example, if
                // GetVolumePath gives C:\ for C:\Data\db, relative is Data\db and the result is
                // the device path combined with Data\db; a path equal to its volume maps to the
                // device path itself.
                _log.Debug($"{nameof(GetVolumeShadowCopyOfFile)}({filePath})");

                var sourceVolume = filePath.GetVolumePath();
                _log.Debug("\t sourceVolume: " + sourceVolume);

                if (!sourceToShadowCopyVolMap.TryGetValue(sourceVolume, out var volumeShadowCopy))
                {
                    // The indexer throws KeyNotFoundException for a volume outside the snapshot
                    // set; the exclusion loop checks ContainsKey first.
                    volumeShadowCopy = GetSnapshotDeviceObject(
                        snapResult.Snapshots[sourceVolume]);
                    sourceToShadowCopyVolMap[sourceVolume] = volumeShadowCopy;
                }
                _log.Debug("\t volumeShadowCopy: " + volumeShadowCopy);

                // get source file path and post-pend to the device path to access the mounted shadow copy
                var relative = filePath.Length > sourceVolume.Length ?
                    filePath.Substring(sourceVolume.Length) : "";
                var shadowCopyFilePath = Path.Combine(volumeShadowCopy, relative);
                _log.Debug("\t shadowCopyFilePath: " + shadowCopyFilePath);

                return (volumeShadowCopy, shadowCopyFilePath);
            }

            foreach (var writerMetadata in snapResult.Writers)
            {
                var excludedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var excludedFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Null or empty paths are ignored, so callers can pass FinalPath or finalPath
                // without checking them first.
                void ExcludeFile(string path)
                {
                    if (!string.IsNullOrEmpty(path) && excludedFiles.Add(path))
                    {
                        _log.Debug("Excluded file: " + path);
                    }
                }
                // Trailing separators are trimmed so entries match directory FullPath values
                // exactly and work with IsParentFolder's prefix test; the log still shows the
                // untrimmed path.
                void ExcludeFolder(string path)
                {
                    if (!string.IsNullOrEmpty(path) && excludedFolders.Add(path.TrimEnd(Path.DirectorySeparatorChar)))
                    {
                        _log.Debug("Excluded folder: " + path);
                    }
                }

                // An entry is excluded on an exact match in either set, on a match of its resolved
                // FinalPath when it is a reparse point, or when any excluded folder is an ancestor
                // of either path. The ancestor check scans every excluded folder for each file.
                bool IsExcluded(FileEnumInfo fileInfo)
                {
                    if (excludedFiles.Contains(fileInfo.FullPath) ||
                        excludedFolders.Contains(fileInfo.FullPath))
                    {
                        return true;
                    }
                    else if (fileInfo.IsReparsePoint &&
                        (excludedFiles.Contains(fileInfo.FinalPath) ||
                        excludedFolders.Contains(fileInfo.FinalPath)))
                    {
                        return true;
                    }
                    foreach (var folder in excludedFolders)
                    {
                        if (IsParentFolder(folder, fileInfo.FullPath) ||
                            (fileInfo.IsReparsePoint && IsParentFolder(folder, fileInfo.FinalPath)))
                        {
                            return true;
                        }
                    }
                    return false;
                }

                foreach (var excludeFile in writerMetadata.ExcludeFiles)
                {
                    var filePath = excludeFile.GetFilePath();
                    // Exclusions on volumes with no snapshot are skipped, because there is no
                    // shadow path for them.
                    if (!snapResult.Snapshots.ContainsKey(filePath.GetVolumePath()))
                    {
                        continue;
                    }
                    var shadowCopyFilePath = GetVolumeShadowCopyOfFile(filePath).shadowCopyFilePath;
                    _log.Debug($"Excluding: {shadowCopyFilePath}\\{excludeFile.FileSpec} Recursive:{excludeFile.IsRecursive}");

                    string finalPath = null;
                    // When the exclusion root is a reparse point, its resolved target is recorded
                    // too, so files reached through the target are also excluded.
                    if (FileAttribute.IsReparsePoint(shadowCopyFilePath))
                    {
                        finalPath = FileEnumerator.GetFinalPath(shadowCopyFilePath).TrimEnd(Path.DirectorySeparatorChar);
                    }

                    // A recursive "*" on a directory excludes the whole folder at once instead of
                    // enumerating every file under it.
                    if (excludeFile.FileSpec == "*" && excludeFile.IsRecursive && FileAttribute.IsDirectory(shadowCopyFilePath))
                    {
                        ExcludeFolder(shadowCopyFilePath);
                        ExcludeFolder(finalPath);
                    }
                    else
                    {
                        // Only files are added here; directories matched by the spec are not
                        // excluded themselves.
                        foreach (var fileEnum in FileEnumerator.EnumFiles(shadowCopyFilePath, excludeFile.FileSpec, excludeFile.IsRecursive).Where(d => !d.IsDirectory))
                        {
                            ExcludeFile(fileEnum.FullPath);
                            if (fileEnum.IsReparsePoint)
                            {
                                ExcludeFile(fileEnum.FinalPath);
                            }
                            if (finalPath != null)
                            {
                                // Rebuilds the match under the resolved target: with
                                // shadowCopyFilePath <dev>\Logs, finalPath <dev>\Real\Logs and a
                                // match <dev>\Logs\a.txt, the suffix \a.txt is trimmed to a.txt
                                // and gives <dev>\Real\Logs\a.txt.
                                var excPath = Path.Combine(finalPath, fileEnum.FullPath.Substring(shadowCopyFilePath.Length).TrimStart(Path.DirectorySeparatorChar));
                                ExcludeFile(excPath);
                            }
                        }
                    }
                }

                var components = writerMetadata.Components;

                foreach (var component in components)
                {
                    // Files, databases and log files of the component are handled the same way.
                    var componentFiles = new[] { component.Files, component.Databases, component.LogFiles }.SelectMany(f => f);

                    foreach (var componentFile in componentFiles)
                    {
                        var filePath = componentFile.GetFilePath();
                        _log.Debug($"componentFilePath: {filePath}\\{componentFile.FileSpec} Recursive:{componentFile.IsRecursive}");

                        var sourceVolume = filePath.GetVolumePath();
                        var (volumeShadowCopy, shadowCopyFilePath) = GetVolumeShadowCopyOfFile(filePath);
                        // exclude the System Volume Information folder of the shadow copy
                        ExcludeFolder(Path.Combine(volumeShadowCopy, @"System Volume Information"));

                        // Unlike the exclusion pass, directories are yielded here as well, with
                        // IsDirectory set.
                        foreach (var fileEnumInfo in FileEnumerator.EnumFiles(shadowCopyFilePath, componentFile.FileSpec, componentFile.IsRecursive))
                        {
                            if (IsExcluded(fileEnumInfo))
                            {
                                _log.Debug("Skipping " + fileEnumInfo.FullPath);
                                continue;
                            }
                            // OriginalFilePath removes the device prefix and puts the source
                            // volume in its place, so with sourceVolume C:\ an entry
                            // <dev>\Data\x.mdf becomes C:\Data\x.mdf.
                            var result = new SnapshotFile()
                            {
                                WriterId = writerMetadata.WriterId,
                                ComponentName = component.ComponentName,
                                FilePath = fileEnumInfo.FullPath,
                                OriginalRootPath = filePath,
                                OriginalFilePath = Path.Combine(
                                    sourceVolume,
                                    fileEnumInfo.FullPath.Substring(volumeShadowCopy.Length).TrimStart(Path.DirectorySeparatorChar)),

                                Size = fileEnumInfo.Size,
                                VolumeShadowCopy = volumeShadowCopy,
                                SourceVolume = sourceVolume,
                                IsDirectory = fileEnumInfo.IsDirectory,
                                IsReparsePoint = fileEnumInfo.IsReparsePoint,
                                IsSymbolicLink = fileEnumInfo.IsSymbolicLink,
                                FinalPath = fileEnumInfo.FinalPath
                            };

                            _log.Debug(result);
                            yield return result;
                        }
                    }
                }
            }
            // Logged only when the caller enumerates every file.
            _log.Debug("Exit " + nameof(VssService) + "." + nameof(EnumerateSnapshotFiles) + "()");
        }

        /// <summary>
        /// Runs the action, then checks writer status, and repeats while a retryable writer error
        /// remains, up to maxAttempts runs. With no options the defaults are 3 attempts and 60000
        /// ms between them. With the default of 3, the action runs at most three times. If errors
        /// persist after the last attempt, the method returns without throwing.
        /// </summary>
        private void RetryOnWriterState(Action action, params Guid[] selectedWriters)
        {
            bool IsRetryneeded = true;
            int attempts = 0;

            var maxAttempts = _options?.VssRertyableErrorAttempts ?? 3;
            var pollingTimeout = _options?.VssRertyableErrorPollingTimeout ?? 60_000;

            // attempts is incremented before the comparison, so with maxAttempts 3 it takes the
            // values 1 to 3; a maxAttempts of 0 or less means the action never runs.
            while (IsRetryneeded && ++attempts <= maxAttempts)
            {
                action.Invoke();
                IsRetryneeded = CheckWritersState(selectedWriters);

                if (IsRetryneeded)
                {
                    // Thread.Sleep takes milliseconds, so the polling setting is in milliseconds
                    // and blocks the calling thread.
                    System.Threading.Thread.Sleep(pollingTimeout);
                    _log.Debug($"Retrying {action.Method}");
                }
            }
        }
        /// <summary>
        /// Gathers fresh status for the given writers and keeps those whose HResultFailure is one
        /// of RetryableErrors. An empty selectedWriters array makes the join empty, so it returns
        /// false and no retry happens.
        /// </summary>
        private bool CheckWritersState(params Guid[] selectedWriters)
        {
            _log.Debug($"{nameof(VssService)}.{nameof(CheckWritersState)}");

            // ToArray runs the status iterator to its end, so FreeWriterStatus runs before this
            // method returns.
            var failedState = GetWritersState(selectedWriters)
                .Where(writerState => writerState.State != VSS_WRITER_STATE.VSS_WS_STABLE || writerState.State != VSS_WRITER_STATE.VSS_WS_WAITING_FOR_BACKUP_COMPLETE)
                .Join(RetryableErrors, writerState => writerState.HResultFailure, retryable => retryable, (writerState, retryable) => writerState)
                .ToArray();

            if (failedState.Length > 0)
            {
                _log.Debug($"Retryable writer states: " + string.Join('\n', failedState));
            }
            return failedState.Length > 0;
        }

        /// <summary>
        /// Marks every component of every given writer as backed up successfully; CompleteBackup
        /// calls it before BackupComplete.
        /// </summary>
        private void CompleteWriters(IEnumerable<VssWriterMetadata> writerMetadata)
        {
            _log.Debug(nameof(VssService) + "." + nameof(CompleteWriters) + "()");
            foreach (var metadata in writerMetadata)
                foreach (var component in metadata.Components)
                {
                    _vssBackupComponents.SetBackupSucceeded(
                        pidInstance: metadata.InstanceId,
                        writerId: metadata.WriterId,
                        componentType: component.ComponentType,
                        logicalPath: component.LogicalPath,
                        componentName: component.ComponentName,
                        backupSucceeded: true);
                }
            _log.Debug("Exit " + nameof(VssService) + "." + nameof(CompleteWriters) + "()");
        }

        /// <summary>
        /// Returns the unfiltered lazy iterator when nothing was selected, otherwise a materialized
        /// list. Writers keep metadata order, and a duplicated selected id duplicates that writer.
        /// </summary>
        public IEnumerable<VssWriterMetadata> GetSelectedWritersMetadata()
        {
            if (_selectedWriters == null || _selectedWriters.Length == 0)
            {
                return GetWritersMetadata();
            }
            return GetWritersMetadata()
                .Join(_selectedWriters, metadata => metadata.WriterId, selectedId => selectedId, (metadata, selectedId) => metadata)
                .ToList();
        }

        /// <summary>
        /// Registers each component with VSS; StartSnapshot calls it after StartSnapshotSet and
        /// before PrepareForBackup.
        /// </summary>
        private void AddComponents(IEnumerable<VssWriterMetadata> writerMetadata)
        {
            foreach (var metadata in writerMetadata)
                foreach (var component in metadata.Components)
                {
                    _log.Debug($"IVssBackupComponents.AddComponent({metadata.InstanceId}, {metadata.WriterId}, {component.ComponentType}, {component.LogicalPath}, {component.ComponentName})");
                    _vssBackupComponents.AddComponent(
                        metadata.InstanceId,
                        metadata.WriterId,
                        component.ComponentType,
                        component.LogicalPath,
                        component.ComponentName);
                }
            _log.Debug("Exit " + nameof(VssService) + "." + nameof(AddComponents) + "()");
        }

        /// <summary>
        /// Collects the volume path of every component file descriptor, removes duplicates
        /// case-insensitively, and adds each volume to the snapshot set once. For a volume device
        /// name, each path from GetMountPoints is mapped to the same snapshot id, so later lookups
        /// succeed whichever form a file path resolves to.
        /// </summary>
        private Dictionary<string, Guid> AddVolumes(IEnumerable<VssComponent> components)
        {
            var snapshots = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
            
            var files = components.SelectMany(component => new[] { component.Files, component.Databases, component.LogFiles }.SelectMany(f => f));
            var volumes = files.Select(f => f.GetVolumePath()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            
            foreach (var path in volumes)
            {
                _log.Debug("IVssBackupComponents.AddToSnapshotSet(Volume='" + path + "')");
                // Guid.Empty lets VSS choose the provider.
                _vssBackupComponents.AddToSnapshotSet(path, Guid.Empty, out var id);
                _log.Debug($"\t Volume '{path}' = SnapshotId '{id}'");
                // Indexer assignment is used so that a mount point equal to an existing key
                // overwrites it instead of throwing.
                snapshots[path] = id;

                if (path.IsVolumeDeviceName())
                {
                    foreach (var mountPath in path.GetMountPoints())
                    {
                        _log.Debug($"\t Mount point '{mountPath}' = SnapshotId '{id}'");
                        snapshots[mountPath] = id;
                    }
                }
            }
            _log.Debug("Exit " + nameof(VssService) + "." + nameof(AddVolumes) + "()");
            return snapshots;
        }

        /// <summary>
        /// Starts the operation, waits for it, reads its final HRESULT with QueryStatus, logs it as
        /// a VssErrorCode and passes it to checker. 0x7fffffff is int.MaxValue milliseconds, the
        /// longest wait.
        /// </summary>
        private void CallAsyncMethod(VssAsyncMethod method)
        {
            _log.Debug("Calling Async method " + method.Method);
            method(out var result);
            var res = 0;

            _log.Debug("Waiting Async method " + method.Method);
            result.Wait(0x7fffffff);

            result.QueryStatus(out var hrResultOfAsync, ref res);
            _log.Debug("Result of " + method.Method + " = " + (VssErrorCode)hrResultOfAsync);
            hrResultOfAsync = checker << hrResultOfAsync;
        }

        /// <summary>
        /// Returns the snapshot's device path, which EnumerateSnapshotFiles uses as the root of
        /// shadow copy paths.
        /// </summary>
        public string GetSnapshotDeviceObject(Guid snapshotId)
        {
            _vssBackupComponents.GetSnapshotProperties(snapshotId, out VSS_SNAPSHOT_PROP snapProps);
            return snapProps.SnapshotDeviceObject;
        }

        /// <summary>
        /// CreationTimestamp is read as a FILETIME and converted to a UTC DateTime.
        /// </summary>
        public DateTime GetSnapshotTime(Guid snapshotId)
        {
            _vssBackupComponents.GetSnapshotProperties(snapshotId, out VSS_SNAPSHOT_PROP snapProps);
            return DateTime.FromFileTimeUtc(snapProps.CreationTimestamp);
        }


        /// <summary>
        /// Re-reads the selected writers' metadata, so the gathered metadata must still be held.
        /// Each component is marked succeeded before BackupComplete runs.
        /// </summary>
        public void CompleteBackup()
        {
            _log.Debug(nameof(VssService) + "." + nameof(CompleteBackup) + "()");

            var writerMetadata = GetSelectedWritersMetadata();
            CompleteWriters(writerMetadata);

            CallAsyncMethod(_vssBackupComponents.BackupComplete);

            _vssBackupComponents.SaveAsXML(out var xml);
            _log.Debug("Exit " + nameof(VssService) + "." + nameof(CompleteBackup) + "()");
        }

        /// <summary>
        /// Does nothing unless Initialize got past InitializeForBackup.
        /// </summary>
        public void AbortBackup()
        {
            if (_initialized)
            {
                _log.Debug(nameof(VssService) + "." + nameof(AbortBackup) + "()");
                _vssBackupComponents.AbortBackup();
            }
        }

        /// <summary>
        /// Enumerates snapshot objects one at a time and writes each Type to the console; the loop
        /// ends when Next returns zero items.
        /// </summary>
        public void QuerySnapshots()
        {
            _vssBackupComponents.Query(
                Guid.Empty,
                VSS_OBJECT_TYPE.VSS_OBJECT_NONE,
                VSS_OBJECT_TYPE.VSS_OBJECT_SNAPSHOT,
                out var queryEnum);

            VSS_OBJECT_PROP prop;
            uint n;
            do
            {
                queryEnum.Next(1, out prop, out n);
                Console.WriteLine(prop.Type);
            } while (n != 0);
        }


        /// <summary>
        /// Frees gathered metadata and status, then releases the COM object. Setting the field to
        /// null makes a second call do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_vssBackupComponents != null)
            {
                _vssBackupComponents.FreeWriterMetadata();
                _vssBackupComponents.FreeWriterStatus();

                Marshal.ReleaseComObject(_vssBackupComponents);
                _vssBackupComponents = null;
            }
        }

        /// <summary>
        /// After this the COM field is null, so the instance cannot be used again.
        /// </summary>
        public void Dispose()
        {
            // Не изменяйте этот код. Разместите код очистки выше в методе Dispose(bool disposing).
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// Lazy; fnGet returns the raw descriptor pointer for an index, and GetVssWMFiledescInfo
        /// converts it. A COMException is logged and that index skipped, so the result can have
        /// fewer than countFiles entries.
        /// </summary>
        private IEnumerable<VssFileDesc> GetFiles(uint countFiles, Func<uint, IntPtr> fnGet)
        {
            for (var idx = 0U; idx < countFiles; idx++)
            {
                VssFileDesc fileDesc;
                try
                {
                    _ = checker << NativeMethods.GetVssWMFiledescInfo(fnGet(idx), out fileDesc);
                }
                catch (COMException e)
                {
                    _log.Error(nameof(NativeMethods.GetVssWMFiledescInfo), e);
                    continue;
                }
                yield return fileDesc;
            }
        }

        /// <summary>
        /// Same paging as the other overload, but for component-level getters; errors are logged
        /// under the getter's method name and that entry is skipped.
        /// </summary>
        private IEnumerable<VssFileDesc> GetFiles(IntPtr iUnknown, uint count, GetFileDelegate get)
        {
            for (uint i = 0; i < count; i++)
            {
                VssFileDesc fileDesc;
                try
                {
                    _ = checker << get(iUnknown, i, out fileDesc);
                }
                catch (COMException e)
                {
                    _log.Error(get.Method.Name, e);
                    continue;
                }
                yield return fileDesc;
            }
        }

        /// <summary>
        /// True when testPath equals parentPath or continues with a backslash right after it,
        /// compared case-insensitively. For example, C:\A is a parent of C:\A\b but not of C:\AB,
        /// and a null testPath gives false. With a trailing separator, C:\A\ tested against C:\A\b
        /// finds 'b' at index 5 and returns false, which is why ExcludeFolder trims separators.
        /// </summary>
        internal static bool IsParentFolder(string parentPath, string testPath)
        {
            if (testPath == null || parentPath.Length > testPath.Length || !testPath.StartsWith(parentPath, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return parentPath.Length == testPath.Length || testPath[parentPath.Length] == '\\';
        }
    }
}
