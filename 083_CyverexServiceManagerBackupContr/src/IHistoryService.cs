/*
 * Contract for looking up history storage details of OData entity types. It resolves history
 * paths, partition paths and types, and navigation properties. It returns per-type history info
 * and the systems whose data was collected.
 */
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.OData.Edm;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Backup.Models;

namespace Cyverex.ServiceManager.Backup.Contracts;

public interface IHistoryService
{
    Task<string> GetHistoryPathAsync(IRequestPath objectPath);
    Task<IEnumerable<string>> GetNavigationPropsAsync(IEdmEntityType edmEntityType);
    /// <summary>
    /// Each partition lookup comes as an overload taking a type name or an EDM type.
    /// </summary>
    Task<string> GetPartitionPathAsync(string entityType);
    Task<string> GetPartitionPathAsync(IEdmEntityType edmEntityType);
    Task<string> GetPartitionTypeAsync(string entityType);

    /// <summary>
    /// The returned info bundles the partition, link names and entity type.
    /// </summary>
    Task<EntityHistoryInfo> GetEntityInfoAsync(IEdmEntityType edmEntityType);
    Task<EntityHistoryInfo> GetEntityInfoAsync(string entityType);
    Task<IEnumerable<EntityHistoryInfo>> GetEntityInfosAsync();
    Task<IEnumerable<string>> GetCollectedSystemsAsync();

    Task<bool> HasHistoryAsync(IEdmEntityType edmEntityType);
    Task<bool> HasHistoryAsync(string edmEntityType);
}
