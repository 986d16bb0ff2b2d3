/*
 * Raises a change alert against a target graph object as one job action. SafeExecuteAsync first
 * resolves the target, either from the job's "TargetItem" argument or by fetching it from an
 * object path, then reads the job rule as an alert rule. RaiseAlertAsync asks the alerting service
 * about suppression and then either reports that the alert is already raised and returns a skipped
 * result, or creates the alert, publishes it as "Alert" and hands it to the alerting service to
 * process. Any exception is logged as a warning and rethrown.
 */
namespace Cyverex.ServiceManager.Alerting.Jobs;

using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Jobs;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using System;
using System.Linq;
using System.Threading.Tasks;
using Resources = Cyverex.ServiceManager.Resources;
using ServiceContracts = Cyverex.ServiceManager.Service.Contracts;

internal sealed class RaiseChangeAlertAction
    : JobActionBase<raiseAlertActionConfig>
{
    private readonly IRequestService requestService;
    private readonly IAlertingService alertingService;

    public RaiseChangeAlertAction(
        IRequestService requestService,
        IAlertingService alertingService,
        ILog logger)
        : base(logger)
    {
        this.requestService = requestService;
        this.alertingService = alertingService;
    }

    /// <summary>
    /// The bare throw keeps the original stack trace, so the failure still propagates after being
    /// logged.
    /// </summary>
    protected override async Task<actionResult> SafeExecuteAsync(raiseAlertActionConfig raiseActionconfig, IJobActionContext context)
    {
        try
        {
            var targetObject = await this.GetTargetObjectAsync(raiseActionconfig, context)
                                         .ConfigureAwait(false);
            // The target is resolved before the rule is read, so a missing target fails first.
            var rule = context.JobContext.Rule.ToDerivedType<alertRule>();

            return await this.RaiseAlertAsync(
                             rule,
                             targetObject,
                             context.PublicVariables,
                             raiseActionconfig,
                             context)
                             .ConfigureAwait(false);
        }
        catch (Exception e)
        {
            this.logger.Warn("Failed to raise alert", e);
            throw;
        }
    }

    private async Task<actionResult> RaiseAlertAsync(
        alertRule rule,
        GraphObject targetObject,
        IVariables variables,
        raiseAlertActionConfig raiseActionconfig,
        IJobActionContext context)
    {
        // Name and type come from the listed property keys and are used only in the log line and
        // the already-raised message.
        var name = targetObject.GetAny<string>("objectName", "name");
        var type = targetObject.GetAny<string>("nestedDisplayType", "displayType");
        this.logger.Info($"Rasing alert. Target: {name} {type} {targetObject}");
        // The target and trigger are stored in the variables before the suppression check, so that
        // check and the alert creation both receive them.
        variables.Set("TargetItem", targetObject);

        // A trigger item is added only when the job arguments carry one that is a GraphObject.
        if (context.JobContext.Args.Get("TriggerItem") is GraphObject ggObj)
        {
            variables.Set("TriggerItem", ggObj);
        }

        var suppression =
            await this.alertingService.CheckSuppressionAsync(
                raiseActionconfig,
                rule.id,
                variables,
                targetObject)
                      .ConfigureAwait(false);

        // In test mode the suppression result is ignored, so a new alert is created even if one is
        // already raised.
        if (!raiseActionconfig.testMode && suppression.AlreadyRaised)
        {
            this.logger.Info($"Alert is already raised. Rule: {rule} Entity: {name}, {type}");
            await context.Messages.ReportAsync(
                         targetObject,
                         Resources.Messages.Alerting_AlreadyRaised,
                         type,
                         name)
                         .ConfigureAwait(false);
            return context.AllocateResult<commonActionResult>(
                executionResult.skipped,
                true);
        }

        var alert = await this.CreateAlertAsync(
                                  variables,
                                  raiseActionconfig,
                                  rule,
                                  suppression)
                              .ConfigureAwait(false);
        // Publishing the alert in the context's public variables lets it be read from the context
        // after this action.
        context.PublicVariables.Set("Alert", alert);

        // The configuration flags for severity propagation, dismissing related alerts and linking
        // are passed straight through to the service.
        await this.alertingService.ProcessNewAlertAsync(
            alert,
            context.JobContext.JobInstance,
            targetObject,
            raiseActionconfig.propagateSeverity,
            raiseActionconfig.dismissRelatedAlerts,
            raiseActionconfig.linkAlert)
                  .ConfigureAwait(false);

        return context.AllocateResult<commonActionResult>(executionResult.success);
    }

    private async Task<GraphObject> GetTargetObjectAsync(
        raiseAlertActionConfig raiseActionconfig,
        IJobActionContext context)
    {
        string? targetObjectPath = null;

        // A missing argument, or one that is not a GraphObject, yields null and falls through to
        // fetching by path.
        var contextAlertTarget = context.JobContext.Args.Get("TargetItem") as GraphObject;

        if (contextAlertTarget == null)
        {
            targetObjectPath = raiseActionconfig.targetObject?.objectPath;
        }
        else
        {
            // The argument's own object path is preferred, and the configured path is used only
            // when that is null.
            var objectPath = contextAlertTarget.GetObjectPath();
            objectPath ??= raiseActionconfig.targetObject?.objectPath;

            targetObjectPath = objectPath;

            // These are identifying properties only; a target that has nothing beyond them is
            // treated as a stub.
            var missingPropertyNames = new[]
            {
                "id",
                "objectType",
                "objectPath",
                "objectName"
            };

            // For example, a target holding only "id" and "objectPath" has no names left after
            // Except, so it is discarded and the full object is fetched by path.
            if (!contextAlertTarget
                        .GetPropertyNames()
                        .Except(missingPropertyNames)
                        .Any())
            {
                this.logger.Warn($"Alert target contains only min set of props {contextAlertTarget}");
                contextAlertTarget = null;
            }
        }

        if (contextAlertTarget == null)
        {
            // With no usable target and no path there is nothing to fetch, so a NotFoundException
            // is thrown.
            if (string.IsNullOrEmpty(targetObjectPath))
            {
                throw new NotFoundException(Resources.Errors.Alerting_TargetObjectMissing);
            }

            this.logger.Warn($"Requesting alert target object: {targetObjectPath}");

            // The fetched object replaces the stub or the missing argument as the alert target.
            contextAlertTarget = await this.requestService.GetAsync(targetObjectPath)
                                           .ConfigureAwait(false);
        }

        return contextAlertTarget;
    }

    /// <summary>
    /// Forwards the configured severity, subject, message, action and relation pattern, together
    /// with the rule, the suppression keys and the variables, to the alerting service.
    /// </summary>
    private async Task<alert> CreateAlertAsync(
        IVariables variables,
        raiseAlertActionConfig raiseActionconfig,
        alertRule rule,
        ISuppressionKeysContainer suppression)
    {
        var alert = await this.alertingService.CreateChangeAlertAsync(
                    raiseActionconfig.severity,
                    raiseActionconfig.subject,
                    raiseActionconfig.message,
                    raiseActionconfig.action,
                    rule,
                    suppression,
                    raiseActionconfig.relationPattern,
                    variables)
                .ConfigureAwait(false);

        return alert;
    }
}
