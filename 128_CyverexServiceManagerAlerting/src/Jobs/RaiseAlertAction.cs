/*
 * Raises one alert for a rule against a target object, unless that rule already has an alert
 * raised on it. It reads the action config, takes the target path from the job arguments or the
 * config, and loads the object through the request service. It then asks the alerting service to
 * create the alert and, as the config chooses, to propagate severity, link the alert to the target
 * and dismiss related alerts. Actions share data through the context's public variables:
 * TargetItem is set before the alert is created and Alert after. Any failure is reported, logged
 * and rethrown.
 */
using System;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using EnsureThat;
using log4net;

namespace Cyverex.ServiceManager.Alerting.Jobs
{
    internal sealed class RaiseAlertAction : IJobAction
    {
        private readonly ILog logger;
        private readonly IRequestService requestService;
        private readonly IAlertingService alertingService;

        public RaiseAlertAction(IRequestService requestService, IAlertingService alertingService, ILog logger)
        {
            this.requestService = requestService;
            this.alertingService = alertingService;
            this.logger = logger;
        }

        public async Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            var raiseActionconfig = context.GetConfig<raiseAlertActionConfig>();
            EnsureArg.IsNotNull(raiseActionconfig);

            // The job id doubles as the rule id, both for the duplicate check and for the new
            // alert.
            var ruleId = context.JobContext.JobId;

            this.logger.Info("Starting the raise alert action. Rule: " + ruleId + " Job: " + context.JobContext.JobInstanceId + " Action: " + context.ActionId);

            try
            {
                //we need to expose the current action variable in a different variable than because the alert action could overwrite it
                context.PublicVariables.Set("RaiseAlertAction", context.PublicVariables.Get<object>("Action"));

                // Job arguments come first and the config's target object is the fallback; if both
                // give null or empty, the NotFoundException goes to the outer catch, which reports
                // it and rethrows.
                var targetObjectPath = context.JobContext.Args?.GetObjectPath() ?? raiseActionconfig.targetObject?.objectPath;
                if (string.IsNullOrEmpty(targetObjectPath))
                {
                    throw new NotFoundException(Errors.Alerting_TargetObjectMissing);
                }

                var targetObject = await this.requestService.GetAsync(targetObjectPath);

                // Nested names win over the plain ones, and these names are only used in progress
                // messages.
                var typeName = targetObject.Get("nestedDisplayType") ?? targetObject.Get("displayType");
                var instanceName = targetObject.Get("objectName") ?? targetObject.Get("name");

                // An alert already raised means a NoOp result flagged as an idle run: nothing is
                // created or linked, and TargetItem and Alert stay unset.
                if (await alertingService.IsRaisedAsync(targetObject, ruleId))
                {
                    this.logger.Warn($"Alert is already raised. Rule: {ruleId} Entity: {targetObject}");

                    //this doesn't work as a generic action call, if app is not running we don't get progress reports
                    await context.Messages.ReportAsync(Messages.Alerting_AlreadyRaised, typeName, instanceName);

                    return new commonActionResult
                    {
                        id = context.ActionId,
                        name = raiseActionconfig.name,
                        executionResult = executionResult.NoOp,
                        errors = null,
                        idleRun = true,
                    };
                }

                await context.Messages.ReportAsync(Messages.Alerting_RaisingAlert, typeName, instanceName);

                // Set before CreateAlertAsync, which is given the public variables, so the target
                // object is among them.
                context.PublicVariables.Set("TargetItem", targetObject);

                var alert = await this.alertingService.CreateAlertAsync(raiseActionconfig.severity, raiseActionconfig.subject, raiseActionconfig.message, raiseActionconfig.action, ruleId, raiseActionconfig.relationPattern, context.PublicVariables);

                if (raiseActionconfig.propagateSeverity)
                {
                    await this.alertingService.PropagateSeverityAsync(targetObject, alert);
                }
                
                if (raiseActionconfig.linkAlert)
                {
                    await this.alertingService.LinkAlertAsync(targetObject, alert);
                }

                if (raiseActionconfig.dismissRelatedAlerts)
                {
                    // The correlation id picks the related alerts; the array holds only the new
                    // alert's id.
                    await this.alertingService.DismissRelatedAlertsAsync(alert.correlationId, new[] { alert.id });
                }

                // Linking the alert under the job instance's generatedAlerts is best effort: a
                // failure is only logged, and the action still returns success.
                try
                {
                    var jobInstancePath = context.JobContext.JobInstance.GetObjectPath();
                    await this.requestService.LinkAsync(GraphPath.Build(new[] { jobInstancePath, "generatedAlerts" }), alert.GetObjectPath());
                }
                catch (Exception ex)
                {
                    this.logger.Warn($"Failed to link {context.JobContext.JobInstance} to {alert}", ex);
                }

                // Set only after every required step has succeeded, so a failure earlier leaves
                // Alert unset.
                context.PublicVariables.Set("Alert", alert);

                return new commonActionResult
                {
                    id = context.ActionId,
                    name = raiseActionconfig.name,
                    executionResult = executionResult.success,
                    errors = null,
                };
            }
            catch (Exception ex)
            {
                //this doesn't work as a generic action call, if app is not running we don't get progress reports
                await context.Messages.ReportErrorAsync(ex.Message);

                logger.Error("Failed to perform run query action.", ex);

                // A bare throw keeps the original stack trace and hands the failure to the caller
                // after it has been reported and logged.
                throw;
            }
        }
    }
}
