/*
 * Exports graph objects into a CSV, JSON or HTML report file as one action of a job. Rows come
 * from one of two places. ExecuteAsync can read the configured source path itself, or PutDataAsync
 * can receive batches, and in that case the report is created on the first batch. Every path
 * shares the single report field. It holds the created report entity, the content stream opened
 * for it, the format writer over that stream, any creation error, and the count of rows written so
 * far. CompleteReportAsync finishes the work in order: it closes the writer, then the stream, then
 * either deletes the entity on failure or announces completion.
 */
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Reader;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Reporting.Csv;
using Cyverex.ServiceManager.Reporting.Html;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Reporting;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using Microsoft.OData.Edm;
using MoreLinq;
using Upn = Cyverex.ServiceManager.Schema.Contracts.Constants.PropName;

namespace Cyverex.ServiceManager.Reporting
{
    /// <summary>
    /// Implements <see cref="IJobAction"/> used in export action of a job.
    /// </summary>
    internal sealed class ExportAction : IJobAction
    {
        /// <summary>
        /// Null until a report has been attempted. Once CreateReportEntityAsync runs it stays
        /// non-null, so later batches reuse the same file and completion code can tell "never
        /// started" apart from "started".
        /// </summary>
        private Report? report;
        private readonly ILog logger;
        private readonly ISchema schema;
        private readonly ITimeZones timeZones;
        private readonly IQueryFactory queryFactory;
        private readonly IRequestService requestService;
        private readonly IReaderFactory readerFactory;
        private readonly IReportWriterFactory writerFactory;
        private readonly IHtmlTemplates htmlTemplates;
        private readonly ISettingsService settingsService;
        private readonly IExportAlertingService alertingService;
        private readonly IDisplayTypes displayTypes;

        public ExportAction(ILog logger, ISchema schema, IQueryFactory queryFactory, IRequestService requestService,
            IReaderFactory readerFactory, IReportWriterFactory writerFactory, IDisplayTypes displayTypes, ITimeZones timeZones,
            IHtmlTemplates htmlTemplates, ISettingsService settingsService, IExportAlertingService alertingService)
        {
            this.logger = logger;
            this.schema = schema;
            this.requestService = requestService;
            this.readerFactory = readerFactory;
            this.writerFactory = writerFactory;
            this.queryFactory = queryFactory;
            this.timeZones = timeZones;
            this.htmlTemplates = htmlTemplates;
            this.settingsService = settingsService;
            this.alertingService = alertingService;
            this.displayTypes = displayTypes;
        }

        /// <summary>
        /// Finishes the action and builds its result. In standalone mode it first produces the
        /// whole report from the source path. The outcome is skipped when no report exists, failure
        /// when creating the report threw, and success otherwise.
        /// </summary>
        public async Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            var exportConfig = context.GetConfig<exportActionConfig>();
            EnsureThat.EnsureArg.IsNotNull(exportConfig);

            logger.Info($"Starting the export action. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");

            try
            {
                // Standalone generation runs only when a source path is set, the action is not fed
                // by another action, and no report exists yet; the last check keeps a second call
                // from creating a second report.
                if (!string.IsNullOrEmpty(exportConfig.sourcePath) && !exportConfig.dataReceiver && report == null)
                {
                    await CreateStandaloneReportAsync(context, exportConfig);
                }

                var result = new exportActionResult
                {
                    id = context.ActionId,
                    name = exportConfig.name
                };

                // A null report means no rows were ever pushed and nothing was generated, so the
                // run counts as idle rather than failed.
                if (report == null)
                {
                    result.idleRun = true;
                    result.executionResult = executionResult.skipped;
                }
                else if (report.CreationFailure != null)
                {
                    result.executionResult = executionResult.failure;
                    result.errors = report.CreationFailure.ToExecutionErrors();
                }
                else
                {
                    result.reportFile = report.Entity?.ToSoftLink();
                    result.executionResult = executionResult.success;
                }

                // Completion runs before the row limit check, so a report cut off at the limit is
                // still closed and kept, not deleted.
                await CompleteReportAsync(context, report?.CreationFailure != null);

                // A report that is complete but was truncated at the configured row limit is
                // marked skipped instead of success, even though its file remains.
                if (result.executionResult == executionResult.success)
                {
                    if (report?.LimitReached ?? false)
                    {
                        result.executionResult = executionResult.skipped;
                    }
                }

                return result;
            }
            catch (Exception e)
            {
                // Any exception, including one thrown while closing the writer or stream above,
                // sends the report down the failure path: its entity is deleted, then the
                // exception is rethrown.
                await CompleteReportAsync(context, true);
                logger.Error("Failed to perform export action.", e);
                throw;
            }
        }

        /// <summary>
        /// Receives one batch of objects from an upstream action. The first call builds the report
        /// config from the batch's request path and creates the report. Later calls only append
        /// rows. Returns false when no writer exists because creation failed, or when the row limit
        /// was reached.
        /// </summary>
        public async Task<bool> PutDataAsync(IJobActionContext context, JobActionData data)
        {
            var exportConfig = context.GetConfig<exportActionConfig>();
            EnsureThat.EnsureArg.IsNotNull(exportConfig);

            logger.Info($"Starting the export action. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");

            if (report == null)
            {
                // If the export config names no properties, the selection falls back to the one
                // the upstream query used, so the columns match the data actually delivered.
                var reportConfig = await CreateReportConfigAsync(context, exportConfig, data.Path);
                if (!reportConfig.Query.Selection.Any())
                {
                    reportConfig.Query.AddSelection(data.QueryParams.Selection);
                }
                await CreateReportEntityAsync(context, exportConfig, reportConfig);
            }

            // The report is non-null here because CreateReportEntityAsync assigns it before
            // anything inside its try block can fail.
            if (report.Writer == null)
            {
                return false;
            }

            return await WriteReportRowsAsync(context, report, data.Items);
        }

        /// <summary>
        /// Lets the job ask which query to run for this export. It builds a fresh config on each
        /// call and returns only its query, without creating or touching the report.
        /// </summary>
        public async Task<QueryParameters?> GetQueryParamsAsync(IJobActionContext context, IRequestPath path, QueryParameters defaultParams)
        {
            var config = context.GetConfig<exportActionConfig>();
            EnsureThat.EnsureArg.IsNotNull(config);

            var reportConfig = await CreateReportConfigAsync(context, config, path);
            return reportConfig.Query;
        }

        /// <summary>
        /// Completes the report as failed only when its creation threw. A null report makes this a
        /// no-op.
        /// </summary>
        public Task CompleteAsync(IJobActionContext context)
        {
            return CompleteReportAsync(context, report?.CreationFailure != null);
        }

        /// <summary>
        /// Creates the report entity, opens its content stream, links it to the job and builds the
        /// writer. Any failure after the report object exists is stored in CreationFailure instead
        /// of thrown, so callers inspect that field. The entity may already exist by then and is
        /// removed later by the failure path of CompleteReportAsync.
        /// </summary>
        private async Task CreateReportEntityAsync(IJobActionContext context, exportActionConfig actionConfig, ReportConfig reportConfig)
        {
            context.ThrowIfCancellationRequested();

            try
            {
                // The report is assigned first so the catch block below always has an object to
                // record the failure on.
                report = new();
                logger.Info($"Creating report. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");

                var fileName = await context.PublicVariables.ExpandAsync(actionConfig.fileName);
                // Each character the platform forbids in file names becomes an underscore; for
                // example "a/b" becomes "a_b".
                System.IO.Path.GetInvalidFileNameChars().ForEach(c => fileName = fileName.Replace(c, '_'));

                var reportEntity = AllocateReportEntity(context, actionConfig, reportConfig, fileName!);

                await context.Messages.ReportAsync(Messages.Reporting_CreatingReport, reportEntity.name, reportEntity.format.ToString().ToUpper());

                // The stream is requested for the newly created entity's path, and the writer
                // created further down writes into that stream's content.
                report.Entity = await requestService.CreateAsync<report>(GraphPath.Reports, reportEntity);
                report.Stream = await requestService.GetStreamAsync(report.Entity.GetObjectPath(), false);

                await requestService.LinkAsync(GraphPath.Build(GraphPath.Jobs, context.JobContext.JobId, "cyverex.graph.reportingJob", "reports"), report.Entity.GetObjectPath());

                report.Writer = await CreateReportWriterAsync(reportConfig);

                if (actionConfig.createAlert)
                {
                    await alertingService.OnCreationAsync(report.Entity.GetId(), context.JobContext.JobInstanceId);
                }
            }
            catch (Exception e)
            {
                report.CreationFailure = e;
                logger.Warn("Failed to create a report:", e);
            }
        }

        /// <summary>
        /// Picks the concrete report entity type from the exported object type and the rule's
        /// object type, then copies the config values onto it. A riskAlert export under a
        /// threatsReportingJob rule becomes a threats report. A historyRecord export under a
        /// reportingJob rule becomes a change-history report. Other exports that read their own
        /// source become generic export reports, and receiver-fed ones get the base type.
        /// </summary>
        private entityReport AllocateReportEntity(IJobActionContext context, exportActionConfig actionConfig,
            ReportConfig reportConfig, string fileName)
        {
            var hasSource = !actionConfig.dataReceiver;
            var sourceObjectType = context.JobContext?.Rule?.objectType;

            entityReport entityReport;

            if (reportConfig.ObjectType.Is("cyverex.graph.riskAlert")
                && sourceObjectType.Is("cyverex.graph.threatsReportingJob"))
            {
                entityReport = new threatsReport();
            }
            else if (reportConfig.ObjectType.Is("cyverex.graph.historyRecord")
                && sourceObjectType.Is("cyverex.graph.reportingJob"))
            {
                entityReport = new changeHistoryReport();
            }
            else if (hasSource)
            {
                entityReport = new genericExportReport();
            }
            else
            {
                entityReport = new();
            }

            entityReport.name = reportConfig.Name;
            entityReport.createdDateTime = reportConfig.CreationDateTime;
            entityReport.path = fileName;
            // Exported is true only when the action reads its own source, meaning it is not a data
            // receiver.
            entityReport.exported = hasSource;
            entityReport.ownerId = actionConfig.initiatorId;
            entityReport.format = reportConfig.Format;
            entityReport.entityType = reportConfig.ObjectType;

            return entityReport;
        }

        /// <summary>
        /// Turns the action config into a format-specific report config. It starts from the
        /// configured properties, order and filter, then adds each format's extra selections, and
        /// for HTML also summaries and grouping. A config type other than CSV, JSON or HTML is
        /// rejected as a bad request.
        /// </summary>
        private async Task<ReportConfig> CreateReportConfigAsync(IJobActionContext context, exportActionConfig actionConfig, IRequestPath requestPath)
        {
            QueryParameters queryParams = new(actionConfig.properties);
            queryParams.AddOrder(actionConfig.orderBy, actionConfig.orderDirection);
            queryParams.AddFilter(actionConfig.filter);
            var entityType = requestPath.EntityType;

            var settings = await settingsService.GetSettingAsync();

            ReportConfig reportConfig;
            if (actionConfig is csvExportActionConfig csvConfig)
            {
                reportConfig = new CsvReportConfig(queryParams)
                {
                    ExpandedProperties = csvConfig.expandedProperties
                };
                // Expanded properties are added to the query selection so the reader fetches the
                // values the CSV writer will expand.
                queryParams.AddSelection(csvConfig.expandedProperties);
            }
            else if (actionConfig is jsonExportActionConfig jsonConfig)
            {
                reportConfig = new JsonReportConfig(queryParams);
                // A JSON export with no chosen properties selects every property through "*".
                if (!queryParams.Selection.Any())
                {
                    queryParams.AddSelection(new[] { "*" });
                }
            }
            else if (actionConfig is htmlExportActionConfig htmlConfig)
            {
                // The template comes from the action first, then the stored settings, then the
                // default template name.
                HtmlReportConfig htmlReportConfig = new(queryParams)
                {
                    Template = htmlConfig.template ?? settings?.htmlReportTemplate ?? await htmlTemplates.GetDefaultNameAsync(),
                    ExpandedProperties = htmlConfig.expandedProperties,
                    DetailsProperties = htmlConfig.detailsProperties,
                    GroupBy = htmlConfig.groupBy,
                    GroupHeaderProperties = htmlConfig.groupHeaderProperties,
                };
                reportConfig = htmlReportConfig;
                queryParams.AddSelection(htmlConfig.expandedProperties);
                queryParams.AddSelection(htmlConfig.detailsProperties);

                if (htmlConfig.summaryEntries?.Any() ?? false)
                {
                    List<HtmlSummaryEntry> summaryEntries = new();
                    foreach (var summaryEntry in htmlConfig.summaryEntries)
                    {
                        try
                        {
                            HtmlSummaryEntry htmlSummaryEntry = new()
                            {
                                Name = summaryEntry.name,
                                GenerateLinks = summaryEntry.generateLinks,
                                Properties = summaryEntry.properties
                            };

                            // An entry without a query path is invalid. This throw and any other
                            // error while building an entry are caught below and turned into the
                            // same bad-request error for the summary entries property.
                            if (summaryEntry.queryPath.IsEmpty())
                            {
                                ThrowInvalidProperty(htmlConfig, nameof(htmlConfig.summaryEntries));
                            }

                            var pathOptions = summaryEntry.queryPath;
                            if (!summaryEntry.queryOptions.IsEmpty())
                            {
                                pathOptions += "?" + summaryEntry.queryOptions;
                            }

                            // The entry's path and any query options are joined as "path?options"
                            // and parsed into query options.
                            htmlSummaryEntry.QueryOptions = queryFactory.CreateOptions(pathOptions, (IEnumerable<QueryOption>)null);
                            // The severity icon is shown only when requested and the queried
                            // entity type actually has a severity property.
                            htmlSummaryEntry.AddSeverityIcon = summaryEntry.showSeverityIcon &&
                                schema.GetStructuredProperty(htmlSummaryEntry.QueryOptions?.EntityType, nameof(Schema.Contracts.Models.Alerting.riskAlert.severity)) != null;

                            summaryEntries.Add(htmlSummaryEntry);
                        }
                        catch
                        {
                            ThrowInvalidProperty(htmlConfig, nameof(htmlConfig.summaryEntries));
                        }
                    }
                    htmlReportConfig.Summary = summaryEntries;
                }

                // Grouping needs a single-valued property of the exported type. A missing or
                // collection-valued property is rejected.
                if (!htmlConfig.groupBy.IsEmpty())
                {
                    htmlReportConfig.GroupProperty = schema.GetProperty(entityType, htmlConfig.groupBy);
                    if (htmlReportConfig.GroupProperty is null || htmlReportConfig.GroupProperty.Type.IsCollection())
                    {
                        ThrowInvalidProperty(htmlConfig, nameof(htmlConfig.groupBy));
                    }

                    if (htmlReportConfig.GroupProperty is IEdmNavigationProperty groupNavigation)
                    {
                        var groupedType = groupNavigation.Type.Definition as IEdmStructuredType;
                        if (groupedType is null)
                        {
                            ThrowInvalidProperty(htmlConfig, nameof(htmlConfig.groupBy));
                        }

                        // When grouping by a navigation property, an existing order on one of its
                        // nested properties is reused. For example, with groupBy "manager" and an
                        // order on "manager/displayName" or "manager_displayName", that order is
                        // moved first and "displayName" is checked on the grouped type.
                        var orderPropExpect = queryParams.OrderValues
                            .FirstOrDefault(a => a.Property.StartsWith($"{htmlConfig.groupBy}/", StringComparison.OrdinalIgnoreCase)
                                || a.Property.StartsWith($"{htmlConfig.groupBy}_", StringComparison.OrdinalIgnoreCase));
                        HashSet<string>? nested;
                        if (orderPropExpect is not null)
                        {
                            queryParams.SetFirstOrder(orderPropExpect.Property, orderPropExpect.Direction);
                            var nestedName = orderPropExpect.Property.Split('/', '_').Last();
                            var orderProp = schema.GetStructuredProperty(groupedType!, nestedName);
                            if (orderProp is null)
                            {
                                // If the property is not found directly on the grouped type, the
                                // type hierarchy is searched and the first type that has it is
                                // used.
                                orderProp = schema.GetTypeHierarchy(groupedType!, true).Select(d => schema.GetProperty(d, nestedName))
                                    .Where(a => a is not null).FirstOrDefault();
                            }

                            if (orderProp is null)
                            {
                                ThrowInvalidProperty(htmlConfig, nameof(htmlConfig.orderBy));
                            }
                        }
                        else if (groupedType is not null)
                        {
                            // With no nested order given, groups are ordered by the grouped
                            // object's name, or by its id when it has no name property, using the
                            // action's order direction.
                            var nameProp = schema.GetStructuredProperty(groupedType, nameof(directoryObject.name)) ??
                                schema.GetStructuredProperty(groupedType, nameof(directoryObject.id));
                            if (nameProp is null)
                            {
                                ThrowInvalidProperty(htmlConfig, nameof(htmlConfig.orderBy));
                            }
                            var orderProp = Upn.MakeNested(groupNavigation.Name, nameProp.Name);
                            queryParams.SetFirstOrder(orderProp, actionConfig.orderDirection);
                        }

                        // The grouped object's id is always expanded alongside the header
                        // properties, so each group can be keyed even when no header properties
                        // are configured.
                        htmlReportConfig.GroupKey = nameof(directoryObject.id);
                        nested = htmlConfig.groupHeaderProperties?.ToHashSet() ?? new();
                        nested.Add(htmlReportConfig.GroupKey);
                        queryParams.AddExpansion(new ExpandOptionItem(groupNavigation.Name, nested));
                    }
                    else
                    {
                        // A plain, non-navigation property is grouped by ordering on it first.
                        queryParams.SetFirstOrder(htmlConfig.groupBy, actionConfig.orderDirection);
                    }
                }
            }
            else
            {
                throw new BadRequestException();
            }

            reportConfig.Name = await context.PublicVariables.ExpandAsync(actionConfig.reportName);
            reportConfig.ObjectType = requestPath.EntityType.FullName();
            reportConfig.CreationDateTime = DateTime.UtcNow;
            reportConfig.Description = actionConfig.description;
            // The time zone comes from the action first, then the stored settings, then the
            // current zone's UTC offset.
            reportConfig.TimeZone = actionConfig.timeZone ?? settings?.reportTimeZone ?? timeZones.GetCurrent()?.utcOffset;

            return reportConfig;
        }

        /// <summary>
        /// Always throws a bad-request error that names the property by its display name when one
        /// exists, or by its raw name otherwise, together with the offending config's name.
        /// </summary>
        private void ThrowInvalidProperty(GraphObject? entity, string property)
        {
            string GetPropertyName(string? objectType, string a) => displayTypes.GetPropertyDisplayName(objectType, a) ?? a;
            string GetEntityPropertyName(GraphObject? c, string d) => GetPropertyName(c?.GetObjectType(), d);
            throw new BadRequestException(Errors.Reporting_ExportProperty.SafeFormat(GetEntityPropertyName(entity, property), entity.GetName()));
        }

        /// <summary>
        /// Chooses the writer by config type. Every config that is neither CSV nor HTML is written
        /// as JSON, and every writer writes into the open report stream.
        /// </summary>
        private Task<IReportWriter> CreateReportWriterAsync(ReportConfig reportConfig)
        {
            if (reportConfig is CsvReportConfig csvConfig)
            {
                return writerFactory.CreateCsvAsync(report!.Stream!.Content, csvConfig);
            }
            else if (reportConfig is HtmlReportConfig htmlConfig)
            {
                return writerFactory.CreateHtmlAsync(report!.Stream!.Content, htmlConfig);
            }
            else
            {
                return writerFactory.CreateJsonAsync(report!.Stream!.Content, reportConfig);
            }
        }

        /// <summary>
        /// Standalone mode: builds the config from the source path, creates the report, then reads
        /// page by page and writes rows until the reader finishes, the row limit stops it, or
        /// cancellation is requested.
        /// </summary>
        private async Task CreateStandaloneReportAsync(IJobActionContext context, exportActionConfig exportConfig)
        {
            ReportConfig reportConfig = await CreateReportConfigAsync(context, exportConfig, queryFactory.CreatePath(exportConfig.sourcePath)!);

            await CreateReportEntityAsync(context, exportConfig, reportConfig);

            if (report!.Writer == null)
            {
                return;
            }

            var queryOptions = reportConfig.Query.BuildOptions();
            // The reader is created with the query options built from the report config, including
            // any ordering added for grouping.
            IGraphReader reader = readerFactory.CreateReader(exportConfig.sourcePath!, null, null, queryOptions.ToArray());
            while (!reader.Finished)
            {
                context.ThrowIfCancellationRequested();

                IList<GraphObject>? readEntities = null;
                try
                {
                    readEntities = await reader.ReadNextAsync();
                }
                catch (UnsupportedQueryException e)
                {
                    // When the source cannot handle the query, ordering is dropped from the
                    // reader's default options and the same page is read once more. A second
                    // failure propagates to ExecuteAsync, which deletes the report.
                    await context.Messages.ReportWarningAsync(Messages.Reporting_UnsupportedQueryNoOrder, e.Message);
                    logger.Warn($"Search failed due to {e}");
                    reader.DefaultOptions = reader.DefaultOptions
                        .Where(o => o is not OrderOption).ToArray();
                    readEntities = await reader.ReadNextAsync();
                }

                // A false result means the row limit was reached, so no further pages are read.
                if (!await WriteReportRowsAsync(context, report, readEntities))
                {
                    break;
                }

                if (readEntities.Any())
                {
                    readEntities = null;
                }
            }
        }

        /// <summary>
        /// Appends items while respecting the maximum record count from settings, where zero means
        /// no limit. Empty or null input succeeds without doing anything. Returns false once the
        /// limit is reached or when no writer exists.
        /// </summary>
        private async Task<bool> WriteReportRowsAsync(IJobActionContext context, Report report, IEnumerable<GraphObject>? items)
        {
            if (items is null || !items.Any())
            {
                return true;
            }

            if (report.Writer == null)
            {
                return false;
            }

            var settings = await settingsService.GetSettingAsync();
            var limit = settings.maxReportRecordCount == 0 ? int.MaxValue : settings.maxReportRecordCount;
            if (report.RowCount > limit)
            {
                return false;
            }
            // For example, with a limit of 100, 90 rows already written and a batch of 15: 10 rows
            // are left, LimitReached becomes true, a warning is reported, 10 rows are written,
            // RowCount becomes 100 and the result is false.
            var rowsLeft = limit - report.RowCount;
            report.LimitReached = rowsLeft < items.Count();
            if (report.LimitReached)
            {
                await context.Messages.ReportWarningAsync(Messages.Reporting_ReportReachedRowLimit, limit);
            }
            items = items.Take(rowsLeft);
            if (items.Any())
            {
                await report.Writer.AddRowsAsync(items);
            }
            report.RowCount += items.Count();

            return !report.LimitReached;
        }

        /// <summary>
        /// Finishes the report in order: it completes the writer first, then disposes the stream
        /// the writer wrote into. On failure it deletes the entity; otherwise it reports
        /// completion. When failure is true, close errors are only logged.
        /// </summary>
        private async Task CompleteReportAsync(IJobActionContext context, bool failure)
        {
            if (report == null)
            {
                return;
            }

            // Each close step clears its member, so a second call after a completed or failed run
            // finds nothing left to do.
            await CloseWriterAsync(failure);
            CloseStream(failure);
            if (failure)
            {
                await DeleteReportAsync();
            }
            else
            {
                await ReportCompletionAsync(context);
            }
        }

        /// <summary>
        /// Lists the properties an export config will output. It starts from the configured
        /// properties and adds details and expanded properties for HTML or expanded properties for
        /// CSV. JSON uses "*" when nothing is chosen. Duplicates are removed.
        /// </summary>
        public string[] GetSelectedProps(exportActionConfig config)
        {
            IEnumerable<string> selectedProps = config.properties ?? Array.Empty<string>();
            if (config is htmlExportActionConfig htmlConfig)
            {
                if (htmlConfig.detailsProperties != null)
                {
                    selectedProps = selectedProps.Concat(htmlConfig.detailsProperties);
                }
                if (htmlConfig.expandedProperties != null)
                {
                    selectedProps = selectedProps.Concat(htmlConfig.expandedProperties);
                }
            }
            else if (config is csvExportActionConfig csvConfig)
            {
                if (csvConfig.expandedProperties != null)
                {
                    selectedProps = selectedProps.Concat(csvConfig.expandedProperties);
                }
            }
            else if (config is jsonExportActionConfig jsonConfig)
            {
                if (!selectedProps?.Any() ?? true)
                {
                    selectedProps = new[] { "*" };
                }
            }

            return selectedProps.Distinct().ToArray();
        }

        /// <summary>
        /// Completes the writer so it finishes its output. When silent is true, errors are logged
        /// and swallowed; otherwise they are logged and rethrown.
        /// </summary>
        private async Task CloseWriterAsync(bool silent)
        {
            try
            {
                if (report?.Writer != null)
                {
                    await report.Writer.CompleteAsync();
                    // Clearing the writer also makes PutDataAsync and WriteReportRowsAsync report
                    // false from here on.
                    report.Writer = null;
                }
            }
            catch (Exception e)
            {
                logger.Warn("Failed to close writer:", e);
                if (!silent)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Disposes the report content stream with the same silent handling as the writer.
        /// </summary>
        private void CloseStream(bool silent)
        {
            try
            {
                if (report!.Stream != null)
                {
                    report.Stream.Dispose();
                    report.Stream = null;
                }
            }
            catch (Exception e)
            {
                logger.Warn("Failed to close report stream:", e);
                if (!silent)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Removes a failed report's entity. Errors are always logged and never rethrown, because
        /// this runs on paths that are already failing.
        /// </summary>
        private async Task DeleteReportAsync()
        {
            try
            {
                if (report!.Entity != null)
                {
                    await requestService.DeleteAsync(report.Entity.GetObjectPath());
                    report.Entity = null;
                }
            }
            catch (Exception e)
            {
                logger.Warn("Failed to delete report:", e);
            }
        }

        /// <summary>
        /// Announces the finished report by name and upper-cased format, and raises the completion
        /// alert when the action asks for alerts. The entity is then cleared, so the message and
        /// alert happen only once.
        /// </summary>
        private async Task ReportCompletionAsync(IJobActionContext context)
        {
            if (report!.Entity != null)
            {
                await context.Messages.ReportAsync(Messages.Reporting_ReportCompleted,
                    report.Entity.GetName(), report.Entity.Get<reportFileFormat>(nameof(entityReport.format)).ToString().ToUpper());

                if (context.GetConfig<exportActionConfig>()?.createAlert ?? false)
                {
                    await alertingService.OnCompletionAsync(report.Entity.GetId());
                }

                report.Entity = null;
            }
        }

        /// <summary>
        /// Mutable state of the single report this action produces, shared by creation, row writing
        /// and completion.
        /// </summary>
        internal class Report
        {
            internal report? Entity { get; set; }
            internal MediaStream? Stream { get; set; }
            internal IReportWriter? Writer { get; set; }
            internal Exception? CreationFailure { get; set; }
            /// <summary>
            /// Number of rows handed to the writer so far, compared against the configured maximum
            /// record count.
            /// </summary>
            internal int RowCount { get; set; }
            /// <summary>
            /// Set when the latest batch did not fit under the row limit. It stops further writing
            /// and turns a successful result into skipped.
            /// </summary>
            internal bool LimitReached { get; set; }
        }
    }
}
