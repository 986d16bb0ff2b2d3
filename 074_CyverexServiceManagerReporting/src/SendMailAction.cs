/*
 * Sends report files by mail through a connector, as a job action built on SendFilesAction by
 * overriding SendAsync and GetConnectorAsync. GetConnectorAsync resolves either the configured
 * connector or the default mail connector and throws if neither exists. SendAsync turns the files
 * into attachments and expands public variables in the body and subject. It then invokes the
 * connector's send action with the assembled parameters. When no attachments result, no mail is
 * sent and a warning result marked as an idle run is returned.
 */
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Reporting
{
    internal sealed class SendMailAction : SendFilesAction
    {
        private readonly ILog logger;
        private readonly IRequestService requestService;

        public SendMailAction(IRequestService requestService, ILog logger) : base(requestService, logger)
        {
            this.requestService = requestService;
            this.logger = logger;
        }


        protected override async Task<actionResult> SendAsync(IJobActionContext context, GraphObject connector, IEnumerable<softLink> files)
        {
            var sendConfig = context.GetConfig<sendMailActionConfig>();

            // The configured attachmentOption governs how the files are turned into attachments.
            var attachments = await CreateAttachmentsAsync(context, files, sendConfig.attachmentOption);

            if (!attachments.Any())
            {
                // No reports generated or found
                return new commonActionResult
                {
                    id = context.ActionId,
                    executionResult = executionResult.warning,
                    idleRun = true
                };
            }

            // Variables are reloaded first so that expanding the body and subject uses current
            // values.
            await context.PublicVariables.ReloadAllAsync();
            var body = await context.PublicVariables.ExpandAsync(sendConfig.body);

            foreach (var attachment in attachments)
            {
                // Embedding is kept only for HTML. The content type must equal "text/html" exactly
                // (case-sensitive), or the name must end in ".html" (any case). For example,
                // "report.pdf" set to embedInBody is switched to attachCopy.
                if (attachment.method == attachmentMethod.embedInBody && !string.Equals(attachment.contentType, "text/html")
                    && !attachment.name.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
                {
                    attachment.method = attachmentMethod.attachCopy;
                }

                // Each attachment gets one progress message naming how it will be sent; a method
                // other than these three produces none.
                if (attachment.method == attachmentMethod.attachCopy)
                {
                    await context.Messages.ReportAsync(Messages.Reporting_AttachingReportAsCopy, attachment.name);
                }
                else if (attachment.method == attachmentMethod.attachAsLink)
                {
                    await context.Messages.ReportAsync(Messages.Reporting_AttachingReportAsLink, attachment.name);
                }

                else if (attachment.method == attachmentMethod.embedInBody)
                {
                    await context.Messages.ReportAsync(Messages.Reporting_EmbeddingReport, attachment.name);
                }
            }            

            // This is the last cancellation point; once the send call starts, it is not
            // interrupted here.
            context.ThrowIfCancellationRequested();

            // The subject is expanded here, while the body was expanded above. The attachments
            // carry any method changes made in the loop.
            var parameters = new Dictionary<string, object>
            {
                { "from", sendConfig.fromAddress },
                { "recipients", sendConfig.recipients },
                { "subject", await context.PublicVariables.ExpandAsync(sendConfig.subject) },
                { "body", body },
                { "attachments", attachments }
            };

            // The send is executed as the "cyverex.graph.send" action on the connector's own path.
            await requestService.ExecuteActionAsync(GraphPath.Build(connector.GetObjectPath(), "cyverex.graph.send"), parameters, ExecutionFlow.InternalCallResultCache);

            return new commonActionResult
            {
                id = context.ActionId,
                executionResult = executionResult.success,
                name = sendConfig.name
            };
        }

        protected override async Task<GraphObject> GetConnectorAsync(IJobActionContext context)
        {
            GraphObject connector = null;
            // The connector path is read through sendFileActionConfig rather than
            // sendMailActionConfig.
            var connectorPath = context.GetConfig<sendFileActionConfig>().connector?.objectPath;

            if (!string.IsNullOrEmpty(connectorPath))
            {
                connector = await requestService.TryGetAsync(connectorPath, flow: ExecutionFlow.InternalCallResultCache);
            }
            else
            {
                // With no connector configured, the default mail connector is asked for. A null
                // result reaches the null check below.
                connector = await requestService.ExecuteActionAsync(GraphPath.Build(GraphPath.AlertConnectors, "cyverex.graph.getDefaultMailconnector"), null, ExecutionFlow.InternalCallResultCache) as GraphObject;
                // The chosen default is logged at warning level and may print an empty name if
                // none was found.
                logger.Warn($"Selected default mail connector: {connector?.GetName()}");
            }

            if (connector == null)
            {
                // Both branches end here when no connector object was obtained.
                throw new NotFoundException(Errors.Reporting_NoConnector);
            }

            return connector;
        }

    }
}
