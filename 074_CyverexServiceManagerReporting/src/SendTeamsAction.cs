/*
 * Posts job output files to a Teams channel through a connector object by overriding the
 * SendFilesAction hooks. SendAsync builds attachments from the files and returns an idle warning
 * when there are none. Otherwise it escapes the attachment names, reloads the job's public
 * variables, expands the subject and body with them, and invokes the connector's send action with
 * a payload of subject, body, attachments, mentions, team and channel. GetConnectorAsync resolves
 * the connector from the action config and throws NotFoundException if it cannot.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using log4net;

namespace Cyverex.ServiceManager.Reporting
{
    internal sealed class SendTeamsAction : SendFilesAction
    {
        private readonly ILog logger;
        private readonly IRequestService requestService;

        public SendTeamsAction(IRequestService requestService, ILog logger)
            : base(requestService, logger)
        {
            this.requestService = requestService;
            this.logger = logger;
        }

        protected override async Task<actionResult> SendAsync(IJobActionContext context, GraphObject connector, IEnumerable<softLink> files)
        {
            var sendConfig = context.GetConfig<sendTeamsActionConfig>();
            // The configured attachment option decides how each file is attached.
            var attachments = await CreateAttachmentsAsync(context, files, sendConfig.attachmentOption);

            // With nothing to send, no message is posted. The run is marked idle with a warning
            // rather than failing.
            if (!attachments.Any())
            {
                return new commonActionResult
                {
                    id = context.ActionId,
                    executionResult = executionResult.warning,
                    idleRun = true
                };
            }

            //NOTE: This field is currently a subject in teams message and needs to have special characters removed
            foreach (var attachment in attachments)
            {
                attachment.name = UriHelper.EscapeValue(attachment.name);
            }

            // Nothing is ever added to this list, so the payload always carries an empty mentions
            // array.
            var mentions = new List<mention>();

            // Reloading first means the expansion below uses current variable values rather than
            // cached ones.
            await context.PublicVariables.ReloadAllAsync();

            var payload = new Dictionary<string, object>
            {
                {
                    "subject", await context.PublicVariables
                        .ExpandAsync(sendConfig.subject)
                },
                {
                    "body", await context.PublicVariables
                        .ExpandAsync(sendConfig.body)
                },
                { "attachments", attachments },
                { "mentions", mentions.ToArray() },
                { "team", sendConfig.team },
                { "channel", sendConfig.channel }
            };

            // The send action is addressed on the connector's own object path and called without
            // an explicit execution flow.
            await requestService.ExecuteActionAsync(GraphPath.Build(connector.GetObjectPath(), "cyverex.graph.send"), payload);

            // On success the configured action name is reported back with the action id.
            return new commonActionResult
            {
                id = context.ActionId,
                executionResult = executionResult.success,
                name = sendConfig.name
            };
        }

        protected override async Task<GraphObject> GetConnectorAsync(IJobActionContext context)
        {
            // The config is read as sendFileActionConfig here, while SendAsync reads
            // sendTeamsActionConfig. A null connector reference yields a null path.
            var connectorPath = context.GetConfig<sendFileActionConfig>().connector?.objectPath;

            if (string.IsNullOrEmpty(connectorPath))
            {
                throw new NotFoundException(Errors.Reporting_NoConnector);
            }

            // A null result from TryGetAsync raises the same error as a missing path, so both
            // cases look alike to the caller.
            var connector = await requestService.TryGetAsync(connectorPath);

            if (connector == null)
            {
                throw new NotFoundException(Errors.Reporting_NoConnector);
            }

            return connector;
        }
    }
}
