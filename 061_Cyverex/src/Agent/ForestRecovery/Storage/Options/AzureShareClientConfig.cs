/*
 * Holds Azure share client options. When the nullable NetworkTimeout or MaxRetries is null,
 * StorageInitTask uses 2147483 seconds or 3 in its place.
 */
namespace Cyverex.Agent.ForestRecovery.Storage.Options
{
    public class AzureShareClientConfig
    {
        public int ConcurrentThreadCount { get; set; } = 4;
        public int RangeSizeMb { get; set; } = 4;
        public int SourceStreamPrefetchSizeMb { get; set; } = 20;
        public int? MaxRetries { get; set; }
        public int? Delay { get; set; }
        public int? MaxDelay { get; set; }
        public int? NetworkTimeout { get; set; }
    }
}
