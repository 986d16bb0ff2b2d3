/*
 * Snapshot of one storage location. It holds the location, capacity, free and used space as long
 * values, the backupSetMetadata entries listed for it, and a byte array of compressed metadata.
 * removeBackupCommandResult returns it as storage.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    public class localStorageInfo : GraphObject
    {
        public string? location
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        /// <summary>
        /// The three sizes are separate long properties, so this type does not tie usedSpace to
        /// capacity minus freeSpace.
        /// </summary>
        public long capacity
        {
            get => GetMember<long>();
            set => SetMember(value);
        }
        public long freeSpace
        {
            get => GetMember<long>();
            set => SetMember(value);
        }
        public long usedSpace
        {
            get => GetMember<long>();
            set => SetMember(value);
        }
        public Models.ForestRecovery.backupSetMetadata[]? backupSets
        {
            get => GetMember<Models.ForestRecovery.backupSetMetadata[]?>();
            set => SetMember(value);
        }
        public byte[]? compressedMetadata
        {
            get => GetMember<byte[]?>();
            set => SetMember(value);
        }
    }
}
