/*
 * Storage figures in which each of capacity, used and free space may be null, so callers must
 * check each one before use.
 */
namespace Cyverex.ServiceManager.Storage.Management.Contracts
{
    public class StorageSize
    {
        public long? Capacity { get; set; }
        public long? UsedSpace { get; set; }
        public long? FreeSpace { get; set; }
    }
}
