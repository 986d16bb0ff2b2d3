/*
 * Two-step retention query contract. PrepareQueryAsync builds a RetentionQuery from a path, skip
 * count, filter and ordering property, and ExecuteQueryAsync runs that query to produce a
 * RetentionResult.
 */
using Cyverex.ServiceManager.Storage.Contracts.Models;

namespace Cyverex.ServiceManager.Storage.Contracts;

public interface IDatabaseRetentionService
{
    Task<RetentionQuery> PrepareQueryAsync(
        string path,
        int skipCount,
        string filter,
        string orderProperty,
        CancellationToken cancellationToken);

    Task<RetentionResult> ExecuteQueryAsync(
        RetentionQuery query,
        CancellationToken cancellationToken);
}
