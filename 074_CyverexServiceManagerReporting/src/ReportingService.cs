/*
 * Builds and removes reporting jobs for saved queries. Creating a job looks up a Teams connector
 * and the column list, assembles five actions in a fixed order (run query, CSV export, HTML
 * export, Teams, mail), stores the job and only then links it to the saved query. Deleting first
 * reads the report ids and the linked query through the job path, because the job is removed
 * before them. A query that still has alert rules aborts the delete before anything is removed. A
 * failure to remove reports is only logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Reporting
{
    internal sealed class ReportingService : IReportingService
    {
        private readonly ILog logger;
        private readonly IRequestService requestService;
        private readonly IJobServices jobServices;
        private readonly IReportAnnotationHelper annotationHelper;

        public ReportingService(ILog logger, IRequestService requestService, IJobServices jobServices,
            IReportAnnotationHelper annotationHelper)
        {
            this.logger = logger;
            this.requestService = requestService;
            this.annotationHelper = annotationHelper;
            this.jobServices = jobServices;
        }

        /// <summary>
        /// Both savedQuery and entitySet are dereferenced while the actions are built, so callers
        /// must supply both. The Teams connector may be absent; its action then carries a null
        /// connector link.
        /// </summary>
        public async Task<job> CreateReportJobAsync(IRequestPath entitySet, savedQuery savedQuery, string accountId)
        {
            var teamsConnector = await GetConnectorAsync<teamsConnector>("cyverex.graph.teamsConnector");
            var props = await GetQueryCollumnsAsync(savedQuery, entitySet);
            // Only the run-query and HTML export actions start enabled. CSV, Teams and mail are
            // created disabled. queryPath takes the entity set's full path and falls back to the
            // query's default target only when entitySet is null.
            var job = new reportingJob
            {
                name = string.Format(Messages.Reporting_DefaultJobName, savedQuery?.GetName()),
                templateId = "ED604725-768D-4273-A13A-055CEE473734",
                configured = true,
                deleteOnCompletion = false,
                actions = new[]
                {
                    AllocateQueryConfig(savedQuery, entitySet),
                    AllocateCsvConfig(entitySet, props, accountId),
                    AllocateHtmlConfig(entitySet, props, accountId),
                    AllocateTeamsActionConfig(teamsConnector),
                    AllocateMailActionConfig()
                },
                queryPath = entitySet?.ToString(true) ?? savedQuery.defaultTarget.objectPath,
                version = 1
            };

            logger.Info($"Creating a reporting job: {job.GetName()}");
            // The stored job returned here replaces the local object, so the link below uses the
            // object path that the job service assigned.
            job = await jobServices.CreateJobAsync(job, true);
            // The link to the saved query is made after creation, because the job's path exists
            // only once it is stored.
            await requestService.LinkAsync(GraphPath.Build(job.GetObjectPath(), nameof(job.savedQuery)), savedQuery.GetObjectPath());

            return job;
        }

        public async Task DeleteReportJobAsync(IRequestPath jobPath, bool deleteReports, bool deleteQuery)
        {
            IEnumerable<string> fileIds = null;
            if (deleteReports)
            {
                // Only ids are fetched, under the System execution flow. They are collected before
                // the job is deleted, since the reports are reached through the job's navigation
                // path.
                var reports = await requestService.SearchAllAsync(GraphPath.Build(jobPath.ToString(true), nameof(reportingJob.reports)), new[] { nameof(entity.id) }, null, ExecutionFlow.System);
                fileIds = reports.Select(a => a.GetId()).ToArray();
            }

            string queryPath = null;
            if (deleteQuery)
            {
                // Only the query's path and name are read. A null result means the job has no
                // linked query, and query deletion is then skipped.
                var query = await requestService.TryGetAsync(GraphPath.Build(jobPath.ToString(true), nameof(reportingJob.savedQuery)),
                    new[] { nameof(entity.objectPath), nameof(entity.objectName) }, suppressAnyError: false);
                if (query != null)
                {
                    var alertRules = await requestService.SearchAllAsync(GraphPath.Build(query.GetObjectPath(), nameof(savedQuery.alertRules)),
                        new[] { nameof(entity.objectPath), nameof(entity.objectName), nameof(entity.displayType) });
                    // Any alert rule on the query blocks the whole operation. The exception is
                    // thrown before the job is deleted, so nothing changes.
                    if ((alertRules != null) && alertRules.Any())
                    {
                        // Each blocking rule is listed as its display type followed by its quoted
                        // name, and the entries are joined with commas into the error message.
                        var blockingJobs = alertRules.Select(job => string.Format(job.GetDisplayType() + " '" + job.GetObjectName() + "'"));
                        throw new NotAllowedException(Errors.Queries_CannotBeDeleted, query.GetObjectName(), string.Join(", ", blockingJobs));
                    }
                    queryPath = query.GetObjectPath();
                }
            }

            logger.Info($"Deleting reporting job '{jobPath.LastKey}'");
            // The job is deleted before its reports and query. Once this succeeds, later steps
            // cannot roll it back.
            await requestService.DeleteAsync(jobPath.ToString(true));

            // A failed batch delete of reports is downgraded to a warning, so the job deletion and
            // the later query deletion still proceed.
            try
            {
                if (fileIds != null && fileIds.Any())
                {
                    logger.Info($"Deleting {fileIds.Count()} reports. Job '{jobPath.LastKey}'");
                    await requestService.BatchDeleteAsync(GraphPath.Reports, fileIds);
                }
            }
            catch (Exception ex)
            {
                logger.Warn($"Failed to delete reports of job '{jobPath.LastKey}': {ex.Message}");
            }

            // queryPath is set only when deleteQuery was requested, a linked query was found and
            // no alert rules blocked it.
            if (!string.IsNullOrEmpty(queryPath))
            {
                logger.Info($"Deleting saved query {queryPath}. Job '{jobPath.LastKey}'");
                await requestService.DeleteAsync(queryPath);
            }
        }

        /// <summary>
        /// Searches the alert connectors by object type with all properties. Ordering by IsDisabled
        /// puts enabled connectors (false) ahead of disabled ones (true), so an enabled connector
        /// is preferred. Returns null when none exist.
        /// </summary>
        private async Task<T> GetConnectorAsync<T>(string type) where T : GraphObject, new()
        {
            var filter = $"objectType eq '{type}'";
            var connectors = await requestService.SearchAllAsync<T>(GraphPath.AlertConnectors, new[] { "*" }, new[] { new FilterOption(filter) });
            return connectors.OrderBy(a => a.IsDisabled()).FirstOrDefault();
        }

        /// <summary>
        /// The mail action is disabled and attaches a copy of the report, unlike the Teams action,
        /// which attaches a link.
        /// </summary>
        private actionConfig AllocateMailActionConfig()
        {
            var sendMail = new sendMailActionConfig
            {
                name = Messages.Jobs_MailNotificationActionName,
                dataProducer = false,
                dataReceiver = false,
                disabled = true,
                subject = Messages.Reporting_DefaultSubject,
                body = Messages.Reporting_DefaultMailBody,
                attachmentOption = attachmentMethod.attachCopy,
                version = 0
            };
            return sendMail;
        }

        /// <summary>
        /// A null connector produces a null connector soft link instead of throwing.
        /// </summary>
        internal static actionConfig AllocateTeamsActionConfig(teamsConnector connector)
        {
            var sendTeams = new sendTeamsActionConfig
            {
                name = Messages.Jobs_TeamsNotificationActionName,
                dataProducer = false,
                dataReceiver = false,
                disabled = true,
                subject = Messages.Reporting_DefaultSubject,
                body = Messages.Reporting_DefaultTeamsBody,
                attachmentOption = attachmentMethod.attachAsLink,
                connector = connector?.ToSoftLink(),
                version = 0
            };
            return sendTeams;
        }

        /// <summary>
        /// This is the only data producer in the job, and it is marked mandatory and critical. The
        /// export actions are data receivers that consume its output.
        /// </summary>
        private actionConfig AllocateQueryConfig(savedQuery savedQuery, IRequestPath entitySet)
        {
            var runQuery = new runQueryActionConfig
            {
                name = Messages.Jobs_RunQueryActionName,
                target = GetPathLink(entitySet) ?? savedQuery.defaultTarget,
                savedQuery = savedQuery.ToSoftLink(),
                dataProducer = true,
                mandatory = true,
                dataReceiver = false,
                critical = true,
                disabled = false,
                version = 0
            };
            return runQuery;
        }

        /// <summary>
        /// The CSV export starts disabled but is critical, and it records the initiating account.
        /// </summary>
        private actionConfig AllocateCsvConfig(IRequestPath entitySet, string[] props, string accountId)
        {
            var csvExportConfig = new csvExportActionConfig
            {
                name = Messages.Jobs_ExportCsvActionName,
                dataProducer = false,
                dataReceiver = true,
                disabled = true,
                critical = true,
                reportName = Messages.Reporting_DefaultReportName,
                fileName = Messages.Reporting_DefaultCsvFileName,
                createAlert = false,
                initiatorId = accountId,
                version = 0
            };

            // For historyRecord we need to expand modifiedValues property because it is not annotated with csvAvailable capability but is always displayed in the table.
            if (entitySet.EntityType.FullTypeName().Equals("cyverex.graph.historyRecord"))
            {
                // For history records, modifiedValues is always expanded, even when it is not
                // among the chosen columns. For example, props ["timestamp","modifiedValues"]
                // become properties ["timestamp"] with expanded ["modifiedValues"].
                csvExportConfig.expandedProperties = new[] { "modifiedValues" };
                props = props.Where(p => !p.Equals("modifiedValues", StringComparison.OrdinalIgnoreCase)).ToArray();
            }

            csvExportConfig.properties = props;

            return csvExportConfig;
        }

        /// <summary>
        /// Built like the CSV action but enabled. The variable name is reused although the object
        /// is an HTML export config.
        /// </summary>
        private actionConfig AllocateHtmlConfig(IRequestPath entitySet, string[] props, string accountId)
        {
            var csvExportConfig = new htmlExportActionConfig
            {
                name = Messages.Jobs_ExportHtmlActionName,
                dataProducer = false,
                dataReceiver = true,
                disabled = false,
                critical = true,
                reportName = Messages.Reporting_DefaultReportName,
                fileName = Messages.Reporting_DefaultHtmlFileName,
                createAlert = false,
                initiatorId = accountId,
                version = 0
            };

            // For historyRecord we need to expand details property because it is not annotated with htmlAvailable capability but is always displayed in the table.
            if (entitySet.EntityType.FullTypeName().Equals("cyverex.graph.historyRecord") && props.Contains("modifiedValues", StringComparer.OrdinalIgnoreCase))
            {
                // Unlike the CSV case, modifiedValues is moved into detailsProperties only when it
                // is among the columns. The match ignores case.
                csvExportConfig.detailsProperties = new[] { "modifiedValues" };
                props = props.Where(p => !p.Equals("modifiedValues", StringComparison.OrdinalIgnoreCase)).ToArray();
            }

            csvExportConfig.properties = props;

            return csvExportConfig;
        }

        /// <summary>
        /// Always builds a new link from the entity set. The display name falls back to the path's
        /// last literal when the annotation helper has no name, and linkType is null when the path
        /// has no entity type.
        /// </summary>
        private collectionSoftLink GetPathLink(IRequestPath entitySet)
        {
            return new collectionSoftLink
            {
                objectPath = entitySet.ToString(true),
                name = annotationHelper.GetEntitySetName(entitySet) ?? entitySet.LastLiteral,
                linkType = entitySet.EntityType?.ToString()
            };
        }

        /// <summary>
        /// Resolves columns in three steps: the query's own properties, then those of the first
        /// query whose default flag is true, then the annotation helper's defaults for the entity
        /// set. A null or empty list at either of the first two steps falls through to the next.
        /// </summary>
        private async Task<string[]> GetQueryCollumnsAsync(savedQuery savedQuery, IRequestPath entitySet)
        {
            var properties = savedQuery.properties;
            if ((properties == null) || !properties.Any())
            {
                var defaultConfig = await requestService.SearchFirstAsync<savedQuery>(GraphPath.Queries, new[] { nameof(savedQuery.properties) }, new[] { new FilterOption("default eq true") });
                properties = defaultConfig?.properties;
            }

            if ((properties == null) || !properties.Any())
            {
                return annotationHelper.GetDefaultColumns(entitySet).ToArray();
            }

            return properties.ToArray();
        }
    }
}
