/*
 * Makes sure one system maintenance job exists among the graph jobs and migrates its configuration
 * during contract upgrades. At initialization it searches the jobs path for a job with the
 * localized maintenance name or the maintenance object type, and creates one only when the search
 * returns nothing. During an upgrade, version thresholds pick the migrations: below 86 the stored
 * job is merged with freshly built defaults, and below 117 a storage health action is added if it
 * is missing. Creation and the first migration both build the job with CreateJob, so they share
 * the same defaults and the schedule field.
 */
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Storage.Maintenance
{
    public class MaintenanceInitialization : IInitializationTask, IContractUpgrader
    {
        private const string jobTemplateId = "012DCC60-8A58-4285-98D8-9A7F603F1A2A";
        private readonly ILog logger;
        private readonly IRequestService requestService;
        private readonly IDatabaseConnectionService connectionService;
        /// <summary>
        /// Weekly schedule for Saturday at 02:00, passed through ToUtc, assigned to every job that
        /// CreateJob builds.
        /// </summary>
        private readonly schedule maintenanceSchedule =
            new weeklySchedule
            {
                days = new[] { dayOfWeek.saturday },
                startTime = new Microsoft.OData.Edm.TimeOfDay(2, 0, 0, 0).ToUtc()
            };

        public MaintenanceInitialization(IRequestService requestService, IDatabaseConnectionService connectionService, ILog logger)
        {
            this.requestService = requestService;
            this.logger = logger;
            this.connectionService = connectionService;
        }

        public async Task InitializeAsync()
        {
            try
            {
                await CreateDefaultJobAsync();
            }
            catch (Exception e)
            {
                // The exception is only logged, so InitializeAsync does not fault when the search
                // or the create request fails.
                logger.Warn($"Failed to create default maintenance job:", e);
            }
        }

        public async Task UpgradeAsync(int currentVersion, int newVersion)
        {
            // The thresholds are tested independently and in this order. From version 80 both
            // migrations run, the merge first and then the 116 step; from 100 only the second
            // runs; from 117 or above neither runs.
            if (currentVersion < 86)
                await UpgradeJobAsync();

            if (currentVersion < 117)
                await UpgradeVersion116Async();
        }

        private async Task CreateDefaultJobAsync()
        {
            var job = await GetExistingJobAsync();

            // A match on either filter clause counts as existing, so any job with the maintenance
            // name or the maintenance type prevents a second one from being created.
            if (job != null)
            {
                logger.Info($"Maintenance job already exists");
                return;
            }

            logger.Info("Creating default maintenance job");

            await requestService.CreateAsync(GraphPath.Jobs, CreateJob());
        }

        private async Task<GraphObject> GetExistingJobAsync()
        {
            // The name is escaped before it is placed between single quotes in the filter, and the
            // "or" accepts a match on name or on type. Only the first result is used.
            var options =
                new QueryOption[]
                {
                    new FilterOption($"name eq '{UriHelper.EscapeValue(Messages.Storage_MaintenanceJob)}' or objectType eq 'cyverex.graph.maintenanceJob'")
                };

            return await requestService.SearchFirstAsync(GraphPath.Jobs, options: options);
        }

        private job CreateJob()
        {
            return
                new maintenanceJob
                {
                    name = Messages.Storage_MaintenanceJob,
                    description = Messages.Storage_MaintenanceJobDescription,
                    templateId = jobTemplateId,
                    configured = true,
                    categories =
                        new[]
                        {
                            new objectCategory
                            {
                                name = "JobCategory",
                                value = "System"
                            }
                        },
                    actions =
                        new actionConfig[]
                        {
                            new maintenanceActionConfig
                            {
                                name = Messages.Storage_MaintenanceActionName,
                                indexRebuildFragmentation = 50,
                                indexReorganizationFragmentation = 15,
                                processInactiveSessions = true,
                                databaseShrinkUsedSpacePercentage = 90,
                                disabled = false,
                                version = 1
                            },
                            new storageHealthActionConfig
                            {
                                name = Messages.Storage_HealthCheckActionName,
                                disabled = false
                            }
                        },
                    schedule = maintenanceSchedule,
                    systemEntity = true
                };
        }

        private async Task UpgradeJobAsync()
        {
            try
            {
                var job = await GetExistingJobAsync();

                if (job != null)
                {
                    // The defaults from CreateJob are merged into the stored object, and the whole
                    // job is then written back to its own object path.
                    job.Merge(CreateJob());
                    await requestService.UpdateAsync(job.GetObjectPath(), job);
                }
            }
            catch (Exception e)
            {
                logger.Warn("Failed to upgrade the maintenance job.", e);
            }
        }

        private async Task UpgradeVersion116Async()
        {
            try
            {
                var job = await GetExistingJobAsync();

                if (job != null)
                {
                    // The null-conditional covers a job without an actions collection, and that
                    // case skips this migration.
                    var actions = job.GetAsGraphCollection("actions")?.ToList();

                    if (actions != null)
                    {
                        // An existing storage health action marks the job as already migrated, so
                        // running this again neither re-sends the update nor adds a duplicate
                        // action.
                        if (!actions.Any(c => c.GetObjectType() == "cyverex.graph.storageHealthActionConfig"))
                        {
                            // Only an entry that is materialized as maintenanceActionConfig gets
                            // the shrink settings adjusted. Without one, the health action is
                            // still appended.
                            var maintenanceConfig = actions.OfType<maintenanceActionConfig>().FirstOrDefault();

                            if (maintenanceConfig != null)
                            {
                                maintenanceConfig.databaseShrinkUsedSpacePercentage = 90;
                                // Drops the databaseShrinkLimit property, which is replaced by the
                                // shrink percentage set just above.
                                maintenanceConfig.Remove("databaseShrinkLimit");
                            }

                            actions.Add(
                                new storageHealthActionConfig
                                {
                                    name = Messages.Storage_HealthCheckActionName,
                                    disabled = false
                                });

                            // The update carries a new object that holds only the actions
                            // collection, so no other field of the stored job is part of this
                            // request. UpgradeJobAsync, by contrast, sends the whole job.
                            var updateJob = new GraphObject();

                            updateJob.Set("actions", actions);

                            await requestService.UpdateAsync(job.GetObjectPath(), updateJob);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Warn("Failed to upgrade the maintenance job.", e);
            }
        }
    }
}
