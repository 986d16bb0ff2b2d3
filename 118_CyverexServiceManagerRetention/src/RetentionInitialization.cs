/*
 * Sets up retention when the service starts. It loads the default retention rules from the
 * RetentionRules.json template and creates or updates a system retention job. That job runs daily
 * at midnight and holds a retention action and a storage health action. Each of these two steps
 * catches its own failure and logs it as a warning, so a failed rule load does not stop the job
 * from being created. The upgrade path uses the stored contract version to apply one-time fixes to
 * an existing retention job found by name or object type. Its two checks are independent, so
 * upgrading from 100 runs both fixes, in order.
 */
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Retention;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using EnsureThat;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Retention
{
    /// <summary>
    /// Initialization class for retention.
    /// </summary>
    /// <seealso cref="Cyverex.ServiceManager.Service.Contracts.IInitializationTask" />
    public class RetentionInitialization : IInitializationTask, IContractUpgrader
    {
        readonly IRequestService requestService;
        readonly ITemplateLoader templateLoader;
        readonly IJobServices jobsService;
        readonly ILog logger;

        /// <summary>
        /// By default, run the job every day at midnight.
        /// </summary>
        readonly schedule retentionSchedule = new dailySchedule
        {
            period = 1,
            startTime = new TimeOfDay(0, 0, 0, 0).ToUtc()
        };

        /// <summary>
        /// Initializes a new instance of the <see cref="RetentionInitialization"/> class.
        /// </summary>
        public RetentionInitialization(IRequestService requestService, IJobServices jobsService, ITemplateLoader templateLoader, ILog logger)
        {
            this.requestService = requestService;
            this.templateLoader = templateLoader;
            this.jobsService = jobsService;
            this.logger = logger;
        }

        public async Task InitializeAsync()
        {
            // Restore rules from templates

            try
            {
                await templateLoader.LoadEntitiesAsync<retentionRule>("RetentionRules.json");
            }
            catch (Exception e)
            {
                logger.Warn($"Failed to create default retention rules:", e);
            }

            try
            {
                // Passes UpdateBehaviour.Always with the job that AllocateJobTemplate builds, so
                // the schedule and action list defined there are the values given to the jobs
                // service on every initialization.
                await jobsService.CreateOrUpdateSystemJobAsync(AllocateJobTemplate(), UpdateBehaviour.Always, false, false, true);
            }
            catch (Exception e)
            {
                logger.Warn($"Failed to create default retention job:", e);
            }
        }

        public async Task UpgradeAsync(int currentVersion, int newVersion)
        {
            // Versions below 117 get the missing storage health action. Versions from 117 up to
            // 254 skip this step but still get the template id fix below.
            if (currentVersion < 117)
            {
                await UpgradeVersion116Async();
            }

            if (currentVersion < 255)
            {
                await UpgradeJobTemplateIdAsync();
            }
        }

        job AllocateJobTemplate()
        {
            var job = new retentionJob
            {
                name = Messages.Retention_JobName,
                description = Messages.Retention_JobDescription,
                templateId = "DF61DE17-72EB-49B1-B49E-27223CCD33D7",
                actions = new actionConfig[]
                {
                    new retentionActionConfig
                    {
                        // Action order here is retention first, then the storage health check.
                        name = Messages.Retention_ActionName,
                        disabled = false
                    },
                    new storageHealthActionConfig
                    {
                        name = Messages.Storage_HealthCheckActionName,
                        disabled = false
                    }
                },
                schedule = retentionSchedule
            };

            return job;
        }

        /// <summary>
        /// Gets the existing job by name.
        /// </summary>
        /// <returns></returns>
        async Task<retentionJob> GetExistingJobByNameAsync()
        {
            // The filter matches on the localized job name or on the retention job object type, so
            // a job whose name no longer matches is still found by its type. Only the first match
            // is used.
            var queryOptions = new QueryOption[]
            {
                    new FilterOption($"name eq '{UriHelper.EscapeValue(Messages.Retention_JobName)}' or objectType eq 'cyverex.graph.retentionJob'")
            };

            var job = await requestService.SearchFirstAsync<retentionJob>(GraphPath.Jobs, null, queryOptions);

            return job;
        }

        /// <summary>
        /// Adds the storage health action to an existing retention job that lacks it.
        /// </summary>
        async Task UpgradeVersion116Async()
        {
            try
            {
                var job = await GetExistingJobByNameAsync();

                if (job == null)
                    return;

                // If the job has no actions collection, the result is null and the job is left
                // unchanged.
                var actions = job.GetAsGraphCollection("actions")?.ToList();

                if (actions != null)
                {
                    // If the storage health actions is not in the collection

                    if (!actions.Any(r => r.GetObjectType() == "cyverex.graph.storageHealthActionConfig"))
                    {
                        // The type check before this makes the step idempotent: running the
                        // upgrade again does not add a second storage health action.
                        actions.Add(new storageHealthActionConfig() { name = Messages.Storage_HealthCheckActionName, disabled = false });

                        // The update object carries only the actions property, holding the
                        // existing entries plus the new one.
                        var jobUpdate = new GraphObject();

                        jobUpdate.Set("actions", actions);

                        await requestService.UpdateAsync(job.GetObjectPath(), jobUpdate);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Warn("Failed to upgrade the retention job.", e);
            }
        }

        /// <summary>
        /// Fix incorrect template id in existing job.
        /// </summary>
        async Task UpgradeJobTemplateIdAsync()
        {
            try
            {
                var job = await GetExistingJobByNameAsync();

                // Only a job with a null or empty templateId is updated; an existing non-empty id
                // is left as it is.
                if (job != null && string.IsNullOrEmpty(job.templateId))
                {
                    var jobUpdate = new GraphObject();

                    jobUpdate.Set("templateId", "DF61DE17-72EB-49B1-B49E-27223CCD33D7");

                    // The path is built from the Jobs collection and the job id, whereas
                    // UpgradeVersion116Async uses the object's own path.
                    await requestService.UpdateAsync(GraphPath.Build(GraphPath.Jobs, job.GetId()), jobUpdate);
                }
            }
            catch (Exception e)
            {
                // The failure is logged as a warning and not rethrown, so UpgradeAsync finishes
                // normally.
                logger.Warn("Failed to upgrade the migration job.", e);
            }
        }
    }
}
