/*
 * Size figures for a storage; each is nullable, so any of them may be absent.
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
