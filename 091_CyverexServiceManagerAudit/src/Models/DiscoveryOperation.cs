/*
 * Lists the three kinds of discovery operation: correlation, rediscovery and search.
 */
namespace Cyverex.ServiceManager.Audit.Models
{
    public enum DiscoveryOperation
    {
        Correlation,
        Rediscover,
        Search
    }
}
