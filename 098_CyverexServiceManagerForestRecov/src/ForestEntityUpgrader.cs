/*
 * Backfills a top-level localBackupPath onto existing domain-controller backup jobs during a
 * contract upgrade. UpgradeAsync fetches every job of that type in one search, then for each job
 * in turn reads the path from its controllers backup action config and patches the job only when
 * the job has no path of its own. A failed patch is logged and skipped, so the upgrade continues
 * with the remaining jobs.
 */
namespace Cyverex.ServiceManager.ForestRecovery;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using log4net;

using Logging.Contracts;

using Provider.Contracts;
using Provider.Contracts.Query;
using Provider.Contracts.Requests;

using ServiceManager.Schema.Contracts;
using ServiceManager.Schema.Contracts.Models;
using ServiceManager.Schema.Contracts.Models.Jobs;
using ServiceManager.Schema.Contracts.Extensions;

using Storage.Contracts;

/// <summary>
/// Represents a service that upgrdes forest recovery entities.
/// </summary>
public class ForestEntityUpgrader : IContractUpgrader
{
    private readonly ILog logger;
    private readonly ISchema schema;
    private readonly IRequestService requestService;

    /// <summary>
    /// Constructor.
    /// </summary>
    public ForestEntityUpgrader(IRequestService requestService, ISchema schema, ILog logger)
    {
        this.requestService = requestService;
        this.logger = logger;
        this.schema = schema;
    }

    /// <summary>
    /// Upgrades the contract.
    /// </summary>
    /// <param name="currentVersion">The current version.</param>
    /// <param name="newVersion">The new version.</param>
    public async Task UpgradeAsync(int currentVersion, int newVersion)
    {
        var dcBackupJobs = await GetJobsAsync("cyverex.graph.domainControllersBackupJob");
        foreach (var dcBackupJob in dcBackupJobs)
        {
            await UpdateLocalBackupPath(dcBackupJob);
        }
    }

    /// <summary>
    /// Only the first action whose object type is the controllers backup config is read; a job
    /// without such an action is left unchanged.
    /// </summary>
    private async Task UpdateLocalBackupPath(job job)
    {
        var controllersActionConfig = job.GetAsGraphCollection(nameof(job.actions))
          .Where(a => a.GetObjectType() == "cyverex.graph.controllersBackupActionConfig")
          .FirstOrDefault();

        if (controllersActionConfig is not null)
        {
            var backupPath = controllersActionConfig.Get<string?>("localBackupPath", null);
            var currentBackupPath = job.Get<string?>("localBackupPath", null);

            // Copies only when the action has a non-empty path and the job's own is null or empty,
            // so an existing job value is never overwritten and rerunning the upgrade after a
            // successful patch sends nothing.
            if (!string.IsNullOrEmpty(backupPath) && string.IsNullOrEmpty(currentBackupPath))
            {
                // The patch holds just this one property, so the job's other fields stay as
                // stored.
                var patch = new GraphObject();
                patch.Set("localBackupPath", backupPath, false);
                await UpdateJobsAsync(job, patch);
            }
        }
    }

    private async Task UpdateJobsAsync(GraphObject job, GraphObject patch)
    {
        // Exceptions are caught and logged as a warning rather than rethrown, so one failing job
        // does not stop the loop or fail UpgradeAsync.
        try
        {
            await requestService.UpdateAsync(GraphPath.Build(GraphPath.Jobs, job.GetId()), patch, true, ExecutionFlow.limited);

        }
        catch (Exception ex)
        {
            logger.Warn($"Failed to upgrade audit job '{job.GetName()}'.", ex);
        }
    }

    private Task<List<job>> GetJobsAsync(string jobTypeName)
    {
        var queryOptions = new QueryOption[]
        {
            new FilterOption("objectType eq '" + jobTypeName + "'")
        };

        return requestService.SearchAllAsync<job>(GraphPath.Jobs, options: queryOptions);
    }
}
