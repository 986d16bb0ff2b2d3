/*
 * Runs a job step in which an agent takes a system backup of a managed host and the resulting
 * backup set is registered with the storage of the location that received it. ExecuteAsync first
 * calls the local storage retention service. It then resolves the location list and the parent
 * backup job, and for encrypted jobs ensures BitLocker. Next it tries the non-REST locations in
 * turn until an agent command returns backup metadata. Credentials for each attempt are looked up
 * through the request service from the host's forest, the host itself or its domain. The
 * registered backup and its location then configure the job's upload step, which is pointed at the
 * remaining locations or disabled.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using Cyverex.ServiceManager.Service.Contracts;
using EnsureThat;
using log4net;
using Microsoft.Extensions.Primitives;

using Cyverex.ServiceManager.Common.Contracts.Compression;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.ForestRecovery.Action
{
    /// <summary>
    /// All per-run state lives in locals and the job context; the only fields are the three
    /// services set once by the constructor.
    /// </summary>
    public sealed class SystemBackupAction : AgentAction
    {
        private readonly ILocalStorageRetentionService localStorageRetentionService;
        /// <summary>
        /// Used together with jsonSerializer, and only when the agent returns compressed metadata
        /// without a backup set.
        /// </summary>
        private readonly ICompressionService compressionService;
        private readonly IJsonSerializer jsonSerializer;

        /// <summary>
        /// The base constructor receives agentTaskService before requestService, the reverse of
        /// this constructor's parameter order.
        /// </summary>
        public SystemBackupAction(
            ILog logger,
            IRequestService requestService,
            IAgentTaskService agentTaskService,
            ILocalStorageRetentionService localStorageRetentionService,
            ICompressionService compressionService,
            IJsonSerializer jsonSerializer)
            : base(logger, agentTaskService, requestService)
        {
            this.localStorageRetentionService = localStorageRetentionService;
            this.compressionService = compressionService;
            this.jsonSerializer = jsonSerializer;
        }

        /// <inheritdoc />
        public override async Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            var actionConfig = context.GetConfig<systemBackupActionConfig>();
            // A missing step config throws here, before retention or any agent work runs.
            EnsureArg.IsNotNull(actionConfig);

            await localStorageRetentionService.PerformRetentionAsync(context, actionConfig);

            Logger.Info($"Starting the DC backup action. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");

            var agent = await GetAgentAsync(context);

            // Reads the result an earlier step stored in the same job context; its locations are
            // used only when the step config has none.
            var accessStoragesActionResult = context.JobContext.GetActionResult<accessStoragesActionResult>();

            // if user setting is null, fall back to the storage location list
            var locations = actionConfig.locations ?? accessStoragesActionResult.locations;
            // The fallback applies only when the configured list is null, so a configured but
            // empty list is not replaced and ends in NotFoundException.
            if (locations?.Any() != true)
            {
                throw new NotFoundException();
            }

            var jobId = context.JobContext.TargetObject.Get<string>("jobId");
            var jobPath = GraphPath.Build(GraphPath.Jobs, jobId, "cyverex.graph.domainControllersBackupJob");
            // The parent job supplies the encrypt flag and the passphrase used for both the backup
            // command and registration.
            var mainJob = await RequestService.GetAsync<domainControllersBackupJob>(jobPath);

            if (mainJob.encrypt)
            {
                var encryptionResult = await EnsureBitLockerAsync(actionConfig, context);
                // Only a failure short-circuits, returning the BitLocker result as this step's
                // result with no backup attempted.
                if (encryptionResult.executionResult == executionResult.failure)
                {
                    return encryptionResult;
                }
            }

            var backupResults = new List<BackupResult>();

            // REST API locations are never tried here, though they still count as targets for the
            // upload step. OrderBy on a nullable bool puts null paths first, then local paths,
            // then UNC paths, keeping config order within each group; for example [\\srv\b, D:\b,
            // E:\b] is tried as D:\b, E:\b, \\srv\b.
            foreach (var location in locations.Where(l => !l.useRestApi).OrderBy(l => l.path?.StartsWith(@"\\")).ToArray())
            {
                var res = new BackupResult { Location = location };
                // The result is recorded before the command runs so that an attempt without a
                // backup still contributes its status and errors to the final result.
                backupResults.Add(res);

                try
                {
                    context.ThrowIfCancellationRequested();
                    await context.Messages.ReportAsync(Messages.Forest_BackingUpLocation, location.path);

                    // Credentials are resolved again for every location; when none are found the
                    // command carries a null name and password.
                    var credentials = await GetCredentialsAsync(context);

                    // Each command targets exactly one location, and the passphrase is sent only
                    // for encrypted jobs.
                    res.ActionResult = await ExecuteCommandAsync<agentActionResult>(
                        context,
                        new backupCommand
                        {
                            backupPath = location.path,
                            adminUserName = credentials?.name,
                            adminUserPassword = credentials?.password,
                            passphrase = mainJob.encrypt ? mainJob.passphrase : null,
                            backupLocations = new[] { location }
                        });

                    var commandResult = res.ActionResult.commandResult;
                    // When neither a backup set nor compressed metadata comes back, the loop moves
                    // on to the next location.
                    if (commandResult is backupCommandResult backupCmdResult
                        && (backupCmdResult.backupSet is not null || backupCmdResult.compressedMetadata is not null))
                    {
                        // When both are present, the uncompressed backupSet is used as is.
                        if (backupCmdResult.compressedMetadata is not null && backupCmdResult.backupSet is null)
                        {
                            var result = await compressionService.DecompressAsync(backupCmdResult.compressedMetadata);
                            backupCmdResult.backupSet = jsonSerializer.Deserialize<backupSetMetadata>(result);
                        }
                     
                        // mainJob.passphrase is passed to registration whether or not the job
                        // encrypts; a null return leaves res.Backup null.
                        res.Backup = await RegisterBackupAsync(backupCmdResult.backupSet, location, agent, actionConfig, mainJob.passphrase);

                        if(res.Backup != null)
                        {
                            await context.Messages.LogEventAsync(actionConfig.managedHost, null, EventLogId.BackupCompletedFile, MessageParams.Build(
                                "Size", res.Backup.size.GetValueOrDefault().FormatSize()), null, res.Backup.name);
                        }

                        // The loop stops after the first location that returned metadata, even if
                        // registration gave no backup, so later locations are not tried.
                        break;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn($"Failed to perform backup. Location: {location?.path}", ex);
                    // An exception at any location ends the whole action after logging, and no
                    // combined result is built.
                    throw;
                }
            }

            var succeededBackup = backupResults.FirstOrDefault(a => a.Backup != null);
            if (succeededBackup != null)
            {
                // Only the first upload config in the job is changed; without one, nothing is
                // handed on.
                var uploadSettings = context.JobContext.ActionConfigs.OfType<uploadBackupActionConfig>().FirstOrDefault();
                if (uploadSettings != null)
                {
                    // Matching is by reference, so the remaining list keeps REST API and untried
                    // locations. With A backed up and B a REST location, the upload targets [B];
                    // with A as the only location, the upload step is disabled.
                    var remainingLocations = locations.Where(a => a != succeededBackup.Location);
                    if (remainingLocations.Any())
                    {
                        uploadSettings.backupId = succeededBackup.Backup.id;
                        uploadSettings.sourceLocation = succeededBackup.Location;
                        uploadSettings.targetLocations = remainingLocations.ToArray();
                    }
                    else
                    {
                        uploadSettings.disabled = true;
                    }
                }
            }

            var actionResults = new commonActionResult
            {
                name = actionConfig.name,
                id = context.ActionId,
                executionResult = executionResult.success
            };

            // The result fails when no location was tried at all (the list held only REST API
            // locations), when the location whose backup was registered failed, or, with no backup
            // registered, when any attempt failed. A failed location that a later one backed up
            // for does not fail the step. Otherwise any warning downgrades it to warning. Each
            // entry reaching this point has a non-null ActionResult, because an exception during
            // ExecuteCommandAsync is rethrown above.
            if (backupResults.Any() == false || backupResults.Any(r => r.ActionResult.executionResult == executionResult.failure && (succeededBackup == null || r == succeededBackup)))
            {
                actionResults.executionResult = executionResult.failure;
            }
            else if (backupResults.Any(r => r.ActionResult.executionResult == executionResult.warning))
            {
                actionResults.executionResult = executionResult.warning;
            }

            // Errors come from every attempt, including failures superseded by a later location,
            // and are deduplicated by message, keeping the first occurrence.
            actionResults.errors = backupResults.Where(a => a.ActionResult?.errors != null)
                .SelectMany(a => a.ActionResult?.errors).DistinctBy(a => a.message).ToArray();

            return actionResults;
        }

        private async Task<backupSet> RegisterBackupAsync(backupSetMetadata backupMeta, backupLocation location, agent agent, systemBackupActionConfig actionConfig, string passphrase)
        {
            // A missing storage is only logged; registration is still attempted under the same
            // storage path.
            var storage = await RequestService.TryGetAsync(GraphPath.Build(GraphPath.Storages, location.storageId));
            if (storage == null)
            {
                Logger.Warn($"Storage {location.storageId} is missing");
            }

            var parameters = new Dictionary<string, object>
            {
                { "metadata", backupMeta },
                { "hostId", actionConfig?.managedHost?.id },
                { "passphrase", passphrase }
            };

            // Anything other than a backupSet coming back from the registerBackup action yields
            // null.
            if (await RequestService.ExecuteActionAsync(
                    GraphPath.Build(GraphPath.Storages, location.storageId, "cyverex.graph.registerBackup"), parameters) is backupSet item)
            {
                return item;
            }

            return null;
        }

        private async Task<passwordCredential> GetCredentialsAsync(IJobActionContext context)
        {
            var actionConfig = context.GetConfig<agentActionConfig>();

            try
            {
                // get credential of target forest first, then target host, then domain
                var id = actionConfig?.managedHost?.objectPath;
                // Without a managed host object path, no lookup is made and the backup runs
                // without credentials.
                if (string.IsNullOrEmpty(id))
                {
                    return null;
                }

                // Expanding credentials lets host.credentials be read from the same request.
                var expandOption = new ExpandOption("credentials");
                var host = await RequestService.TryGetAsync<managedHost>(id, null, new[] { expandOption });

                if (!string.IsNullOrEmpty(host.forest))
                {
                    // Single quotes are doubled to keep the filter literal intact: a forest named
                    // a'b.local becomes name eq 'a''b.local'.
                    var credential = await GetDomainCredentialsAsync($"name eq '{host.forest.Replace("'", "''")}'");

                    if (credential != null)
                    {
                        return credential;
                    }
                }

                if (host.credentials != null)
                {
                    return host.credentials;
                }

                if (!string.IsNullOrEmpty(host.domain))
                {
                    var credential = await GetDomainCredentialsAsync($"name eq '{host.domain.Replace("'", "''")}'");

                    if (credential != null)
                    {
                        return credential;
                    }
                }

                if (!string.IsNullOrEmpty(host.forest))
                {
                    // As a last resort, a domain whose forestName matches the forest supplies the
                    // credential, or null when none does.
                    return await GetDomainCredentialsAsync($"forestName eq '{host.forest.Replace("'", "''")}'");
                }
            }
            catch (Exception ex)
            {
                // Any failure during the lookup is logged and yields null, so the backup still
                // proceeds without credentials.
                Logger.Warn("Failed to get credentials to collect DC metadata", ex);
            }

            return null;
        }

        private async Task<passwordCredential> GetDomainCredentialsAsync(string filter)
        {
            var filterOption = new FilterOption(filter);
            var expandOption = new ExpandOption("credential");
            // Returns the first domain matching the filter, with its credential expanded, or null
            // when no domain matches.
            var domain = await RequestService.SearchFirstAsync<managedPartition>(GraphPath.Domains, null, new QueryOption[] { filterOption, expandOption });
            return domain?.credential;
        }

        private async Task<commonActionResult> EnsureBitLockerAsync(systemBackupActionConfig actionConfig, IJobActionContext context)
        {
            // try to ensure with installation
            var result = await ExecuteCommandAsync<agentActionResult>(
                context,
                new ensureBitLockerCommand
                {
                    installFeature = true
                });

            // if BitLocker is not installed, we need to reboot to install it. Fail with reason
            if (result.commandResult is installFeatureCommandResult { rebootRequired: true })
            {
                // Only a reboot-required install result fails the step. Any other command result,
                // including one of another type, falls through to success.
                return new commonActionResult
                {
                    id = context.ActionId,
                    name = actionConfig.name,
                    executionResult = executionResult.failure,
                    errors = new[] { new executionError { message = Errors.Forest_BackupBitLockerFeatureRebootRequired } }
                };
            }

            // success otherwise
            return new commonActionResult
            {
                id = context.ActionId,
                name = actionConfig.name,
                executionResult = executionResult.success
            };
        }
    }
}
