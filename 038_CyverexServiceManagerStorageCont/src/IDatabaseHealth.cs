/*
 * Contract for database health checks, including free-space and collection threshold checks.
 */
namespace Cyverex.ServiceManager.Storage.Contracts;

public interface IDatabaseHealth
{    
    Task CheckHealthAsync();
    Task CheckCollectionThresholdAsync(bool force);
    Task<bool> CheckSpaceReachedThresholdAsync();
    void Reset();
}
