/*
 * Plain value holder for one writer component: its identity, its flags, and three file-descriptor
 * lists.
 */
using System.Linq;
using Cyverex.Agent.VSS.Native;

namespace Cyverex.Agent.VSS
{
    public struct VssComponent
    {
        public VSS_COMPONENT_TYPE ComponentType;
        public string LogicalPath;
        public string ComponentName;
        public string Caption;

        public bool IsRestoreMetadata;
        public bool IsNotifyOnBackupComplete;
        public bool IsSelectable;
        public bool IsSelectableForRestore;
        public uint ComponentFlags;
        public VssFileDesc[] Files, Databases, LogFiles;

        /// <summary>
        /// string.Join puts "\r\n\t" only between elements, so Files [a, b] prints "a", a line
        /// break, then a tab and "b". The first entry is not indented, and each element uses its
        /// own ToString.
        /// </summary>
        public override string ToString()
        {
            return $" Component '{ComponentName}'; LogicalPath: {LogicalPath}; Caption:'{Caption}'; " +
                $"IsSelectable {IsSelectable}; IsSelectableForRestore {IsSelectableForRestore}; IsRestoreMetadata {IsRestoreMetadata}; IsNotifyOnBackupComplete {IsNotifyOnBackupComplete}" +
                $"\r\nFiles:\r\n" +
                $"{string.Join("\r\n\t", Files)}" +
                $"\r\nDatabases:\r\n" +
                $"{string.Join("\r\n\t", Databases)}" +
                $"\r\nLogFiles:\r\n" +
                $"{string.Join("\r\n\t", LogFiles)}";
        }
    }
}
