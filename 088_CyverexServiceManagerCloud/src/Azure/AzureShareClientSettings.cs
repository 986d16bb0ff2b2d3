/*
 * Tuning values for range uploads: parallel uploads, range size in MiB and prefetch size in MiB.
 */
namespace Cyverex.ServiceManager.Cloud.Azure
{
  internal class AzureShareClientSettings
  {
    public int ConcurrentThreadCount { get; set; } = 10;
    public int RangeSizeMb { get; set; } = 4;
    public int SourceStreamPrefetchSizeMb { get; set; } = 20;
  }
}
