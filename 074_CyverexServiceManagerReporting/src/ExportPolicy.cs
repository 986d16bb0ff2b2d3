/*
 * Applies global rules to report requests. After an external download of a report, whether through
 * the entity stream or the "download" action, it passes the report key and the caller's account to
 * the alerting service. Before execution, a multi-target "export" action becomes an export job,
 * which is created, started through its run action and returned as the result. A single-target
 * "quickExport" is exported directly instead. In both cases the policy records itself as the
 * request's handler.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using log4net;
using Microsoft.OData.Edm;
using Cyverex.ServiceManager.Schema.Contracts.Models.Reporting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Reporting
{
    internal sealed class ExportPolicy : Policy.Contracts.Policy
    {
        private readonly IExportService exportService;
        private readonly IRequestService requestService;
        private readonly IExportAlertingService alertingService;
        /// <summary>
        /// Resolved once in the constructor and compared with ==, which is reference equality on
        /// this interface, so only this exact type matches and derived report types do not.
        /// </summary>
        private readonly IEdmEntityType reportType;

        public ExportPolicy(ILog logger,
            ISchema schema,
            IExportService exportService,
            IRequestService requestService,
            IExportAlertingService alertingService) : base(logger, PolicyType.Global, BuiltinPolicyId.Export)
        {
            this.exportService = exportService;
            this.requestService = requestService;
            this.alertingService = alertingService;
            this.reportType = schema.GetEntityType("cyverex.graph.report");
        }

        public override async Task PostGetStreamAsync(GetEntityStreamRequest request)
        {
            // Internal requests never raise alerts. The last key of the path identifies the
            // downloaded report.
            if (request.IsExternal && request.EntityType == this.reportType)
            {
                await this.alertingService.OnDownloadAsync(
                    request.Path.LastKey,
                    request.Context.AccountId);
            }
        }

        public override async Task PostExecuteAsync(ActionRequest request)
        {
            // Downloading through the action raises the same alert as reading the stream, so both
            // routes are reported.
            if (request.IsExternal && request.EntityType == this.reportType && request.Action == "download")
            {
                await this.alertingService.OnDownloadAsync(
                    request.Path.LastKey,
                    request.Context.AccountId);
            }
        }

        public override async Task PreExecuteAsync(ActionRequest request)
        {
            if (request.IsMultiTarget && request.Action == "export")
            {
                // Missing parameters fall back to csv and ascending order. Filter, properties and
                // orderBy stay null.
                var format = request.GetParameter("format", reportFileFormat.csv);
                var filter = request.GetParameter<string>("filter", null);
                var properties = request.GetParameter<IEnumerable<string>>("properties", null);
                var orderBy = request.GetParameter<string>("orderBy", null);
                var orderDirection = request.GetParameter("orderDirection", orderByDirection.ascending);

                // Dropping the last segment removes the action name and leaves the collection
                // being exported. A null Context gives a null account rather than an exception.
                var job = await this.exportService.CreateExportJobAsync(
                    format, request.Path.RemoveLastSegment(), filter, properties, orderBy, orderDirection, request.Context?.AccountId);

                this.logger.Info($"Starting the export job {job}");

                // Starts the job through its run action with full execution flow before the job is
                // set as the result.
                await this.requestService.ExecuteActionAsync(GraphPath.Build(GraphPath.Jobs, job.GetId(), "cyverex.graph.run"), null, ExecutionFlow.Full);

                request.SetResult(job);

                request.SetHandlerId(this.Id);
            }

            // IsMultiTarget separates this branch from the export branch, so at most one of them
            // runs per request.
            if (!request.IsMultiTarget && request.Action == "quickExport")
            {
                // No time zone is passed, and the target path again excludes the action segment.
                var result = await this.exportService.ExportAsync(request.Path.RemoveLastSegment(), timeZone: null);

                request.SetResult(result);

                request.SetHandlerId(this.Id);
            }
        }
    }
}
