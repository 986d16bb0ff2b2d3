using System.Threading.Tasks;
using Cyverex.ServiceManager.Storage.Contracts.Models;

namespace Cyverex.ServiceManager.Storage.Contracts;

/// <summary>
/// Every timeout is optional and in seconds. Passing null leaves the timeout to the implementation.
/// </summary>
public interface IDatabaseMaintainer
{
    /// <summary>
    ///     Shrinks database size
    /// </summary>
    Task CompactAsync(int? timeoutSeconds = null);

    /// <summary>
    ///     Rebuilds index
    /// </summary>
    /// <param name="closeSessions">If true, sets database in single user mode to deny other connections and rollback their transactions</param>
    Task RebuildIndexAsync(IndexInfo index, bool closeSessions, int? timeoutSeconds = null);

    /// <summary>
    ///     Reorganize index
    /// </summary>
    Task ReorganizeIndexAsync(IndexInfo index, int? timeoutSeconds = null);
}
