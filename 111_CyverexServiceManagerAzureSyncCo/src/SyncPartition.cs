/*
 * Plain data holder for a partition, with two string properties.
 */
namespace Cyverex.ServiceManager.AzureSync.Contracts
{
    public class SyncPartition
    {
        public string DN { get; set; }

        public string Name { get; set; }
    }
}
