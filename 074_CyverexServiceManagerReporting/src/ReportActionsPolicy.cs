/*
 * Handles the "download" and "send" actions on report entities, including every entity type that
 * the schema's hierarchy gives for the report type. Download returns the report's read-only stream
 * as the action result. Send loads the report and mails it as one attachment that points at the
 * report's $value content. Any other action on these types passes through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using log4net;
using System.Linq;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Microsoft.OData.Edm;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Reporting;
using System.IO;
using Cyverex.ServiceManager.Provider.Contracts.Query;

namespace Cyverex.ServiceManager.Reporting
{
    internal sealed class ReportActionsPolicy : Policy.Contracts.Policy
    {
        private readonly IMailClient mailClient;
        /// <summary>
        /// Built once in the constructor from the hierarchy and filtered to entity types, so each
        /// request costs a single hash lookup.
        /// </summary>
        private readonly HashSet<IEdmEntityType> reportTypes;
        private readonly IRequestService requestService;

        public ReportActionsPolicy(ILog logger,
            ISchema schema,
            IMailClient mailClient,
            IRequestService requestService) : base(logger, PolicyType.Entity, BuiltinPolicyId.ReportActions)
        {
            this.mailClient = mailClient;
            this.requestService = requestService;

            this.reportTypes = schema.GetTypeHierarchy(schema.GetEntityType("cyverex.graph.report"), true)
                .OfType<IEdmEntityType>()
                .ToHashSet();
        }

        public override async Task PreExecuteAsync(ActionRequest request)
        {
            if (this.reportTypes.Contains(request.EntityType))
            {
                // The request path ends in the action name, so removing it yields the report
                // itself.
                var reportPath = request.Path.RemoveLastSegment();

                if (request.Action == "download")
                {
                    // The stream is opened read-only and becomes the action's result.
                    var result = await this.requestService.GetStreamAsync(reportPath.ToString(true), readOnly: true);

                    request.SetResult(result);

                    request.SetHandlerId(Id);
                }
                else if (request.Action == "send")
                {
                    var recipient = request.GetParameter<string>("recipient", null);
                    var subject = request.GetParameter<string>("subject", null);
                    var body = request.GetParameter<string>("body", null);
                    // Unlike the other parameters, this one is read without a default value.
                    var method = request.GetParameter<attachmentMethod>("attachmentOption");

                    // A missing or empty recipient is passed as a null array rather than as an
                    // array holding an empty string.
                    await this.SendReportAsync(reportPath, subject, body, string.IsNullOrEmpty(recipient) ? null : new[] { recipient }, method);

                    // No result is set for send; only the handler is recorded.
                    request.SetHandlerId(this.Id);
                }
            }
        }

        private async Task SendReportAsync(IRequestPath reportPath, string subject, string body, string[] recipients, attachmentMethod method)
        {
            // The report is loaded to get a display name for the attachment.
            var report = await this.requestService.GetAsync<report>(reportPath.ToString(true));

            // The name is taken from the file path when there is one: "exports/q1.csv" becomes
            // "q1.csv". With no path it falls back to objectName. The attachment is given the
            // content location, not the content.
            var attachment = new attachment
            {
                name = string.IsNullOrEmpty(report.path) ? report.objectName : Path.GetFileName(report.path),
                contentLocation = GraphPath.Build(reportPath.ToString(true), "$value"),
                method = method
            };

            await this.mailClient.SendAsync(recipients, subject, body, new[] { attachment });
        }
    }
}
