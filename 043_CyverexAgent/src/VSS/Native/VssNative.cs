using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Cyverex.Agent.VSS.Native
{
    // The Volume Shadow Copy Service requester API (vsbackup.h, vss.h, vswriter.h) as VssService calls it:
    // the IVssBackupComponents object comes from the agent's native helper (nativeapi.dll), which also
    // reads the writer metadata components and file descriptions that have no COM type library.

    public enum VSS_SNAPSHOT_CONTEXT
    {
        VSS_CTX_BACKUP = 0,
        VSS_CTX_FILE_SHARE_BACKUP = 0x00000010,
        VSS_CTX_NAS_ROLLBACK = 0x00000019,
        VSS_CTX_APP_ROLLBACK = 0x00000009,
        VSS_CTX_CLIENT_ACCESSIBLE = 0x0000001d,
        VSS_CTX_CLIENT_ACCESSIBLE_WRITERS = 0x0000000d,
        VSS_CTX_ALL = unchecked((int)0xffffffff)
    }

    public enum VSS_BACKUP_TYPE
    {
        VSS_BT_UNDEFINED = 0,
        VSS_BT_FULL = 1,
        VSS_BT_INCREMENTAL = 2,
        VSS_BT_DIFFERENTIAL = 3,
        VSS_BT_LOG = 4,
        VSS_BT_COPY = 5,
        VSS_BT_OTHER = 6
    }

    public enum VSS_WRITER_STATE
    {
        VSS_WS_UNKNOWN = 0,
        VSS_WS_STABLE = 1,
        VSS_WS_WAITING_FOR_FREEZE = 2,
        VSS_WS_WAITING_FOR_THAW = 3,
        VSS_WS_WAITING_FOR_POST_SNAPSHOT = 4,
        VSS_WS_WAITING_FOR_BACKUP_COMPLETE = 5,
        VSS_WS_FAILED_AT_IDENTIFY = 6,
        VSS_WS_FAILED_AT_PREPARE_BACKUP = 7,
        VSS_WS_FAILED_AT_PREPARE_SNAPSHOT = 8,
        VSS_WS_FAILED_AT_FREEZE = 9,
        VSS_WS_FAILED_AT_THAW = 10,
        VSS_WS_FAILED_AT_POST_SNAPSHOT = 11,
        VSS_WS_FAILED_AT_BACKUP_COMPLETE = 12,
        VSS_WS_FAILED_AT_PRE_RESTORE = 13,
        VSS_WS_FAILED_AT_POST_RESTORE = 14,
        VSS_WS_FAILED_AT_BACKUPSHUTDOWN = 15
    }

    public enum VSS_COMPONENT_TYPE
    {
        VSS_CT_UNDEFINED = 0,
        VSS_CT_DATABASE = 1,
        VSS_CT_FILEGROUP = 2
    }

    public enum VSS_OBJECT_TYPE
    {
        VSS_OBJECT_UNKNOWN = 0,
        VSS_OBJECT_NONE = 1,
        VSS_OBJECT_SNAPSHOT_SET = 2,
        VSS_OBJECT_SNAPSHOT = 3,
        VSS_OBJECT_PROVIDER = 4
    }

    public enum VSS_USAGE_TYPE
    {
        VSS_UT_UNDEFINED = 0,
        VSS_UT_BOOTABLESYSTEMSTATE = 1,
        VSS_UT_SYSTEMSERVICE = 2,
        VSS_UT_USERDATA = 3,
        VSS_UT_OTHER = 4
    }

    public enum VSS_SOURCE_TYPE
    {
        VSS_ST_UNDEFINED = 0,
        VSS_ST_TRANSACTEDDB = 1,
        VSS_ST_NONTRANSACTEDDB = 2,
        VSS_ST_OTHER = 3
    }

    /// <summary>
    /// The VSS HRESULTs (vsserror.h) that VssService and ExceptionConverter name or print.
    /// </summary>
    public enum VssErrorCode
    {
        VSS_S_ASYNC_PENDING = 0x00042309,
        VSS_S_ASYNC_FINISHED = 0x0004230A,
        VSS_S_ASYNC_CANCELLED = 0x0004230B,
        VSS_E_BAD_STATE = unchecked((int)0x80042301),
        VSS_E_UNEXPECTED = unchecked((int)0x80042302),
        VSS_E_PROVIDER_ALREADY_REGISTERED = unchecked((int)0x80042303),
        VSS_E_PROVIDER_NOT_REGISTERED = unchecked((int)0x80042304),
        VSS_E_PROVIDER_VETO = unchecked((int)0x80042306),
        VSS_E_PROVIDER_IN_USE = unchecked((int)0x80042307),
        VSS_E_OBJECT_NOT_FOUND = unchecked((int)0x80042308),
        VSS_E_VOLUME_NOT_SUPPORTED = unchecked((int)0x8004230C),
        VSS_E_OBJECT_ALREADY_EXISTS = unchecked((int)0x8004230D),
        VSS_E_VOLUME_NOT_SUPPORTED_BY_PROVIDER = unchecked((int)0x8004230E),
        VSS_E_UNEXPECTED_PROVIDER_ERROR = unchecked((int)0x8004230F),
        VSS_E_CORRUPT_XML_DOCUMENT = unchecked((int)0x80042310),
        VSS_E_INVALID_XML_DOCUMENT = unchecked((int)0x80042311),
        VSS_E_MAXIMUM_NUMBER_OF_VOLUMES_REACHED = unchecked((int)0x80042312),
        VSS_E_FLUSH_WRITES_TIMEOUT = unchecked((int)0x80042313),
        VSS_E_HOLD_WRITES_TIMEOUT = unchecked((int)0x80042314),
        VSS_E_UNEXPECTED_WRITER_ERROR = unchecked((int)0x80042315),
        VSS_E_SNAPSHOT_SET_IN_PROGRESS = unchecked((int)0x80042316),
        VSS_E_MAXIMUM_NUMBER_OF_SNAPSHOTS_REACHED = unchecked((int)0x80042317),
        VSS_E_WRITER_INFRASTRUCTURE = unchecked((int)0x80042318),
        VSS_E_WRITER_NOT_RESPONDING = unchecked((int)0x80042319),
        VSS_E_WRITER_ALREADY_SUBSCRIBED = unchecked((int)0x8004231A),
        VSS_E_UNSUPPORTED_CONTEXT = unchecked((int)0x8004231B),
        VSS_E_VOLUME_IN_USE = unchecked((int)0x8004231D),
        VSS_E_MAXIMUM_DIFFAREA_ASSOCIATIONS_REACHED = unchecked((int)0x8004231E),
        VSS_E_INSUFFICIENT_STORAGE = unchecked((int)0x8004231F),
        VSS_E_NO_SNAPSHOTS_IMPORTED = unchecked((int)0x80042320),
        VSS_E_WRITERERROR_INCONSISTENTSNAPSHOT = unchecked((int)0x800423F0),
        VSS_E_WRITERERROR_OUTOFRESOURCES = unchecked((int)0x800423F1),
        VSS_E_WRITERERROR_TIMEOUT = unchecked((int)0x800423F2),
        VSS_E_WRITERERROR_RETRYABLE = unchecked((int)0x800423F3),
        VSS_E_WRITERERROR_NONRETRYABLE = unchecked((int)0x800423F4),
        VSS_E_WRITERERROR_RECOVERY_FAILED = unchecked((int)0x800423F5)
    }

    /// <summary>
    /// One IVssWMFiledesc: the path, the file specification under it and whether subfolders count.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct VssFileDesc
    {
        [MarshalAs(UnmanagedType.BStr)] public string Path;
        [MarshalAs(UnmanagedType.BStr)] public string FileSpec;
        [MarshalAs(UnmanagedType.BStr)] public string AlternateLocation;
        [MarshalAs(UnmanagedType.U1)] public bool IsRecursive;

        /// <summary>
        /// The folder the specification applies to, with environment variables expanded.
        /// </summary>
        public string GetFilePath()
        {
            return Environment.ExpandEnvironmentVariables(Path ?? string.Empty);
        }

        public override string ToString()
        {
            return $"{Path}\\{FileSpec} Recursive: {IsRecursive}";
        }
    }

    public struct VssWriterMetadata
    {
        public Guid InstanceId;
        public Guid WriterId;
        public string WriterName;
        public VSS_USAGE_TYPE UsageType;
        public VSS_SOURCE_TYPE SourceType;
        public VssFileDesc[] IncludeFiles;
        public VssFileDesc[] ExcludeFiles;
        public VssComponent[] Components;

        public override string ToString()
        {
            return $"Writer '{WriterName}' {WriterId} Instance {InstanceId} Usage {UsageType} Source {SourceType}";
        }
    }

    public struct VssWriterState
    {
        public Guid InstanceId;
        public Guid WriterId;
        public string WriterName;
        public VSS_WRITER_STATE State;
        public VssErrorCode HResultFailure;

        public override string ToString()
        {
            return $"Writer '{WriterName}' {WriterId} Instance {InstanceId} State {State} Failure {HResultFailure}";
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct VSS_SNAPSHOT_PROP
    {
        public Guid SnapshotId;
        public Guid SnapshotSetId;
        public int SnapshotsCount;
        [MarshalAs(UnmanagedType.LPWStr)] public string SnapshotDeviceObject;
        [MarshalAs(UnmanagedType.LPWStr)] public string OriginalVolumeName;
        [MarshalAs(UnmanagedType.LPWStr)] public string OriginatingMachine;
        [MarshalAs(UnmanagedType.LPWStr)] public string ServiceMachine;
        [MarshalAs(UnmanagedType.LPWStr)] public string ExposedName;
        [MarshalAs(UnmanagedType.LPWStr)] public string ExposedPath;
        public Guid ProviderId;
        public int SnapshotAttributes;
        public long CreationTimestamp;
        public int Status;
    }

    /// <summary>
    /// VSS_OBJECT_PROP: the object type and, for snapshots, the snapshot's properties (the union's
    /// larger member).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct VSS_OBJECT_PROP
    {
        public VSS_OBJECT_TYPE Type;
        public VSS_SNAPSHOT_PROP Snapshot;
    }

    [ComImport, Guid("507C37B4-CF5B-4e95-B0AF-14EB9767467E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVssAsync
    {
        void Cancel();

        void Wait(uint milliseconds);

        void QueryStatus(out int hrResult, ref int reserved);
    }

    [ComImport, Guid("AE1C7110-2F60-11d3-8A39-00C04F72D8E3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVssEnumObject
    {
        [PreserveSig]
        int Next(uint celt, out VSS_OBJECT_PROP rgelt, out uint fetched);

        void Skip(uint celt);

        void Reset();

        void Clone(out IVssEnumObject enumObject);
    }

    [ComImport, Guid("902fcf7f-b7fd-42f8-81f1-b2e400b1e5bd"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVssExamineWriterMetadata
    {
        void GetIdentity(out Guid instanceId, out Guid writerId, [MarshalAs(UnmanagedType.BStr)] out string writerName, out VSS_USAGE_TYPE usage, out VSS_SOURCE_TYPE source);

        void GetFileCounts(out uint includeFiles, out uint excludeFiles, out uint components);

        void GetIncludeFile(uint file, out IntPtr fileDesc);

        void GetExcludeFile(uint file, out IntPtr fileDesc);

        void GetComponent(uint component, out IntPtr writerComponent);
    }

    /// <summary>
    /// IVssBackupComponents in vtable order up to EnableWriterClasses; the slots VssService does not
    /// call are kept as placeholders so the ones it calls stay at their places.
    /// </summary>
    [ComImport, Guid("665c1d5f-c218-414d-a05d-7fef5f9d5c86"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVssBackupComponents
    {
        void GetWriterComponentsCount(out uint components);
        void GetWriterComponents(uint writer, out IntPtr writerComponents);
        void InitializeForBackup([MarshalAs(UnmanagedType.BStr)] string xml);
        void SetBackupState([MarshalAs(UnmanagedType.U1)] bool online, [MarshalAs(UnmanagedType.U1)] bool completedSuccessfully, VSS_BACKUP_TYPE backupType, [MarshalAs(UnmanagedType.U1)] bool A6);
        void InitializeForRestore([MarshalAs(UnmanagedType.BStr)] string xml);
        void SetRestoreState(int restoreType);
        void GatherWriterMetadata(out IVssAsync result);
        void GetWriterMetadataCount(out uint writers);
        void GetWriterMetadata(uint writer, out Guid writerInstance, out IVssExamineWriterMetadata metadata);
        void FreeWriterMetadata();
        void AddComponent(Guid instanceId, Guid writerId, VSS_COMPONENT_TYPE componentType, [MarshalAs(UnmanagedType.LPWStr)] string logicalPath, [MarshalAs(UnmanagedType.LPWStr)] string componentName);
        void PrepareForBackup(out IVssAsync result);
        void AbortBackup();
        void GatherWriterStatus(out IVssAsync result);
        void GetWriterStatusCount(out uint writers);
        void FreeWriterStatus();
        void GetWriterStatus(uint writerIndex, out Guid pidInstance, out Guid pidWriter, [MarshalAs(UnmanagedType.BStr)] out string pbstrWriter, out VSS_WRITER_STATE pvssWriterState, out VssErrorCode pvhrResultFailure);
        void SetBackupSucceeded(Guid pidInstance, Guid writerId, VSS_COMPONENT_TYPE componentType, [MarshalAs(UnmanagedType.LPWStr)] string logicalPath, [MarshalAs(UnmanagedType.LPWStr)] string componentName, [MarshalAs(UnmanagedType.U1)] bool backupSucceeded);
        void SetBackupOptions(IntPtr a1, IntPtr a2, IntPtr a3, IntPtr a4, IntPtr a5);
        void SetSelectedForRestore(IntPtr a1, IntPtr a2, IntPtr a3, IntPtr a4, IntPtr a5, IntPtr a6);
        void SetRestoreOptions(IntPtr a1, IntPtr a2, IntPtr a3, IntPtr a4, IntPtr a5);
        void SetAdditionalRestores(IntPtr a1, IntPtr a2, IntPtr a3, IntPtr a4, IntPtr a5, IntPtr a6);
        void SetPreviousBackupStamp(IntPtr a1, IntPtr a2, IntPtr a3, IntPtr a4, IntPtr a5);
        void SaveAsXML([MarshalAs(UnmanagedType.BStr)] out string xml);
        void BackupComplete(out IVssAsync result);
        void AddAlternativeLocationMapping(IntPtr a1, IntPtr a2, IntPtr a3, IntPtr a4, IntPtr a5, IntPtr a6);
        void AddRestoreSubcomponent(IntPtr a1, IntPtr a2, IntPtr a3, IntPtr a4, IntPtr a5, IntPtr a6, IntPtr a7);
        void SetFileRestoreStatus(IntPtr a1, IntPtr a2, IntPtr a3, IntPtr a4, IntPtr a5);
        void AddNewTarget(IntPtr a1, IntPtr a2, IntPtr a3, IntPtr a4, IntPtr a5, IntPtr a6, IntPtr a7, IntPtr a8);
        void SetRangesFilePath(IntPtr a1, IntPtr a2, IntPtr a3, IntPtr a4, IntPtr a5, IntPtr a6);
        void PreRestore(out IVssAsync result);
        void PostRestore(out IVssAsync result);
        void SetContext(int context);
        void StartSnapshotSet(out Guid snapshotSetId);
        void AddToSnapshotSet([MarshalAs(UnmanagedType.LPWStr)] string volumeName, Guid providerId, out Guid snapshotId);
        void DoSnapshotSet(out IVssAsync result);
        void DeleteSnapshots(Guid sourceObjectId, VSS_OBJECT_TYPE sourceObjectType, [MarshalAs(UnmanagedType.Bool)] bool forceDelete, out int deletedSnapshots, out Guid nondeletedSnapshotId);
        void ImportSnapshots(out IVssAsync result);
        void BreakSnapshotSet(Guid snapshotSetId);
        void GetSnapshotProperties(Guid snapshotId, out VSS_SNAPSHOT_PROP properties);
        void Query(Guid queriedObjectId, VSS_OBJECT_TYPE queriedObjectType, VSS_OBJECT_TYPE returnedObjectsType, out IVssEnumObject enumObject);
        void IsVolumeSupported(Guid providerId, [MarshalAs(UnmanagedType.LPWStr)] string volumeName, [MarshalAs(UnmanagedType.Bool)] out bool supportedByThisProvider);
        void DisableWriterClasses([MarshalAs(UnmanagedType.LPArray)] Guid[] writerClassIds, uint classIds);
        void EnableWriterClasses([MarshalAs(UnmanagedType.LPArray)] Guid[] writerClassIds, uint classIds);
    }

    /// <summary>
    /// The exports of the agent's native helper (nativeapi.dll, beside SecurNativeApi's calls): it
    /// creates the backup components and reads the IVssWMComponent and IVssWMFiledesc objects.
    /// Each returns an HRESULT.
    /// </summary>
    public static class NativeMethods
    {
        private const string NativeApiDll = "nativeapi.dll";

        [DllImport(NativeApiDll)]
        public static extern int CreateVssBackupComponentsProxy(out IVssBackupComponents backupComponents);

        [DllImport(NativeApiDll)]
        public static extern int GetComponentType(IntPtr component, out VSS_COMPONENT_TYPE componentType);

        [DllImport(NativeApiDll)]
        public static extern int GetComponentName(IntPtr component, [MarshalAs(UnmanagedType.BStr)] out string componentName);

        [DllImport(NativeApiDll)]
        public static extern int GetPathInfo(IntPtr component, [MarshalAs(UnmanagedType.BStr)] out string logicalPath);

        [DllImport(NativeApiDll)]
        public static extern int GetLogicalPath(IntPtr component, uint file, out VssFileDesc fileDesc);

        [DllImport(NativeApiDll)]
        public static extern int GetDatabase(IntPtr component, uint file, out VssFileDesc fileDesc);

        [DllImport(NativeApiDll)]
        public static extern int GetDatabaseLogFile(IntPtr component, uint file, out VssFileDesc fileDesc);

        [DllImport(NativeApiDll)]
        public static extern int GetVssWMFiledescInfo(IntPtr fileDesc, out VssFileDesc info);

        [DllImport(NativeApiDll)]
        public static extern uint Release(IntPtr unknown);
    }
}
