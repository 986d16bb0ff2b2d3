/*
 * Manages the built-in storage maintenance job and the way the service enters maintenance mode. On
 * initialization and on contract upgrade, it creates or refreshes a system job from a fixed
 * template that holds a health check action and a maintenance action, scheduled weekly on Sunday
 * at 02:00. RestartInMaintenanceModeAsync validates its limits and restarts the application in
 * maintenance mode, optionally passing a "--MaintenanceDuration" argument. StartMaintenanceAsync
 * runs only while the application is in maintenance mode; it reads that argument back from the
 * command line and triggers a custom run of the existing job with it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Storage;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Resources;
using log4net;
using Messages = Cyverex.ServiceManager.Resources.Messages;

namespace Cyverex.ServiceManager.Storage.Maintenance
{
    /// <summary>
    /// The service that handles the storage maintenance mode.
    /// </summary>
    public class StorageMaintenanceService: IStorageMaintenanceService, IInitializationTask, IContractUpgrader
    {
        private readonly ILog logger;
        private readonly ICommandLine commandLine;
        private readonly IApplication application;
        private readonly IJobServices jobServices;
        private readonly IRequestService requestService;
        private readonly IApplicationService applicationService;

        /// <summary>
        /// Initializes a new instance of the <see cref="StorageMaintenanceService"/> class.
        /// </summary>
        /// <param name="logger">The logger to use.</param>
        /// <param name="commandLine">The contract of the commandline.</param>
        /// <param name="jobServices">The job services.</param>
        /// <param name="requestService">The contract of the <see cref="IRequestService"/>.</param>
        /// <param name="applicationService">The contract of the <see cref="IApplicationService"/>.</param>
        /// <param name="application">The contract of the <see cref="IApplication"/>.</param>
        public StorageMaintenanceService(
            ILog logger,
            ICommandLine commandLine,
            IJobServices jobServices,
            IRequestService requestService,
            IApplicationService applicationService,
            IApplication application)
        {
            this.requestService = requestService;
            this.application = application;
            this.applicationService = applicationService;
            this.commandLine = commandLine;
            this.logger = logger;
            this.jobServices = jobServices;
        }

        /// <summary>
        /// Checks if maintenance job is safe to execute
        /// </summary>
        /// <returns>is compatible</returns>
        public bool IsMaintenanceCompatible => true;

        /// <summary>
        /// Starts storage maintenance job.
        /// </summary>
        /// <param name="storage">Optional name of the storage to target.</param>
        /// <returns>Async</returns>
        public async Task StartMaintenanceAsync(string storage)
        {
            // Starting maintenance outside maintenance mode is rejected as a bad request, so a
            // caller must first restart in maintenance mode.
            if (!this.application.IsMaintenance)
            {
                throw new BadRequestException(Errors.Storage_MaintenanceIncorrectMode);
            }

            ruleParameters maintenanceParameters = new ruleParameters();
            // The target storage name is written into the maintenance action's parameters as
            // given.
            maintenanceParameters.SetFullActionValue<maintenanceActionConfig>(a => a.targetStorageName, storage);
            // The duration arrives as the command-line argument set by
            // RestartInMaintenanceModeAsync. A missing or non-integer value leaves
            // maxExecutionDuration unset; for example, "90" becomes a 90-minute TimeSpan.
            string maintenanceDurationValue = this.commandLine.GetValue("--MaintenanceDuration");
            if (maintenanceDurationValue != null && int.TryParse(maintenanceDurationValue, out var maintenanceDurationMinutes))
            {
                maintenanceParameters.SetFullActionValue<maintenanceActionConfig>(a => a.maxExecutionDuration, TimeSpan.FromMinutes(maintenanceDurationMinutes));
            }

            // The custom run action receives the built parameters along with skipChecks set to
            // true.
            var actionParams = new System.Collections.Generic.Dictionary<string, object>
            {
                { "parameters", maintenanceParameters },
                { "skipChecks", true }
            };

            // The job is looked up by its template id, so this acts on whatever job
            // InitializeAsync or an upgrade created or kept.
            var maintenanceJob = await this.GetExistingJobAsync();
            await this.requestService.ExecuteActionAsync(
                GraphPath.Build(maintenanceJob.GetObjectPath(), "cyverex.graph.customRun"),
                actionParams);
        }

        /// <summary>
        /// Restarts the service in maintenance mode.
        /// </summary>
        /// <param name="restartDelaySeconds">Allows to set the delay before restart</param>
        /// <param name="durationMinutes">Allows to specify the maintenance duration.</param>
        public async Task RestartInMaintenanceModeAsync(int restartDelaySeconds, int durationMinutes)
        {
            // The delay must be between 0 and 3600 seconds, that is, at most one hour.
            if (restartDelaySeconds < 0 || restartDelaySeconds > 3600)
            {
                throw new BadRequestException(Errors.Service_InvalidRestartDelay);
            }

            // The duration must be between 0 and 4320 minutes, that is, at most 72 hours.
            if (durationMinutes < 0 || durationMinutes > 4320)
            {
                throw new BadRequestException(Errors.Service_InvalidMaintenanceDuration);
            }

            keyValuePair[] parameters = null;
            // A duration of zero passes no argument, so the restarted service's
            // StartMaintenanceAsync finds no value and leaves maxExecutionDuration unset.
            if (durationMinutes != 0)
            {
                parameters = new[]
                {
                    new keyValuePair
                        {
                            // This name must match the key read back by commandLine.GetValue in
                            // StartMaintenanceAsync.
                            name = "--MaintenanceDuration",
                            value = durationMinutes.ToString()
                        }
                };
            }

            await this.applicationService.RestartAsync(
                ApplicationOperatingMode.Maintenance,
                restartDelaySeconds,
                parameters);
        }

        /// <summary>
        /// Initializes the maintenance job.
        /// </summary>
        public async Task InitializeAsync()
        {
            try
            {
                // The template is submitted with UpdateBehaviour.VersionCheck, and the template's
                // own version is 2. A failure is only logged as a warning, so service
                // initialization carries on.
                await this.jobServices.CreateOrUpdateSystemJobAsync(this.AllocateJobTemplate(), UpdateBehaviour.VersionCheck, false, false, true);
            }
            catch (Exception ex)
            {
                this.logger.Warn("Failed to create default maintenance job:", ex);
            }
        }

        /// <summary>
        /// Upgrades from prior version to the current version.
        /// </summary>
        /// <param name="currentVersion">Version from which to upgrade.</param>
        /// <param name="newVersion">Version to which to upgrade.</param>
        public async Task UpgradeAsync(int currentVersion, int newVersion)
        {
            // The two steps are cumulative and run in order. For example, currentVersion 100 runs
            // both, 200 runs only the job refresh, and 251 or above runs neither.
            if (currentVersion < 117)
            {
                await this.UpgradeVersion116Async();
            }
            if (currentVersion < 251)
            {
                await this.UpgradeJobAsync();
            }
        }

        private Task<maintenanceJob> GetExistingJobAsync()
        {
            // This template id must stay equal to the templateId set in AllocateJobTemplate, or
            // the lookup won't find the system job.
            return this.jobServices.GetJobByTemplateIdAsync<maintenanceJob>("012DCC60-8A58-4285-98D8-9A7F603F1A2A");
        }

        private job AllocateJobTemplate()
        {
            // The start time is 02:00 and is converted with ToUtc before it is stored in the
            // schedule.
            var schedule = new weeklySchedule
            {
                days = new[] { dayOfWeek.sunday },
                startTime = new Microsoft.OData.Edm.TimeOfDay(2, 0, 0, 0).ToUtc()
            };

            // The template rebuilds indexes at 50% fragmentation, reorganizes them at 15%, shrinks
            // the database at 90% used space and restarts the service when done. Its job version
            // of 2 is what the version-checked create-or-update compares against.
            var result = new maintenanceJob
            {
                name = Messages.Storage_MaintenanceJob,
                description = Messages.Storage_MaintenanceJobDescription,
                templateId = "012DCC60-8A58-4285-98D8-9A7F603F1A2A",
                actions = new actionConfig[]
                {
                    new storageHealthActionConfig
                    {
                        // The health check action is set not to run in maintenance mode.
                        name = Messages.Storage_HealthCheckActionName,
                        disabled = false,
                        executeInMaintenanceMode = false
                    },
                    new maintenanceActionConfig
                    {
                        name = Messages.Storage_MaintenanceActionName,
                        indexRebuildFragmentation = 50,
                        indexReorganizationFragmentation = 15,
                        processInactiveSessions = true,
                        databaseShrinkUsedSpacePercentage = 90,
                        restartServiceOnCompletion = true,
                        disabled = false,
                        version = 1
                    }
                },
                schedule = schedule,
                builtIn = true,
                version = 2
            };

            return result;
        }

        private async Task UpgradeJobAsync()
        {
           try
           {
                // Repeats the creation call from InitializeAsync, so an upgrade refreshes the job
                // from the current template.
                await this.jobServices.CreateOrUpdateSystemJobAsync(this.AllocateJobTemplate(), UpdateBehaviour.VersionCheck, false, false, true);
            }
           catch (Exception ex)
           {
                this.logger.Warn("Failed to upgrade the maintenance job.", ex);
           }
        }

        private async Task UpgradeVersion116Async()
        {
            try
            {
                // Adds a health check action to an existing job that lacks one, and moves its
                // maintenance action to the percentage-based shrink setting; nothing happens when
                // the job or its actions are missing.
                var existingJob = await this.GetExistingJobAsync();
                if (existingJob != null)
                {
                    var actions = existingJob.GetAsGraphCollection("actions")?.ToList();
                    if (actions != null)
                    {
                        // Matching on the object type string makes the step a no-op for a job that
                        // already has a health check action.
                        if (!actions.Any(a => a.GetObjectType() == "cyverex.graph.storageHealthActionConfig"))
                        {
                            var maintenanceAction = actions.OfType<maintenanceActionConfig>().FirstOrDefault();
                            if (maintenanceAction != null)
                            {
                                maintenanceAction.databaseShrinkUsedSpacePercentage = 90;
                                // The databaseShrinkLimit property is removed from the action
                                // object, leaving databaseShrinkUsedSpacePercentage set to 90 in
                                // its place.
                                maintenanceAction.Remove("databaseShrinkLimit");
                            }
                            actions.Add(new storageHealthActionConfig { name = Messages.Storage_HealthCheckActionName, disabled = false });
                            // The update carries only the actions property, which holds the full
                            // list: the existing actions plus the new health check.
                            var update = new GraphObject();
                            update.Set("actions", actions);
                            await this.requestService.UpdateAsync(existingJob.GetObjectPath(), update, true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure is logged as a warning, so UpgradeAsync still goes on to
                // UpgradeJobAsync.
                this.logger.Warn("Failed to upgrade the maintenance job.", ex);
            }
        }
    }
}
