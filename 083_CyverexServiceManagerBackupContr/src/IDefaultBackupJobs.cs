/*
 * Contract for managing the default backup jobs of a system. It finds, creates, enables, disables
 * and checks jobs. It also answers which backup configurations, templates and property selections
 * apply to an OData entity type.
 */
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.OData.Edm;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

namespace Cyverex.ServiceManager.Backup.Contracts;

public interface IDefaultBackupJobs
{
    /// <summary>
    /// If serviceType is omitted, serviceType.undefined is passed.
    /// </summary>
    Task<IEnumerable<job>> FindExistingJobsAsync(GraphObject system, serviceType serviceType = serviceType.undefined);

    Task CreateSystemJobsAsync(GraphObject system);

    Task DisableJobAsync(string jobId);

    Task EnableJobAsync(string jobId);

    Task CheckDeleteConditionsAsync(string jobId);

    /// <summary>
    /// Results pair each job with its action and target entity type.
    /// </summary>
    Task<IEnumerable<BackupJobDetails>> GetBackupConfigsAsync(GraphObject system,
        IEdmEntityType objectType);

    Task<IEnumerable<BackupJobTemplateDetails>> GetBackupTemplateConfigsAsync(IEdmEntityType objectType);

    /// <summary>
    /// This overload is scoped to one system; the one below takes only the entity type.
    /// </summary>
    Task<string[]> GetPropertySelectionAsync(GraphObject system, IEdmEntityType objectType);

    Task<string[]> GetPropertySelectionAsync(IEdmEntityType objectType);
}
