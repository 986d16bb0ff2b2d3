using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.History;

namespace Cyverex.ServiceManager.Backup.Contracts;

/// <summary>
/// Manages an auxiliary history of created objects.
/// </summary>
public interface IRecreateHistoryService
{
    /// <summary>
    /// Creates a historical record. 
    /// </summary>
    Task CreateAsync(GraphObject lastState, string createOriginalId);

    /// <summary>
    /// Query a historical record. 
    /// </summary>
    Task<creationHistoryItem> QueryAsync(string objectType, string originalId);

    /// <summary>
    /// Query a historical record. 
    /// </summary>
    Task<creationHistoryItem> QueryLastCreatedAsync(string objectType, string lastStateId);
}
