/*
 * Sends an email through a mail connector as a job action, and checks that the connector can be
 * used without sending anything. The abstract base holds the shared path: resolve the connector,
 * build an optional sender and recipient override, reload and expand public variables in the body
 * and subject, send, then report the sender and recipients the connector returns. Failures in
 * sending or verifying are logged and reported instead of thrown, with error severity for critical
 * actions and warning otherwise. SendMailAlertAction takes its severity from the raised "Alert"
 * public variable, while SendMailNotificationAction takes severity and criticality from its own
 * config.
 */
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts.Extensions;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using EnsureThat;
using log4net;

namespace Cyverex.ServiceManager.Alerting.Jobs
{
    internal abstract class SendMailAction : IJobAction
    {
        private readonly ILog logger;

        private readonly IConnectorService connectorService;

        public SendMailAction(
            IConnectorService connectorService,
            ILog logger)
        {
            this.connectorService = connectorService;
            this.logger = logger;
        }

        /// <summary>
        /// Subclasses read their own config type here and call the protected SendAsync with the
        /// values it needs.
        /// </summary>
        public abstract Task<actionResult> ExecuteAsync(IJobActionContext context);

        /// <summary>
        /// Subclasses read their own config type here and call the protected VerifyAsync overload
        /// with the connector, sender, recipients and criticality.
        /// </summary>
        public abstract Task<actionResult> VerifyAsync(IJobActionContext context);

        protected async Task<actionResult> SendAsync(
            IJobActionContext context,
            softLink connectorLink,
            string fromAddress,
            string[] recipients,
            string body,
            string subject,
            severity severity,
            bool criticalAction)
        {
            this.logger.Info($"Starting the mail send action. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");

            try
            {
                IAlertingConnector connector = await this.connectorService.GetMailConnectorAsync(connectorLink);

                // Null when no sender or recipients were given, in which case the connector's own
                // settings apply.
                recipientConnector extraSettings = this.CreateAuxConfig(fromAddress, recipients);

                // Public variables are reloaded before the body and subject are expanded, and both
                // expansions below rely on that reload.
                await context.PublicVariables.ReloadAllAsync();

                var expandedBody = await context.PublicVariables.ExpandAsync(body);
                var expandedSubject = await context.PublicVariables.ExpandAsync(subject);

                // The connector's reply is read as a recipientConnector; the sent-message report
                // below is written only when it names a sender and at least one recipient.
                recipientConnector sendMessageResult = (await connector.SendMessageAsync(expandedBody, expandedSubject, severity, extraSettings)).ToDerivedType<recipientConnector>();
                if (sendMessageResult.sender != null &&
                    sendMessageResult.recipients != null &&
                    sendMessageResult.recipients.Any())
                {
                    await context.Messages.ReportAsync(Messages.Alerting_MailMessageSent, sendMessageResult.sender, string.Join(", ", sendMessageResult.recipients));
                }

                return context.AllocateResult<commonActionResult>(executionResult.success, idleRun: false);
            }
            catch (Exception ex)
            {
                this.logger.Error("Failed to perform mail send action.", ex);

                // A critical action turns a failure into error severity and a non-critical one
                // into warning; that severity also sets the returned execution result.
                severity msgSeverity = criticalAction
                                        ? severity.error
                                        : severity.warning;

                await context.Messages.ReportAsync(ex.Message, msgSeverity);

                return context.AllocateResult<commonActionResult>(msgSeverity.ToExecutionResult(), idleRun: false);
            }
        }

        protected async Task<actionResult> VerifyAsync(
            IJobActionContext context,
            softLink connectorLink,
            string fromAddress,
            string[] recipients,
            bool criticalAction)
        {
            this.logger.Info($"Starting the mail send action virification. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");
            try
            {
                IAlertingConnector connector = await this.connectorService.GetMailConnectorAsync(connectorLink);

                recipientConnector extraSettings = this.CreateAuxConfig(fromAddress, recipients);

                // Tests the connector with the same override as a real send, but with sendMessage
                // false, so no mail goes out.
                await connector.TestAsync(sendMessage: false, extraSettings);

                return context.AllocateResult<commonActionResult>(executionResult.success, idleRun: false);
            }
            catch (Exception ex)
            {
                this.logger.Error($"Mail send action verification failed.", ex);

                severity msgSeverity = criticalAction
                                        ? severity.error
                                        : severity.warning;

                // The verification report is tied to the rule of the current job context.
                await context.Messages.ReportVerificationtAsync(ex.Message, msgSeverity, context.JobContext.Rule);

                return context.AllocateResult<commonActionResult>(msgSeverity.ToExecutionResult(), idleRun: false);
            }
        }

        /// <summary>
        /// Returns null when the sender is null or empty and recipients are null or empty;
        /// otherwise it sets only the parts that are present, so an empty sender with a one-element
        /// recipient array gives an object with recipients and no sender.
        /// </summary>
        private recipientConnector CreateAuxConfig(string fromAddress, string[] recipients)
        {
            recipientConnector extraSettings = null;
            if (!string.IsNullOrEmpty(fromAddress) || (recipients != null && recipients.Any()))
            {
                extraSettings = new recipientConnector();

                if (!string.IsNullOrEmpty(fromAddress))
                {
                    extraSettings.sender = fromAddress;
                }

                if (recipients != null && recipients.Any())
                {
                    extraSettings.recipients = recipients;
                }
            }

            return extraSettings;
        }
    }

    internal sealed class SendMailAlertAction : SendMailAction
    {
        public SendMailAlertAction(
            IConnectorService connectorService,
            ILog logger)
            : base(connectorService, logger)
        {
        }

        public override Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            var actionConfig = context.GetConfig<sendMailAlertActionConfig>();
            EnsureArg.IsNotNull(actionConfig);

            // The alert comes from the "Alert" public variable; this check runs outside
            // SendAsync's try block, so a missing alert throws to the caller instead of becoming a
            // reported result.
            var raisedAlert = context.PublicVariables.Get<GraphObject>("Alert").ToDerivedType<alert>();
            if (raisedAlert == null)
            {
                throw new BadRequestException(Errors.Alerting_AlertIsNotRaised);
            }

            // The alert's own severity is used for the message, and sending is always treated as
            // critical here, whatever the config says.
            return this.SendAsync(context, actionConfig.connector, actionConfig.fromAddress, actionConfig.recipients, actionConfig.body, actionConfig.subject, raisedAlert.severity, criticalAction: true);
        }

        public override Task<actionResult> VerifyAsync(IJobActionContext context)
        {
            var actionConfig = context.GetConfig<sendMailAlertActionConfig>();
            EnsureArg.IsNotNull(actionConfig);

            // Verification uses the config's critical flag, unlike sending, which is always
            // critical for this action.
            return this.VerifyAsync(context, actionConfig.connector, actionConfig.fromAddress, actionConfig.recipients, actionConfig.critical);
        }
    }

    internal sealed class SendMailNotificationAction : SendMailAction
    {
        public SendMailNotificationAction(
            IConnectorService connectorService,
            ILog logger)
            : base(connectorService, logger)
        {
        }

        public override Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            var actionConfig = context.GetConfig<sendMailNotificationActionConfig>();
            EnsureArg.IsNotNull(actionConfig);

            // Severity and criticality both come from the notification config, since there is no
            // raised alert to take them from.
            return this.SendAsync(context, actionConfig.connector, actionConfig.fromAddress, actionConfig.recipients, actionConfig.body, actionConfig.subject, actionConfig.severity, actionConfig.critical);
        }

        public override Task<actionResult> VerifyAsync(IJobActionContext context)
        {
            var actionConfig = context.GetConfig<sendMailNotificationActionConfig>();
            EnsureArg.IsNotNull(actionConfig);

            return this.VerifyAsync(context, actionConfig.connector, actionConfig.fromAddress, actionConfig.recipients, actionConfig.critical);
        }
    }
}
