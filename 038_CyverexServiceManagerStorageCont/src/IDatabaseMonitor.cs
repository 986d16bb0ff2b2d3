/*
 * Contract for listing database sessions and for closing one session or all sleeping ones.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Storage;

namespace Cyverex.ServiceManager.Storage.Contracts;

public interface IDatabaseMonitor
{
    Task<IEnumerable<databaseSessionInfo>> GetSessionsAsync();
    Task<databaseSessionInfo> GetSessionAsync(int id);
    /// <summary>
    /// This method takes a short id, while GetSessionAsync takes an int, so callers must narrow ids
    /// before closing.
    /// </summary>
    Task CloseSessionAsync(short sessionId);
    Task CloseSleepingSessionsAsync();
}
