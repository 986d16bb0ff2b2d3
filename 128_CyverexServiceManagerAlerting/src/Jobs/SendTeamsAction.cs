/*
 * Implements job actions that post to Teams through a connector resolved from a soft link. The two
 * sealed subclasses each read their own config type and delegate to the shared SendAsync and
 * VerifyAsync in the abstract base. The send path reloads the job's public variables, expands them
 * into subject and body, and passes optional team and channel overrides as extra settings. Any
 * exception raised inside these helpers is logged, reported as a job message and turned into an
 * error or warning result, depending on the critical flag.
 */
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Service.Contracts;
using EnsureThat;
using log4net;

namespace Cyverex.ServiceManager.Alerting.Jobs
{
    internal abstract class SendTeamsAction : IJobAction
    {
        private readonly IConnectorService _connectorService;
        private readonly ILog _logger;

        public SendTeamsAction(IConnectorService connectorService, ILog logger)
        {
            _connectorService = connectorService;
            _logger = logger;
        }

        public abstract Task<actionResult> ExecuteAsync(IJobActionContext context);

        public abstract Task<actionResult> VerifyAsync(IJobActionContext context);

        /// <summary>
        /// Returns a commonActionResult instead of throwing: success when the send completes,
        /// otherwise the result mapped from error or warning severity.
        /// </summary>
        protected async Task<actionResult> SendAsync(
            IJobActionContext context,
            softLink connectorLink,
            string team,
            string channel,
            string body,
            string subject,
            severity severity,
            bool criticalAction)
        {
            _logger.Info($"Starting the teams send action. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");
            try
            {
                var connector = await _connectorService.GetAsync<ITeamsConnector>(connectorLink);
                // The overrides are built from the raw arguments, so team and channel names are
                // passed literally and are never variable-expanded.
                var extraSettings = CreateAuxConfig(team, channel);
                // Reloads the public variables before both expansions so that they resolve against
                // freshly loaded values.
                await context.PublicVariables.ReloadAllAsync();
                var expandedBody = await context.PublicVariables.ExpandAsync(body);
                var subjectExpanded = await context.PublicVariables.ExpandAsync(subject);

                // The returned GraphObject is read as a teamsConnector to obtain the team and
                // channel it reports.
                var connectorResult = (await connector.SendMessageAsync(expandedBody, subjectExpanded, severity, extraSettings)) as teamsConnector;

                // The sent-message report is made only when both team and channel are non-empty;
                // otherwise the action still returns success without reporting.
                if (!string.IsNullOrEmpty(connectorResult.team) && !string.IsNullOrEmpty(connectorResult.channel))
                {
                    await context.Messages.ReportAsync(Resources.Messages.Alerting_TeamsMessageSent, new object[] { connectorResult.team, connectorResult.channel });
                }

                return context.AllocateResult<commonActionResult>(executionResult.success);
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to perform teams send action.", ex);
                // True gives error severity and false gives warning; ToExecutionResult maps that
                // severity onto the action's execution result.
                var msgSeverity = criticalAction ? severity.error : severity.warning;
                await context.Messages.ReportAsync(ex.Message, msgSeverity);
                return context.AllocateResult<commonActionResult>(msgSeverity.ToExecutionResult());
            }
        }

        /// <summary>
        /// Resolves the connector and calls TestAsync with sendMessage false and the same team and
        /// channel overrides; failures are reported as verification messages tied to the job's
        /// rule.
        /// </summary>
        protected async Task<actionResult> VerifyAsync(IJobActionContext context, softLink connectorLink, string team, string channel, bool criticalAction)
        {
            _logger.Info($"Starting the teams send action virification. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");
            try
            {
                var connector = await _connectorService.GetAsync<ITeamsConnector>(connectorLink);
                var extraSettings = CreateAuxConfig(team, channel);
                await connector.TestAsync(false, extraSettings);

                return context.AllocateResult<commonActionResult>(executionResult.success);
            }
            catch (Exception ex)
            {
                _logger.Error("Teams send action verification failed.", ex);
                var msgSeverity = criticalAction ? severity.error : severity.warning;
                await context.Messages.ReportVerificationtAsync(ex.Message, msgSeverity, context.JobContext.Rule);
                return context.AllocateResult<commonActionResult>(msgSeverity.ToExecutionResult());
            }
        }

        /// <summary>
        /// Returns null when both team and channel are empty, which matches the null default of
        /// extraSettings on SendMessageAsync and TestAsync. For example, team "Ops" with an empty
        /// channel yields an object with only team set.
        /// </summary>
        private teamsConnector CreateAuxConfig(string team, string channel)
        {
            teamsConnector extraSettings = null;
            if (!string.IsNullOrEmpty(team) || !string.IsNullOrEmpty(channel))
            {
                extraSettings = new teamsConnector();
                if (!string.IsNullOrEmpty(team))
                {
                    extraSettings.team = team;
                }
                if (!string.IsNullOrEmpty(channel))
                {
                    extraSettings.channel = channel;
                }
            }
            return extraSettings;
        }
    }

    /// <summary>
    /// Sends using the severity of the alert held in the public variable named Alert.
    /// </summary>
    internal sealed class SendTeamsAlertAction : SendTeamsAction
    {
        public SendTeamsAlertAction(IConnectorService connectorService, ILog logger) : base(connectorService, logger)
        {
        }

        public override Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            var config = context.GetConfig<sendTeamsAlertActionConfig>();
            EnsureArg.IsNotNull(config);

            // A null conversion result is rejected with BadRequestException. Because ExecuteAsync
            // is not async, that exception reaches the caller directly and is not converted to a
            // result by the catch block in SendAsync.
            var alert = context.PublicVariables.Get<GraphObject>("Alert").ToDerivedType<Schema.Contracts.Models.Alerting.alert>();
            if (alert == null)
            {
                throw new Common.Contracts.Exceptions.BadRequestException(Resources.Errors.Alerting_AlertIsNotRaised);
            }

            // criticalAction is passed as true here, whereas VerifyAsync below passes
            // config.critical.
            return SendAsync(context, config.connector, config.team, config.channel, config.body, config.subject, alert.severity, true);
        }

        public override Task<actionResult> VerifyAsync(IJobActionContext context)
        {
            var config = context.GetConfig<sendTeamsAlertActionConfig>();
            EnsureArg.IsNotNull(config);
            return VerifyAsync(context, config.connector, config.team, config.channel, config.critical);
        }
    }

    /// <summary>
    /// Takes severity and the critical flag straight from its own config rather than from an alert.
    /// </summary>
    internal sealed class SendTeamsNotificationAction : SendTeamsAction
    {
        public SendTeamsNotificationAction(IConnectorService connectorService, ILog logger) : base(connectorService, logger)
        {
        }

        public override Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            var config = context.GetConfig<sendTeamsNotificationActionConfig>();
            EnsureArg.IsNotNull(config);

            return SendAsync(context, config.connector, config.team, config.channel, config.body, config.subject, config.severity, config.critical);
        }

        public override Task<actionResult> VerifyAsync(IJobActionContext context)
        {
            var config = context.GetConfig<sendTeamsNotificationActionConfig>();
            EnsureArg.IsNotNull(config);

            return VerifyAsync(context, config.connector, config.team, config.channel, config.critical);
        }
    }
}
