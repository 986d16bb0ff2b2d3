/*
 * Recovers a set of domain controllers as a single job action. It loads the recovery job's
 * controllers, or only those named in the action config, and builds one restore target per
 * controller. Each target holds the newest saved controller record, a discovered host, the backup
 * set and the parameters for that controller's own recovery system job. GetControllerSettingsAsync
 * does every lookup and check before any restore starts, so a missing record, backup or supported
 * method stops the action before any recovery begins. ExecuteAsync then hands each target to
 * RestoreHostAsync through PartitionAsync and folds the targets' results and errors into one
 * action result.
 */
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.ForestRecovery.Models;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using System;
using log4net;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Jobs.Contracts.Extensions;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using System.Collections.Generic;
using Microsoft.Extensions.Primitives;
using EnsureThat;

namespace Cyverex.ServiceManager.ForestRecovery.Action {
    public sealed class CollectionRecoveryAction:AgentAction {
        private readonly ISchema schema;
        private readonly IHostDiscoveryService hostDiscoveryService;
        private readonly ISystemJobExecutor systemJobExecutor;
        private readonly IDomainControllerService controllerService;
        private readonly IBackupValidator backupValidator;

        public CollectionRecoveryAction(ILog logger, ISchema schema, IDomainControllerService controllerService,
            ISystemJobExecutor systemJobExecutor, IRequestService requestService,
            IHostDiscoveryService hostDiscoveryService, IAgentTaskService agentTaskService, IBackupValidator backupValidator)
            : base(logger, agentTaskService, requestService) {
            this.schema = schema;
            this.hostDiscoveryService = hostDiscoveryService;
            this.systemJobExecutor = systemJobExecutor;
            this.controllerService = controllerService;
            this.backupValidator = backupValidator;

        }

        /// <summary>
        /// The overall status and error list are read from each target's ExecutionResult and
        /// ExecutionErrors only after PartitionAsync has finished with every target.
        /// </summary>
        public override async Task<actionResult> ExecuteAsync(IJobActionContext context) {
            var actionConfig = context.GetConfig<controllersRecoveryActionConfig>();
            EnsureArg.IsNotNull(actionConfig);
            Logger.Info("Starting the main recovery plan action. Job: " + context.JobContext.JobInstanceId + " Action: " + context.ActionId);
            var targets = await GetControllerSettingsAsync(context, actionConfig);

            await targets.PartitionAsync(1, host => RestoreHostAsync(host, actionConfig, context));

            var result = executionResult.success;
            var results = targets.Select(t => t.ExecutionResult);
            // The checks run in order of precedence. Every target failed gives failed. Any failure
            // or partly failed (warning) target gives warning. Only an all-skipped set gives skipped.
            // For example, {successful, failed} gives warning, and {skipped, successful}
            // stays successful.
            if (results.All(a => a == executionResult.failure))
                result = executionResult.failure;
            else if (results.Any(a => a == executionResult.failure || a == executionResult.warning))
                result = executionResult.warning;
            else if (results.All(a => a == executionResult.skipped))
                result = executionResult.skipped;

            // Targets whose error list is null are skipped, and errors with the same message from
            // several controllers appear only once in the result.
            var jobErrors = targets.Where(t => t.ExecutionErrors != null)
                .SelectMany(t => t.ExecutionErrors)
                .DistinctBy(e => e.message)
                .ToArray();
            return new commonActionResult {
                id = context.ActionId,
                name = actionConfig.name,
                executionResult = result,
                errors = jobErrors
            };
        }

        /// <summary>
        /// Throws BadRequestException when no controller is left to recover. Throws
        /// NotFoundException when a controller has no saved record or its settings need a backup
        /// that is missing. Throws NotImplementedStatusException for any recovery method other than
        /// restoreFromBackup.
        /// </summary>
        private async Task<IEnumerable<RestoreSystemJobTarget>> GetControllerSettingsAsync(IJobActionContext context, controllersRecoveryActionConfig actionConfig) {

            var jobUri = GraphPath.Build(GraphPath.Jobs, context.JobContext.JobId,
                "cyverex.graph.domainControllersRecoveryJob");
            var expand = new[] {
                new ExpandOption(nameof(domainControllersRecoveryJob.controllers))
            };
            // The controllers property is expanded so that job.controllers holds the full settings
            // objects. The job's passphrase also serves as the fallback for backup passphrases
            // further down.
            var job = await RequestService.GetAsync<domainControllersRecoveryJob>(jobUri, options: expand);

            IEnumerable<GraphObject> controllers = job.controllers;
            // When the config lists controllers, only those are used. Each is fetched by its
            // objectPath, and entries that come back null are dropped, so three configured paths
            // with one unresolved give two controllers.
            if (actionConfig.controllers?.Any() == true) {
                controllers = await Task.WhenAll(actionConfig.controllers.Select(a => RequestService.TryGetAsync(a.objectPath)));
                controllers = controllers.Where(a => a != null);
            }

            // The null test covers a job whose controllers were not returned. It also covers a
            // configured list where every lookup came back null.
            if (controllers == null || !controllers.Any()) {
                throw new BadRequestException(Errors.Forest_NoRecoveryDomainControllers);
            }

            var result = new List<RestoreSystemJobTarget>();
            foreach (var dc in from a in controllers where a != null select a) {
                var target = new RestoreSystemJobTarget();
                var args = new ruleParameters();
                // Single quotes in the name are doubled so the name stays inside the filter's
                // string literal. Results are ordered by collectionDateTime before the first one
                // is taken.
                var filters = new QueryOption[] {
                    new FilterOption($"name eq '{dc.GetName()?.Replace("'", "''")}'"),
                    new OrderOption(nameof(persistentDomainController.collectionDateTime), false)
                };
                target.Controller = await RequestService.SearchFirstAsync<persistentDomainController>(GraphPath.BackupControllers, options: filters);
                if (target.Controller == null) {
                    throw new NotFoundException(string.Format(Errors.Forest_SavedControllerNotFound, dc.GetName()));
                }
                // The method falls back to none when the settings do not carry it. Only
                // restoreFromBackup fills RestoreSettings, so every other method reaches the
                // NotImplementedStatusException below.
                target.Method = dc.Get(nameof(restoreDCSettings.recoveryMethod), controllerRecoveryMethod.none);
                if (target.Method == controllerRecoveryMethod.restoreFromBackup) {
                    var settings = dc.ToDerivedType<inplaceRestoreSingleDCSettings>(schema);
                    target.RestoreSettings = settings;
                    target.Host = await hostDiscoveryService.CreateDomainHostAsync(target.RestoreSettings.name, target.RestoreSettings.domainName, target.RestoreSettings.forestName);
                    Logger.Debug($"settings.authoritativeRestore: {settings.authoritativeRestore}");
                    // A partial authoritative restore passes the subtree and version increment,
                    // with completeAuthoritativeRestore set to false. A full one sets it to true
                    // and passes only the version increment. Any other value adds no
                    // authoritative-restore parameters.
                    if (settings.authoritativeRestore is enabledAuthoritativeRestore ea) {

                        args.Set(nameof(ea.subtree), ea.subtree);
                        args.Set(nameof(ea.versionIncrement), ea.versionIncrement);
                        args.Set(nameof(authoritativeRestoreActionConfig.completeAuthoritativeRestore), false);
                    }
                    else if (settings.authoritativeRestore is fullAuthoritativeRestore fa) {
                        args.Set(nameof(authoritativeRestoreActionConfig.completeAuthoritativeRestore), true);
                        args.Set(nameof(authoritativeRestoreActionConfig.versionIncrement), fa.versionIncrement);
                    }
                    // The SYSVOL authoritative flag is set for every restoreFromBackup target,
                    // whatever the directory authoritative-restore choice was.
                    args.SetFullActionValue<authoritativeSysvolRestoreActionConfig>(a => a.makeAuthoritative, settings.sysvolAuthoritativeRestore);
                }
                if (target.RestoreSettings == null) {
                    throw new NotImplementedStatusException($"Method {target.Method} is not implemented");
                }

                var setting = target.RestoreSettings.agentDeploymentSetting;
                // A controller left on default takes the action config's deployment setting
                // instead.
                if (setting == agentDeploymenOption.@default) {
                    setting = actionConfig.agentDeploymentSetting;
                }
                // Installation, and any value not listed here, enables agent deployment without
                // forcing it. Reinstallation forces a fresh install, and noInstallation disables
                // deployment.
                switch (setting) {
                    case agentDeploymenOption.installation:
                    default:
                        args.SetFullActionValue<agentDeploymentActionConfig>(a => a.disabled, false);
                        args.SetFullActionValue<agentDeploymentActionConfig>(a => a.forceInstallation, false);
                        break;
                    case agentDeploymenOption.reinstallation:
                        args.SetFullActionValue<agentDeploymentActionConfig>(a => a.disabled, false);
                        args.SetFullActionValue<agentDeploymentActionConfig>(a => a.forceInstallation, true);
                        break;
                    case agentDeploymenOption.noInstallation:
                        args.SetFullActionValue<agentDeploymentActionConfig>(a => a.disabled, true);
                        args.SetFullActionValue<agentDeploymentActionConfig>(a => a.forceInstallation, false);
                        break;
                }
                // A backup is looked up only for restoreFromBackupFRDCSettings and
                // singleDCRestoreSettings. For other settings types it is null, and no backup
                // parameters are added.
                var backup = await GetBackupAsync(target.RestoreSettings);
                if (backup is not null) {
                    args.SetFullActionValue<accessBackupActionConfig>(a => a.backupSet, backup?.ToSoftLink());
                    // The backup's own passphrase wins and the job's passphrase is the fallback.
                    // The same choice is checked against the backup when it is encrypted, before
                    // the target joins the result.
                    args.SetFullActionValue<accessBackupActionConfig>(a => a.passphrase, backup?.passphrase ?? job.passphrase);
                    args.SetFullActionValue<accessBackupActionConfig>(a => a.isEncrypted, backup?.isEncrypted);
                    args.SetFullActionValue<backupDownloadActionConfig>(a => a.backupSet, backup?.ToSoftLink());
                    target.Backup = backup;

                    if (backup.isEncrypted) {
                        backupValidator.CheckBackupPassword(backup, backup.passphrase ?? job.passphrase);
                    }
                }

                // managedHost points the per-controller job at the host discovered above, and is
                // null if no host was set.
                args.Set(nameof(agentActionConfig.managedHost), target.Host?.ToSoftLink());
                target.ExecutorJobParams = args;
                result.Add(target);
            }
            if (result == null || !result.Any()) {
                throw new BadRequestException(Errors.Forest_NoRecoveryDomainControllers);
            }
            return result;
        }

        /// <summary>
        /// Returns the stored backup set for settings types that restore from a backup, or null for
        /// any other type. A missing backup for a supported type throws NotFoundException naming
        /// the controller.
        /// </summary>
        private async Task<backupSet> GetBackupAsync(restoreDCSettings dcSettings) {
            if (dcSettings is restoreFromBackupFRDCSettings or singleDCRestoreSettings) {
                var backup = await controllerService.GetSettingsBackupAsync(dcSettings?.objectPath);
                if (backup == null) {
                    throw new NotFoundException(Errors.Forest_BackupIsNotConfigured, dcSettings.name);
                }
                return backup;
            }
            return null;
        }

        /// <summary>
        /// Loads the system job referenced by the target's dCRecoverySystemJob. It then runs that
        /// job through the system job executor with the target, its name and the history item name
        /// from the action config.
        /// </summary>
        private async Task RestoreHostAsync(RestoreSystemJobTarget target, controllersRecoveryActionConfig actionConfig, IJobActionContext context) {
            var jobId = target.RestoreSettings?.dCRecoverySystemJob?.id;
            var job = await RequestService.GetAsync<job>(GraphPath.Build(GraphPath.Jobs, jobId), null);

            await systemJobExecutor.RecoverAsync(context, job, target, target.TargetName, actionConfig.executionHistoryItemName);
        }
    }
}
