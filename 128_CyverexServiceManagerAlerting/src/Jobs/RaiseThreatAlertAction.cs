namespace Cyverex.ServiceManager.Alerting.Jobs;

using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Jobs;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using log4net;
using System.Linq;
using System.Threading.Tasks;
using Resources = Cyverex.ServiceManager.Resources;

/// <summary>
/// Job step of a risk rule: raises a threat (risk) alert with the configured evidence for the
/// target the rule found, unless one is already raised, as RaiseChangeAlertAction does for change
/// alerts.
/// </summary>
internal sealed class RaiseThreatAlertAction
    : JobActionBase<raiseThreatAlertActionConfig>
{
    private readonly IRequestService requestService;
    private readonly IAlertingService alertingService;

    public RaiseThreatAlertAction(
        IRequestService requestService,
        IAlertingService alertingService,
        ILog logger)
        : base(logger)
    {
        this.requestService = requestService;
        this.alertingService = alertingService;
    }

    protected override async Task<actionResult> SafeExecuteAsync(raiseThreatAlertActionConfig config, IJobActionContext context)
    {
        var rule = context.JobContext.Rule.ToDerivedType<alertRule>();
        var variables = context.PublicVariables;

        // The target comes from the job arguments, else from the configured path.
        var targetObject = context.JobContext.Args?.Get("TargetItem") as GraphObject;
        if (targetObject == null)
        {
            var targetObjectPath = config.targetObject?.objectPath;
            if (string.IsNullOrEmpty(targetObjectPath))
            {
                throw new NotFoundException(Resources.Errors.Alerting_TargetObjectMissing);
            }

            targetObject = await this.requestService.GetAsync(targetObjectPath).ConfigureAwait(false);
        }

        variables.Set("TargetItem", targetObject);
        var triggerObject = context.JobContext.Args?.Get("TriggerItem") as GraphObject;
        if (triggerObject != null)
        {
            variables.Set("TriggerItem", triggerObject);
        }

        var suppression = await this.alertingService.CheckSuppressionAsync(config, rule?.id, variables, targetObject)
                                    .ConfigureAwait(false);
        if (!config.testMode && suppression.AlreadyRaised)
        {
            var name = targetObject.GetAny<string>("objectName", "name");
            var type = targetObject.GetAny<string>("nestedDisplayType", "displayType");
            await context.Messages.ReportAsync(targetObject, Resources.Messages.Alerting_AlreadyRaised, type, name)
                         .ConfigureAwait(false);
            return context.AllocateResult<commonActionResult>(executionResult.skipped, true);
        }

        var result = await this.alertingService.CreateRiskAlertAsync(
                                   config.severity,
                                   config.subject,
                                   config.message,
                                   config.action,
                                   rule,
                                   suppression,
                                   config.relationPattern,
                                   targetObject,
                                   triggerObject,
                                   variables,
                                   config.evidence)
                               .ConfigureAwait(false);
        context.PublicVariables.Set("Alert", result.Alert);

        await this.alertingService.ProcessNewAlertAsync(
                      result.Alert,
                      context.JobContext.JobInstance,
                      targetObject,
                      config.propagateSeverity,
                      config.dismissRelatedAlerts,
                      config.linkAlert)
                  .ConfigureAwait(false);

        // Evidence that could not be resolved leaves the alert raised with warnings.
        return result.Warnings.Any()
            ? context.AllocateResult<commonActionResult>(executionResult.warning, errors: result.Warnings.ToArray())
            : context.AllocateResult<commonActionResult>(executionResult.success);
    }
}
