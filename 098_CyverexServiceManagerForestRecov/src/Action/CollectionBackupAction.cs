/*
 * Backs up a set of domain controllers as one job action. It loads the parent domain-controller
 * backup job with its controllers and storages, picks the controller settings to back up, and
 * matches each one to a live domain controller. For each controller it resolves or creates the
 * source host, relinks that host's local storages, and builds a target with the enabled storages.
 * Only after every target is prepared does it clear the job's verification record and hand each
 * target, with executor parameters from BackupHostAsync, to the system job executor through
 * PartitionAsync. The per-target results are then folded into one overall result with deduplicated
 * errors.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using EnsureThat;
using log4net;
using Task = System.Threading.Tasks.Task;
using Cyverex.ServiceManager.ForestRecovery.Models;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.ForestRecovery.Action
{
    public sealed class CollectionBackupAction : AgentAction
    {
        /// <summary>
        /// The request service is also passed to the base class; these fields are the services this
        /// action calls directly while preparing and running the targets.
        /// </summary>
        private readonly IRequestService requestService;
        private readonly IBackupStorageService backupStorageService;
        private readonly IHostDiscoveryService hostDiscoveryService;
        private readonly ISystemJobExecutor systemJobExecutor;

        //-------------------------------------------------------------

        public CollectionBackupAction(ILog logger,
                                      ISystemJobExecutor systemJobExecutor,
                                      IRequestService requestService,
                                      IBackupStorageService backupStorageService,
                                      IHostDiscoveryService hostDiscoveryService,
                                      IAgentTaskService agentTaskService)
            : base(logger, agentTaskService, requestService)
        {
            this.requestService = requestService;
            this.backupStorageService = backupStorageService;
            this.hostDiscoveryService = hostDiscoveryService;
            this.systemJobExecutor = systemJobExecutor;
        }

        //-------------------------------------------------------------

        public override async Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            #region Initialize

            controllersBackupActionConfig actionConfig = context.GetConfig<controllersBackupActionConfig>();

            // Both checks run before any graph request, so a config without a single-controller
            // job id fails at once.
            EnsureArg.IsNotNull(actionConfig);
            EnsureArg.IsNotNullOrEmpty(actionConfig.singleControllerBackupJob?.id);

            Logger.Info($"Starting the collection backup action." +
                        $" Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");

            #endregion Initialize

            #region Main backup section

            job backupRunner;
            List<BackupSystemJobTarget> backupHosts = new List<BackupSystemJobTarget>();
            List<domainController> domainControllers;

            // Path of the main backup job stored under the running job's id; the expand option
            // asks for its controllers and storages to be loaded in the same request.
            string backupRunnerPath = GraphPath.Build(GraphPath.Jobs,
                                                      context.JobContext.JobId,
                                                      "cyverex.graph.domainControllersBackupJob");
            domainControllersBackupJob mainJob = await requestService.GetAsync<domainControllersBackupJob>(
                                                                                backupRunnerPath,
                                                                                null,
                                                                                new ExpandOption[] { new ExpandOption(nameof(domainControllersBackupJob.controllers),
                                                                                                                      nameof(domainControllersBackupJob.storages))});
            IEnumerable<backupDCSettings> dCBackupSettings = null;
            // Controllers listed on the action take precedence over the job's own list. Each is
            // fetched with TryGetAsync, and any that come back null are dropped.
            if (actionConfig.controllers?.Any() == true)
            {
                dCBackupSettings = await Task.WhenAll(actionConfig.controllers.Select(a =>
                                                                                      requestService.TryGetAsync<backupDCSettings>(a.objectPath)));
                dCBackupSettings = dCBackupSettings.Where(a => a != null);
            }

            // Only a null sequence falls back to the job's controllers. If the action listed three
            // controllers and none resolved, the sequence is empty rather than null, so no
            // fallback happens and the check below throws.
            if (dCBackupSettings is null)
            {
                dCBackupSettings = mainJob.controllers;
            }

            if (dCBackupSettings is null || !dCBackupSettings.Any())
            {
                throw new BadRequestException(Errors.Forest_NoBackupDomainControllers);
            }

            fileStorage[] backupStorages = Array.Empty<fileStorage>();
            if (mainJob?.storages?.Any() == true)
            {
                // Only local-type, non-disabled storages of the main job are kept, and this array
                // is shared by every controller target.
                backupStorages = mainJob.storages.Where(a => a.type == storageType.local && !a.disabled).ToArray();
            }

            string executorJobRunnerPath = GraphPath.Build(GraphPath.Jobs,
                                                           actionConfig.singleControllerBackupJob?.id);
            backupRunner = await requestService.GetAsync<job>(executorJobRunnerPath);

            // All domain controllers are read once and then matched by name, ignoring case, for
            // each configured controller.
            domainControllers = await requestService.SearchAllAsync<domainController>(GraphPath.MsAdControllers);

            foreach (backupDCSettings dcConfig in dCBackupSettings)
            {
                domainController liveController = domainControllers.FirstOrDefault(a =>
                                                                                   a.name.Equals(dcConfig.name,
                                                                                                 StringComparison.OrdinalIgnoreCase));
                if (liveController is null)
                {
                    // An unknown controller aborts the whole action. Because backups start only
                    // after this loop, no target has been backed up at that point.
                    throw new NotFoundException(string.Format(Errors.Forest_ControllerNotFound, dcConfig.name));
                }

                // A controller left on the default replication option inherits the job-level one.
                // This changes dcConfig in memory, and BackupHostAsync later reads the changed
                // value.
                if (dcConfig.replicationOption == replicationOption.@default)
                {
                    dcConfig.replicationOption = mainJob.replicationOption;
                }

                BackupSystemJobTarget backupTarget = new BackupSystemJobTarget()
                {
                    LiveController = liveController,
                    BackupSettings = dcConfig
                };

                // An already linked source host is reused as is, and discovery runs only when none
                // is linked.
                managedHost host = await requestService.TryGetAsync<managedHost>(GraphPath.Build(dcConfig.objectPath,
                                                                                                 nameof(backupDCSettings.sourceHost)));
                if (host is null)
                {
                    IEnumerable<managedHost> hosts = Enumerable.Empty<managedHost>();

                    try
                    {
                        // A discovery failure is logged and swallowed, which leaves the list empty
                        // so that a new domain host is created below.
                        hosts = await hostDiscoveryService.DiscoveryBackupHostsAsync(liveController);
                    }
                    catch (Exception solveEx)
                    {
                        Logger.Warn($"Failed to discover DC {liveController.name}", solveEx);
                    }

                    // No hosts found means a new host is created, and exactly one means it is
                    // used. Two or more, for example two, report an error naming the controller
                    // and the count 2, then throw.
                    if (hosts?.Any() != true)
                    {
                        host = await hostDiscoveryService.CreateDomainHostAsync(liveController.name,
                                                                                liveController.domainName,
                                                                                liveController.forestName);
                    }
                    else if (hosts.Count() == 1)
                    {
                        host = hosts.FirstOrDefault();
                        // A single discovered host that resolves to a cloud recovery site is
                        // rejected, and the error is reported to the job messages before the
                        // throw.
                        if (host.recoverySiteId is not null)
                        {
                            cloudRecoverySite dcs = await requestService.TryGetAsync<cloudRecoverySite>(GraphPath.Build(host.objectPath,
                                                                                                                       nameof(managedHost.recoverySite)));
                            if (dcs is not null)
                            {
                                string errorMessage = string.Format(Errors.Forest_BackupRecoverySiteHost, liveController.name, dcs.name);
                                await context.Messages.ReportErrorAsync(errorMessage);

                                throw new BadRequestException(errorMessage);
                            }
                        }
                    }
                    else
                    {
                        string errorMessage = string.Format(Errors.Forest_BackupSeveralTargetHosts, liveController.name, hosts.Count());
                        await context.Messages.ReportErrorAsync(errorMessage);

                        throw new BadRequestException(errorMessage);
                    }
                }

                // The chosen host is linked as the controller's source host on every run,
                // including when it was already linked.
                await requestService.LinkAsync(GraphPath.Build(dcConfig.objectPath,
                                                               nameof(backupDCSettings.sourceHost)), host.objectPath);

                // A copy is made so the per-host local storage added below does not leak into the
                // shared backupStorages array or into other targets.
                List<fileStorage> dcStorages = new List<fileStorage>(backupStorages);

                string localBackupPath = GetLocalBackupPath(mainJob, dcConfig, backupStorages);

                // Every local storage on this host whose location differs from the chosen path is
                // unlinked from the job. When the path is null or empty, Equals returns false for
                // every location, so all of the host's local storages are unlinked.
                await UnlinkLocalStorages(localBackupPath, host, context);

                localFileStorage localStore = await CreateLocalBackupStorage(localBackupPath, host, context);

                if (localStore is not null)
                {
                    dcStorages.Add(localStore);
                }

                // Both checks apply per controller, so a single controller with no usable storage
                // stops the whole action.
                if (!dcStorages.Any())
                {
                    throw new BadRequestException(Errors.Forest_NoBackupStorages);
                }

                if (dcStorages.All(a => a.IsDisabled()))
                {
                    throw new BadRequestException(Errors.Forest_NoEnabledBackupStorages);
                }

                backupTarget.Host = host;
                // Disabled storages are dropped here, so the executor only ever receives enabled
                // ones.
                backupTarget.Storages = dcStorages.Where(a => !a.IsDisabled()).ToArray();
                backupHosts.Add(backupTarget);
            }

            // This is called once with the job id after all targets are prepared, not per host.
            await backupStorageService.CleanLocalStoragesLinksAsync(context.JobContext.JobId);

            GraphObject executionReportFilter = new GraphObject();
            // The main job's lastVerificationRecordId is set to null before any backup of this run
            // starts.
            executionReportFilter.Set(nameof(mainJob.lastVerificationRecordId), null, true);
            await requestService.UpdateAsync(mainJob.objectPath, executionReportFilter);

            // Each prepared target is backed up by BackupHostAsync, and the configured parallelism
            // degree is passed to PartitionAsync.
            await backupHosts.PartitionAsync(actionConfig.parallelismDegree, async host =>
            {
                await BackupHostAsync(host, backupRunner, context, actionConfig);
            });

            #endregion Main backup section

            // Warning outranks cancelled, and failure is chosen only when every target failed;
            // otherwise the result stays success. For example, [success, failure] gives success,
            // [failure, cancelled] gives cancelled, [failure, failure] gives failure, and no
            // targets gives success.
            executionResult executionResult = executionResult.success;
            var results = backupHosts.Select(t => t.ExecutionResult);
            if (results.Any(a => a == executionResult.warning))
            {
                executionResult = executionResult.warning;
            }
            else if (results.Any(a => a == executionResult.cancelled))
            {
                executionResult = executionResult.cancelled;
            }
            else if (results.Any())
            {
                if (results.All(a => a == executionResult.failure))
                {
                    executionResult = executionResult.failure;
                }
            }

            // Errors from all targets are merged, and errors with the same message collapse to the
            // first one seen.
            executionError[] errors = backupHosts.Where(t => t.ExecutionErrors != null)
                                                 .SelectMany(t => t.ExecutionErrors)
                                                 .DistinctBy(e => e.message)
                                                 .ToArray();

            return new commonActionResult
            {
                id = context.ActionId,
                name = actionConfig.name,
                executionResult = executionResult,
                errors = errors,
            };
        }
        //-------------------------------------------------------------

        private string GetLocalBackupPath(domainControllersBackupJob mainJob, backupDCSettings dcConfig, IEnumerable<fileStorage> hostStorages)
        {
            // The controller's own path wins over the job-level path, and an empty string counts
            // as unset.
            string localBackupPath = !string.IsNullOrEmpty(dcConfig.localBackupPath) ? dcConfig.localBackupPath : mainJob.localBackupPath;

            if (string.IsNullOrEmpty(localBackupPath))
            {
                // When no path is configured, the default local path is used only if some storage
                // is flagged as cloud storage and is either an S3 storage type or has useWebApi
                // set. Otherwise the path stays empty and no local storage is created.
                bool hasWebApiStorage = hostStorages.Any(a => a.Get<bool>(nameof(networkStorage.cloudStorage), false) &&
                                                              ("cyverex.graph.awsS3Storage".Equals(a.GetObjectType(), StringComparison.InvariantCultureIgnoreCase) ||
                                                               a.Get<bool>(nameof(awsS3Storage.useWebApi), false)));
                if (hasWebApiStorage)
                {
                    localBackupPath = ForestJobsService.DEFAULT_LOCAL_BACKUP_PATH;
                }
            }

            return localBackupPath;
        }

        //-------------------------------------------------------------

        private async Task<localFileStorage> CreateLocalBackupStorage(string localBackupPath, managedHost host, IJobActionContext context)
        {
            // An empty path gives null, so the caller adds no local storage.
            if (!string.IsNullOrEmpty(localBackupPath))
            {
                localFileStorage localStore = await backupStorageService.CreateLocalStorageAsync(localBackupPath, host.id, host.name, false);
                if (localStore is not null)
                {
                    // A newly created store is linked to the running job before it is returned for
                    // use as a backup storage.
                    await backupStorageService.LinkLocalStorageAsync(localStore, context.JobContext.JobId);
                }

                return localStore;
            }

            return null;
        }

        //-------------------------------------------------------------

        private async Task UnlinkLocalStorages(string localBackupPath, managedHost host, IJobActionContext context)
        {
            IEnumerable<localFileStorage> localStorages = await backupStorageService.GetLocalStoragesAsync(null,
                                                                                                           host.id, host.name, false);
            if (localStorages is not null)
            {
                // The location comparison ignores case, matching the case-insensitive checks used
                // elsewhere in this action.
                foreach (localFileStorage storage in localStorages.Where(a => !a.location.Equals(localBackupPath,
                                                                                                  StringComparison.OrdinalIgnoreCase)))
                {
                    await backupStorageService.UnlinkLocalStorageAsync(storage, context.JobContext.JobId);
                }
            }
        }

        //-------------------------------------------------------------

        private async Task BackupHostAsync(BackupSystemJobTarget target,
                                           job executorJob,
                                           IJobActionContext context,
                                           controllersBackupActionConfig actionConfig)
        {
            // Builds the parameters for the single-controller executor job. The host link goes to
            // the storage access action, the storage links go to both the access and retention
            // actions, and the replication option goes to the access and upload actions.
            ruleParameters targetParams = new ruleParameters();
            targetParams.Set(nameof(accessStoragesActionConfig.managedHost), target.Host?.ToSoftLink());
            softLink[] storages = target.Storages.Select(a => a.ToSoftLink()).ToArray();
            targetParams.SetFullActionValue<accessStoragesActionConfig>(a => a.storages, storages);
            targetParams.SetFullActionValue<accessStoragesActionConfig>(a => a.replicationOption, target.BackupSettings.replicationOption);
            targetParams.SetFullActionValue<uploadBackupActionConfig>(a => a.replicationOption, target.BackupSettings.replicationOption);
            targetParams.SetFullActionValue<localStorageRetentionActionConfig>(a => a.storages, storages);

            // The controller's agent deployment setting overrides the action's setting unless it
            // is left at default.
            switch (target.BackupSettings.agentDeploymentSetting == agentDeploymenOption.@default ?
                    actionConfig.agentDeploymentSetting :
                    target.BackupSettings.agentDeploymentSetting)
            {
                // With no installation the deployment action is disabled, and with reinstallation
                // it runs with forced installation.
                case agentDeploymenOption.noInstallation:
                    targetParams.SetFullActionValue<agentDeploymentActionConfig>(a => a.disabled, true);
                    targetParams.SetFullActionValue<agentDeploymentActionConfig>(a => a.forceInstallation, false);

                    break;

                case agentDeploymenOption.reinstallation:
                    targetParams.SetFullActionValue<agentDeploymentActionConfig>(a => a.disabled, false);
                    targetParams.SetFullActionValue<agentDeploymentActionConfig>(a => a.forceInstallation, true);

                    break;

                case agentDeploymenOption.installation:
                // Plain installation and any value not listed run deployment enabled but not
                // forced.
                default:
                    targetParams.SetFullActionValue<agentDeploymentActionConfig>(a => a.disabled, false);
                    targetParams.SetFullActionValue<agentDeploymentActionConfig>(a => a.forceInstallation, false);

                    break;
            }

            // A per-controller retention value wins, and retention is disabled only when that
            // value is disabledValue. Without one, the action-level flag is inverted, so
            // performBackupRetention false disables retention.
            if (target.BackupSettings?.performBackupRetention is not null)
            {
                targetParams.SetFullActionValue<localStorageRetentionActionConfig>(a => a.disabled, target.BackupSettings?.performBackupRetention is disabledValue);
            }
            else
            {
                targetParams.SetFullActionValue<localStorageRetentionActionConfig>(a => a.disabled, !actionConfig.performBackupRetention);
            }

            // The parameters are stored on the target so that the executor receives them together
            // with the host and storages.
            target.ExecutorJobParams = targetParams;

            await systemJobExecutor.BackupAsync(context, executorJob, target, target.TargetName, actionConfig.executionHistoryItemName);
        }
    }
}
