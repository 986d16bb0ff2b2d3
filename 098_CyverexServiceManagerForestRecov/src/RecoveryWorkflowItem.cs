/*
 * Models one domain controller inside a forest recovery workflow and drives its share of the
 * recovery job. The constructor wraps the per-DC settings and the persisted controller in a
 * ForestRecoveryTarget. InitAsync writes agent deployment and target values into that target's
 * executor job parameters. The connect helpers discover a host and push either its links or
 * disabled flags into the running job's action parameters; they also store the host on
 * Target.Host, which Connected and GetTargetHostAddress read. Verification checks for IPv4 address
 * conflicts with sibling items and path conflicts. GetStateAsync rebuilds progress from execution
 * history, and the verification-state methods write a summary status back to the settings object.
 */
using log4net;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.ForestRecovery.Models;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts.Extensions;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ForestRecovery
{
    public class RecoveryWorkflowItem<T> : IRecoveryWorkflowItem, IJobWorkflowItem where T : forestRecoveryDCSettings
    {
        protected readonly ILog logger;
        protected readonly ISchema schema;
        protected readonly IRequestService requestService;
        protected readonly IHostDiscoveryService hostDiscoveryService;
        protected readonly IPropertyValidator propertyValidator;
        /// <summary>
        /// Shared workflow that supplies the root action config, plan-level fallback credentials,
        /// the recovery site and the sibling items used for the address conflict check.
        /// </summary>
        protected readonly RecoveryWorkflow workflow;
        protected readonly IMessagesService messagesHelper;
        protected readonly IJobContextService jobContextService;
        protected T settings { get; }

        public RecoveryWorkflowItem(T controllerSettings, ILog logger, ISchema schema, RecoveryWorkflow workflow,
            IRequestService requestService, persistentDomainController controller,
            IHostDiscoveryService hostDiscoveryService, IPropertyValidator propertyValidator,
            IMessagesService messagesHelper, IJobContextService jobContextService)
        {
            this.logger = logger;
            this.schema = schema;
            this.requestService = requestService;
            this.hostDiscoveryService = hostDiscoveryService;
            this.propertyValidator = propertyValidator;
            this.workflow = workflow;
            this.messagesHelper = messagesHelper;
            this.jobContextService = jobContextService;
            settings = controllerSettings;
            // Target pairs the restore settings with the persisted controller and carries the
            // host, backup and job parameters that later steps fill in or read.
            Target = new ForestRecoveryTarget()
            {
                RestoreSettings = controllerSettings, Controller = controller, Method = controllerSettings.recoveryMethod
            };
            // Falls back to an empty array when no saved controller or role list exists, so
            // callers can enumerate the roles without a null check.
            FsmoRoles = Target?.SavedController?.fsmoRoles ?? Array.Empty<string>();
            // Plain string equality is ordinal and case-sensitive, so a domain name that differs
            // from the forest name only in letter case is not treated as the root domain.
            IsRootDomain = settings.domainName == settings.forestName;
        }

        public forestRecoveryDCSettings Settings => settings;
        public string[] FsmoRoles { get; }
        public bool IsRootDomain { get; }
        public virtual bool IsDnsServer => false;
        public virtual string[] ClientDnsAddresses => null;
        public string Domain => Settings.domainName;
        public controllerRecoveryMethod Method => settings.recoveryMethod;
        public string ComputerPassword { get; set; }
        public ForestRecoveryTarget Target { get; }
        public GraphObject TargetObject => Settings;
        public string Id => Target.RestoreSettings?.id;
        /// <summary>
        /// Becomes true once a connect helper stores a discovered host, and false again after a
        /// failed connect clears it.
        /// </summary>
        public bool Connected => Target.Host != null;
        public backupSet Backup => Target.Backup;

        /// <summary>
        /// Tries three sources in order and returns the first IPv4 literal found: the configured
        /// target host name, then the discovered host's name, then the host's address list. The
        /// returned hostName is always the settings name, whatever the address source. Returns null
        /// when nothing yields an IPv4 literal, and also after any exception, which is logged as a
        /// warning.
        /// </summary>
        public hostAddress GetTargetHostAddress()
        {
            try
            {
                var name = Settings.name;
                var targetAddress = GetIpAddress(Settings?.targetHostName);
                if (targetAddress != null)
                {
                    return new hostAddress
                    {
                        hostName = name,
                        ipAddress = targetAddress
                    };
                }

                // A host name is only used when it is itself an IPv4 literal; an ordinary DNS name
                // yields null here because GetIpAddress does no name resolution.
                targetAddress = GetIpAddress(Target?.Host?.name);
                if (targetAddress != null)
                {
                    return new hostAddress
                    {
                        hostName = name,
                        ipAddress = targetAddress
                    };
                }

                if (Target?.Host?.ipAddresses?.Any() == true)
                {
                    targetAddress = Target.Host.ipAddresses.Select(a => GetIpAddress(a)).FirstOrDefault(a => a != null);
                    if (targetAddress != null)
                    {
                        return new hostAddress
                        {
                            hostName = name,
                            ipAddress = targetAddress
                        };
                    }
                }
            }
            catch (Exception e)
            {
                logger.Warn($"Failed to determine DC address {Target.ControllerNetbiosName}", e);
            }

            return null;
        }

        /// <summary>
        /// Must run before the executor job starts, because it only edits Target.ExecutorJobParams
        /// in memory and returns an already completed task.
        /// </summary>
        public virtual Task InitAsync()
        {
            var workflowConfig = workflow.RootContext.GetConfig<forestRecoveryActionConfig>();
            var parameters = Target.ExecutorJobParams;
            // Tags the executor parameters with the workflow id so its actions are linked back to
            // this workflow.
            parameters.SetFullActionValue<workflowActionConfig>(a => a.workflowId, workflow.Id);
            var deploy = Settings.agentDeploymentSetting;
            // A per-DC value of default defers to the workflow-wide deployment setting; any other
            // per-DC value overrides it.
            if (deploy == agentDeploymenOption.@default)
            {
                deploy = workflowConfig.agentDeploymentSetting;
            }
            
            // Reinstallation enables deployment and forces it, noInstallation disables it, and
            // every other value enables it without forcing.
            switch (deploy)
            {
                case agentDeploymenOption.reinstallation:
                    parameters.SetFullActionValue<agentDeploymentActionConfig>(a => a.disabled, false);
                    parameters.SetFullActionValue<agentDeploymentActionConfig>(a => a.forceInstallation, true);
                    break;
                case agentDeploymenOption.noInstallation:
                    parameters.SetFullActionValue<agentDeploymentActionConfig>(a => a.disabled, true);
                    parameters.SetFullActionValue<agentDeploymentActionConfig>(a => a.forceInstallation, false);
                    break;
                default:
                    parameters.SetFullActionValue<agentDeploymentActionConfig>(a => a.disabled, false);
                    parameters.SetFullActionValue<agentDeploymentActionConfig>(a => a.forceInstallation, false);
                    break;
            }

            // Points the agent action at this DC's settings object through a soft link.
            parameters.SetFullActionValue<agentActionConfig>(a => a.actionTarget, Settings?.ToSoftLink());

            return Task.CompletedTask;
        }

        public virtual Task VerifyAsync(IJobActionContext context)
        {
            return VerifyTargetHostAsync(context);
        }

        /// <summary>
        /// Connects nothing and yields a null address here; overrides can use the protected domain
        /// or alternate connect helpers.
        /// </summary>
        public virtual Task<hostAddress> ConnectAsync(IJobActionContext context)
        {
            return Task.FromResult<hostAddress>(null);
        }

        /// <summary>
        /// Reports none until an execution record exists for Target.RecordId. Otherwise it copies
        /// the record's state and result, maps each action record to a recovery stage, and picks
        /// the last fully finished stage.
        /// </summary>
        public async Task<RecoveryItemState> GetStateAsync()
        {
            var result = new RecoveryItemState()
            {
                ExecutionState = executionState.none,
                Item = this
            };
            var executionRecord = await this.requestService.TryGetAsync<jobRecord>(
                GraphPath.Build(GraphPath.ExecutionHistory, this.Target.RecordId), options:
                new[] { new ExpandOption("actions") });
            if (executionRecord != null)
            {
                result.ExecutionState = executionRecord.executionState;
                result.ExecutionResult = executionRecord.executionResult;
                //find completed stage

                if (executionRecord.actions?.Any() == true)
                {
                    var actionStages = new Dictionary<actionRecord, recoveryStage>();
                    // Actions are ordered by executionOrder so that the positional match against
                    // the rule's action list further down lines up with the rule's ordering.
                    var actionsArray = executionRecord.actions.OrderBy(a => a.executionOrder).ToArray();
                    // Runtime action contexts are preferred because they can be matched by action
                    // id rather than by position.
                    var jobActionContexts = jobContextService.GetJobActions(executionRecord.originalId);
                    if (jobActionContexts != null && jobActionContexts.Any())
                    {
                        foreach (var actionRecord in actionsArray)
                        {
                            // Actions whose config carries no stage, or is not a
                            // workflowActionConfig, count as restore preparation.
                            var stage = recoveryStage.restorePreparation;
                            var actionConfig =
                                jobActionContexts.FirstOrDefault(a => a.ActionId == actionRecord.id);
                            if (actionConfig != null)
                            {
                                if (actionConfig.ActionConfig is workflowActionConfig { recoveryStage: var stageFromConfig })
                                {
                                    stage = stageFromConfig;
                                }
                            }
                            else
                            {
                                logger.Warn($"Workflow: failed to retrieve runtime action for {actionRecord}");
                            }

                            // TryAdd keeps the first stage recorded if the same action record
                            // instance is seen twice.
                            actionStages.TryAdd(actionRecord, stage);
                        }
                    }
                    else
                    {
                        // Fallback when no runtime contexts exist: loads the source job rule with
                        // its actions expanded and matches configs to records by index.
                        var rule = await this.requestService.TryGetAsync<job>(
                            GraphPath.Build(GraphPath.Jobs, executionRecord.sourceRuleId),
                            new[] { "actions" }, flow: ExecutionFlow.JobToDc);
                        if (rule?.actions?.Any() == true)
                        {
                            for (int i = 0; i < actionsArray.Length; i++)
                            {
                                var stage = recoveryStage.restorePreparation;
                                var actionRecord = actionsArray[i];
                                // Records beyond the end of the rule's action list keep the
                                // default stage and log a warning.
                                if (i < rule.actions.Length)
                                {
                                    if (rule.actions[i] is workflowActionConfig { recoveryStage: var stageFromConfig })
                                    {
                                        stage = stageFromConfig;
                                    }
                                }
                                else
                                {
                                    logger.Warn($"Workflow: failed to retrieve action config for {actionRecord}");
                                }

                                actionStages.TryAdd(actionRecord, stage);
                            }
                        }
                    }

                    //completed if every action of the stage has a result
                    var lastStage =
                        actionsArray.Where(a => actionStages.ContainsKey(a)).GroupBy(a => actionStages[a])
                            .Where(a => a.All(c => c.executionResult != executionResult.none))
                            .OrderBy(a => a.Max(c => c.stoppedDateTime))
                            .LastOrDefault();
                    // Null when no stage has all of its actions finished, leaving
                    // LastCompletedStage unset. Example: stage A finished with latest stop 10:05,
                    // stage B finished with latest stop 10:20, stage C still has a pending action,
                    // so the result is B.
                    if (lastStage != null)
                    {
                        result.LastCompletedStage = lastStage.Key;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Discovers the host by DC, domain and forest name. On any failure the host is cleared and
        /// the agent actions are disabled before the exception is rethrown, so later actions cannot
        /// run against a stale host.
        /// </summary>
        protected async Task<hostAddress> ConnectDomainHostAsync(IJobActionContext context)
        {
            try
            {
                var host = await this.hostDiscoveryService.ConnectDomainHostAsync(this.settings.name,
                    this.settings.domainName, this.settings.forestName);
                return await UpdateHostParametersAsync(context, host);
            }
            catch
            {
                await UpdateHostParametersAsync(context, null);
                throw;
            }
        }

        protected async Task<hostAddress> ConnectAlternateHostAsync(IJobActionContext context, string accountPropName,
            string passwordPropName)

        {
            // Credentials are read from the named settings properties, falling back to the
            // plan-wide target host account and password when the property is unset.
            var account = settings.Get(accountPropName, (string)null) ?? workflow.Plan.targetHostUserName;
            var password = settings.Get(passwordPropName, (string)null) ?? workflow.Plan.targetHostUserPassword;
            var site = await workflow.GetRecoverySiteAsync();
            // Missing credentials are only reported, as warnings, when there is no recovery site
            // and the plan is not a standby forest plan.
            if (site == null && !workflow.StandbyForestPlan)
            {
                //account and password are required to authenticate against DCs and other resources in authenication-merge forest mode
                await this.propertyValidator.CheckStringValueAsync(settings, accountPropName, account, context, severity.warning);
                await this.propertyValidator.CheckStringValueAsync(settings, passwordPropName, password, context, severity.warning);
            }

            // During verification a missing targetHostName is reported and the method returns null
            // without trying to connect; during a real run the same check throws instead.
            if (context.JobContext.Verification)
            {
                //soft-port for targetHostName to check for possible value before credentials 
                if (!await this.propertyValidator.CheckStringValueAsync(settings, "targetHostName", context, severity.error))
                {
                    return null;
                }
            }
            else
            {
                await this.propertyValidator.CheckStringValueAndThrowAsync(settings, "targetHostName", context, severity.error);
            }

            try
            {
                // Failure handling matches ConnectDomainHostAsync: host cleared, agent actions
                // disabled, exception rethrown.
                var host = await this.hostDiscoveryService.ConnectAlternateHostAsync(this.settings.targetHostName,
                    account,
                    password, site);
                return await UpdateHostParametersAsync(context, host);
            }
            catch
            {
                await UpdateHostParametersAsync(context, null);
                throw;
            }
        }

        /// <summary>
        /// Reports an error when the SYSVOL and database folders are the same path, ignoring letter
        /// case.
        /// </summary>
        protected async Task VerifyDirectoryFoldersAsync(IJobActionContext context, string sysvolPropName, string databasePropName, string logsPropName)
        {
            //verify if SYSVOL and NTDS paths are the same
            var sysvolFolder = settings.Get<string>(sysvolPropName, default);
            var databaseFolder = settings.Get<string>(databasePropName, default);
            // An empty SYSVOL value skips the check; a null database folder never equals a
            // non-empty SYSVOL value, so nothing is reported.
            if (string.IsNullOrEmpty(sysvolFolder) == false)
            {
                if (sysvolFolder.Equals(databaseFolder, StringComparison.OrdinalIgnoreCase))
                {
                    var message = string.Format(Messages.Forest_SysvolDatabasePathConflict, databaseFolder);
                    await context.ReportVerificationtAsync(message, severity.error, settings);
                }
            }
        }

        /// <summary>
        /// Only DCs with a configured target host name take part. Each other such item whose IPv4
        /// address equals this one's adds one error naming that item.
        /// </summary>
        private async Task VerifyTargetHostAsync(IJobActionContext context)
        {
            if (string.IsNullOrEmpty(Settings?.targetHostName))
            {
                return;
            }

            var targetAddress = GetTargetHostAddress()?.ipAddress;
            if (!string.IsNullOrEmpty(targetAddress))
            {
                // Excludes this item by reference, so it is not compared with itself.
                var items = workflow.Items.Where(a => a != this && !string.IsNullOrEmpty(a.Settings?.targetHostName))
                    .ToArray();
                foreach (var item in items)
                {
                    //it might be physical DC
                    var itemTargetAddress = item.GetTargetHostAddress()?.ipAddress;
                    if (itemTargetAddress?.Equals(targetAddress) == true)
                    {
                        var error =
                            string.Format(Errors.Forest_ConflictTargetAddresses,
                                this.propertyValidator.GetPropertyName(settings, "targetHostName"), item.Settings.name);
                        await context.ReportVerificationtAsync(error, severity.error, settings);
                    }
                }
            }
        }

        internal static string GetIpAddress(string name)
        {
            if (name != null)
            {
                if (IPAddress.TryParse(name, out var address) &&
                    address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    return address.ToString();
                }
            }

            return null;
        }

        /// <summary>
        /// Replaces Target.Host and sends a fresh parameter set to the running job. A null host
        /// disables both agent actions, and a real host links both actions to it.
        /// </summary>
        private async Task<hostAddress> UpdateHostParametersAsync(IJobActionContext context, managedHost host)
        {
            Target.Host = host;
            var parameters = new ruleParameters();
            if (host == null)
            {
                parameters.SetFullActionValue<agentActionConfig>(a => a.disabled, true);
                parameters.SetFullActionValue<agentDeploymentActionConfig>(a => a.disabled, true);
            }
            else
            {
                parameters.SetFullActionValue<agentActionConfig>(a => a.managedHost, Target.Host?.ToSoftLink());
                parameters.SetFullActionValue<agentDeploymentActionConfig>(a => a.managedHost,
                    Target.Host?.ToSoftLink());
            }

            await context.JobContext.UpdateActionParametersAsync(parameters);
            // A failed connection yields no address, so the connect helpers return null to their
            // callers.
            if (host == null)
            {
                return null;
            }

            return new hostAddress
            {
                hostName = host.name,
                ipAddress = host.ipAddresses?.FirstOrDefault()
            };
        }

        /// <summary>
        /// Turns the highest severity among the settings object's lastVerificationMessages into an
        /// execution result and stores it as lastVerificationStatus. Returns none when the settings
        /// have no object path, or when any step throws, after logging the error.
        /// </summary>
        public async Task<executionResult> UpdateVerificationStateAsync()
        {
            try
            {
                var settingsPath = Target.RestoreSettings?.objectPath;
                if (string.IsNullOrEmpty(settingsPath))
                {
                    return executionResult.none;
                }

                var severity =
                    await this.messagesHelper.GetHighestSeverityByPathAsync(
                        GraphPath.Build(settingsPath, "lastVerificationMessages"));
                var itemStatus = severity.ToExecutionResult();
                var updateRequest = new GraphObject();
                updateRequest.Set(nameof(forestRecoveryDCSettings.lastVerificationStatus), itemStatus,
                    preserveNulls: false);
                await this.requestService.UpdateAsync(settingsPath, updateRequest);
                return itemStatus;
            }
            catch (Exception e)
            {
                logger.Error(
                    "Forest recovery plan settings status update failed. Plan: " + workflow.Plan?.name + " DC: " +
                    Target.RestoreSettings?.objectName, e);
            }

            return executionResult.none;
        }

        /// <summary>
        /// Stores the parent execution path on the settings object and resets
        /// lastVerificationStatus to none. Failures are logged with the plan and DC names and are
        /// not rethrown.
        /// </summary>
        public async Task ResetVerificationStateAsync(string parentExecutionPath)
        {
            try
            {
                if (parentExecutionPath != null)
                {
                    _ = new ExecutionPath(parentExecutionPath, Target.RecordId).Path;
                }

                var updateRequest = new GraphObject();
                // Only the path is set with preserveNulls enabled, so a null parentExecutionPath
                // still goes into the update request.
                updateRequest.Set(nameof(forestRecoveryDCSettings.lastVerificationPath), parentExecutionPath,
                    preserveNulls: true);
                updateRequest.Set(nameof(forestRecoveryDCSettings.lastVerificationStatus), executionResult.none,
                    preserveNulls: false);
                await this.requestService.UpdateAsync(Target.RestoreSettings?.objectPath, updateRequest);
            }
            catch (Exception e)
            {
                logger.Error(
                    "Forest recovery plan settings status update failed. Plan: " + workflow.Plan?.name + " DC: " +
                    Target.RestoreSettings?.objectName, e);
            }
        }
    }
}
