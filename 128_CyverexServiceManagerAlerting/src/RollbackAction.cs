/*
 * Runs a rollback as a job action. It takes its rollback configuration from the job context and
 * finds the item to roll back: first a published "TargetItem" variable, otherwise it reads the
 * item at a path taken from the job arguments or the configuration. It then checks the item and
 * passes its path to the restore service. History records go through a "Restore" category check
 * that can end the action as a failure without restoring. Non-record items only get warnings when
 * account-filter options are set.
 */
using Constants = Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using System;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using EnsureThat;
using log4net;

namespace Cyverex.ServiceManager.Alerting
{
    /// <summary>
    /// Registered in the container under the "cyverex.graph.rollbackActionConfig" key, which
    /// matches the configuration type read in ExecuteAsync.
    /// </summary>
    public sealed class RollbackAction : IJobAction
    {
        private readonly ILog logger;
        private readonly IRestoreService restoreService;
        private readonly IRequestService requestService;
        private readonly IAnnotationHelper annotationHelper;

        /// <summary>
        /// The constructor stores its dependencies as given and does not check them for null.
        /// </summary>
        public RollbackAction(ILog logger, IRestoreService restoreService, IAnnotationHelper annotationHelper, IRequestService requestService)
        {
            this.logger = logger;
            this.restoreService = restoreService;
            this.requestService = requestService;
            this.annotationHelper = annotationHelper;
        }

        public async Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            // EnsureArg throws here if the configuration is null or its effectiveFilter is empty
            // or whitespace, so nothing below runs without a filter.
            var rollbackConfig = context.GetConfig<rollbackActionConfig>();
            EnsureArg.IsNotNull(rollbackConfig);
            EnsureArg.IsNotEmptyOrWhiteSpace(rollbackConfig.effectiveFilter);
            // Republishes the current "Action" variable under "RollbackAction" so later steps of
            // the job can see which action started the rollback.
            context.PublicVariables.Set<object>("RollbackAction", context.PublicVariables.Get<object>("Action"));
            var itemToRollback = context.PublicVariables.Get<GraphObject>("TargetItem");
            if (itemToRollback is null)
            {
                // The job arguments win over the configured item; the configured item is used only
                // when the arguments give no object path.
                string path = context.JobContext.Args?.GetObjectPath() ?? rollbackConfig.itemToRollback?.GetObjectPath();
                if (string.IsNullOrEmpty(path))
                {
                    throw new NotFoundException(Resources.Errors.Alerting_TargetObjectMissing);
                }

                // read item
                itemToRollback = await requestService.GetAsync(path);

            }

            // A missing object type counts as not being a history record.
            bool isRecord = itemToRollback.GetObjectType()?.Equals("cyverex.graph.historyRecord") ?? false;
            // When neither account option is set, no checks run here. Otherwise, records get the
            // discovery-status check and other items get warnings.
            if (!rollbackConfig.ignoreServiceAccounts && rollbackConfig.ignoredAccounts?.Any() != true)
            {
            }
            else if (!isRecord)
            {
                if (rollbackConfig.ignoreServiceAccounts)
                {
                    // Uses the schema's annotated display name for the option and falls back to a
                    // name built from the property name, so the warning always names the option.
                    string accountsPropName = annotationHelper.GetDisplayName("cyverex.graph.rollbackActionConfig", nameof(rollbackConfig.ignoreServiceAccounts)) ?? Constants.PropName.GetDisplayName(nameof(rollbackConfig.ignoreServiceAccounts));
                    await context.Messages.ReportWarningAsync(Resources.Messages.Alerting_AccountOptionIgnored, accountsPropName, itemToRollback.Get("displayType"));
                }
                if (rollbackConfig.ignoredAccounts?.Any() == true)
                {
                    string accountsPropName = annotationHelper.GetDisplayName("cyverex.graph.rollbackActionConfig", nameof(rollbackConfig.ignoredAccounts)) ?? Constants.PropName.GetDisplayName(nameof(rollbackConfig.ignoredAccounts));
                    await context.Messages.ReportWarningAsync(Resources.Messages.Alerting_AccountOptionIgnored, accountsPropName, itemToRollback.Get("displayType"));
                }

            }
            else
            {
                // A missing status defaults to 0 (pending), so it is rejected. The item must have
                // been discovered in its resource.
                discoveryStatus status = (discoveryStatus)itemToRollback.Get<int>("discoveryStatus", 0);
                // Only a discovered record passes this check. For example, a record stored without
                // "discoveryStatus" reads as 0 and is rejected with a bad-request error.
                if (status != discoveryStatus.discovered)
                {
                    throw new BadRequestException(string.Format(Resources.Errors.Alerting_IncorrectDiscoveryStatus, itemToRollback.GetObjectName()));
                }
            }

            if (isRecord)
            {
                // Check restore account's property
                var restoreAccountOptions = itemToRollback.GetAsGraphCollection("categories")?.FirstOrDefault(a => string.Equals(a.Get<string>("name"), "Restore", StringComparison.OrdinalIgnoreCase))?.Get<string>("value");
                // The category name is matched without regard to case, but the value must be
                // exactly "Disabled". A missing category or value gives null here, which does not
                // match, so the rollback proceeds.
                if (string.CompareOrdinal(restoreAccountOptions, "Disabled") == 0)
                {
                    var who = itemToRollback.Get("initiatorName") ?? Resources.Messages.Alerting_UnknownInitiator;
                    var name = itemToRollback.GetTargetObjectName();
                    string type = annotationHelper.GetDisplayName(itemToRollback.GetNestedType());
                    logger.Error($"Rollback is disabled. Who: {who} Name: {name} Type: {type}");
                    await context.Messages.ReportErrorAsync(Resources.Messages.Alerting_RollbackDisabled, who, name, type);
                    // Ends the action as a failure marked as an idle run, without calling the
                    // restore service.
                    return new commonActionResult { executionResult = executionResult.failure, id = context.ActionId, name = context.Name, idleRun = true };
                }

                await context.Messages.ReportAsync(Resources.Messages.Alerting_RollingBack, 
                    itemToRollback.GetTargetObjectName(), annotationHelper.GetDisplayName(itemToRollback.GetNestedType()),
                    itemToRollback.Get("initiatorName") ?? Resources.Messages.Alerting_UnknownInitiator); 
            }

            // Restores only the single target path, without backing up the restored items or
            // bringing back deleted children, and with Azure sync run as part of the restore.
            RestoreActionParameters restoreAction = new()
            {
                Items = new[] { itemToRollback.GetObjectPath() },
                BackupRestoredItems = false,
                RunAzureSync = true, // It's important to execute synchro
                RestoreDeletedChildren = false,
            };

            // The restore service's result is returned unchanged as this action's result.
            return await restoreService.RestoreItemsAsync(context, restoreAction);
        }
    }

}
