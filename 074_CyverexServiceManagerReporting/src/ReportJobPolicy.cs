/*
 * Applies built-in rules to reporting jobs as requests for them are updated, executed and
 * answered. PreModifyAsync checks the actions of externally updated reporting or threats-reporting
 * jobs by merging the results of export, Teams and mail checks and throwing one
 * BadRequestException. PreExecuteAsync handles createReport, queryReportJob and delete. For
 * createReport it resolves a saved query (or the default one along the type hierarchy), then
 * reuses it or copies it with a combined filter. PostExecuteAsync rewrites effective action
 * annotations, tailoring the delete parameters of a job and stripping report and alert operations
 * from version history records.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using log4net;
using Microsoft.OData.Edm;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using Errors = Cyverex.ServiceManager.Resources.Errors;
using Messages = Cyverex.ServiceManager.Resources.Messages;

namespace Cyverex.ServiceManager.Reporting
{
    using Policy = Cyverex.ServiceManager.Policy.Contracts.Policy;
    using PolicyType = Cyverex.ServiceManager.Policy.Contracts.PolicyType;
    using BuiltinPolicyId = Cyverex.ServiceManager.Policy.Contracts.BuiltinPolicyId;

    /// <summary>
    /// Built-in policy registered under the ReportJob id; the base constructor also supplies the
    /// logger used later as this.logger.
    /// </summary>
    internal sealed class ReportJobPolicy : Policy
    {
        private readonly ISchema schema;
        /// <summary>
        /// Schema types resolved once at construction; the handlers compare request entity types
        /// against them with ==, which on these interfaces is reference equality.
        /// </summary>
        private readonly IEdmEntityType reportingJobType;
        private readonly IEdmEntityType threatReportingJobType;
        private readonly IEdmEntityType baseJobType;
        private readonly IEdmEntityType historyRecordType;
        /// <summary>
        /// The versionHistory navigation property of the root entity type, used to recognise
        /// requests reached through a version history path.
        /// </summary>
        private readonly IEdmNavigationProperty versionHistoryProp;
        private readonly IRequestService requestService;
        private readonly IReportingService reportingService;
        private readonly IAnnotationHelper annotationHelper;
        private readonly IQueryFactory queryFactory;
        private readonly IDisplayTypes displayTypes;

        public ReportJobPolicy(ILog logger, ISchema schema, IAnnotationHelper annotationHelper, IReportingService reportingService, IRequestService requestService,
            IQueryFactory queryFactory, IDisplayTypes displayTypes)
            : base(logger, PolicyType.Builtin, BuiltinPolicyId.ReportJob)
        {
            this.schema = schema;
            this.annotationHelper = annotationHelper;
            this.requestService = requestService;
            this.reportingService = reportingService;
            this.queryFactory = queryFactory;
            this.displayTypes = displayTypes;

            this.reportingJobType = schema.GetEntityType("cyverex.graph.reportingJob");
            this.threatReportingJobType = schema.GetEntityType("cyverex.graph.threatsReportingJob");
            this.baseJobType = schema.GetEntityType("cyverex.graph.job");
            this.historyRecordType = schema.GetEntityType("cyverex.graph.historyRecord");
            // The navigation property is looked up on the root entity type, so it matches
            // versionHistory segments inherited by any entity.
            this.versionHistoryProp = schema.GetNavigationProperty((IEdmStructuredType)schema.GetEntityType("cyverex.graph.entity"), nameof(entity.versionHistory));
        }

        /// <summary>
        /// Only external UpdateEntityRequests are checked; internal updates and other kinds of
        /// modify request pass through without validation.
        /// </summary>
        public async override Task PreModifyAsync(ModifyRequest request)
        {
            if (request is UpdateEntityRequest updateRequest && request.IsExternal)
            {
                var entityType = request.EntityType;
                // A request addressed through the generic job type doesn't reveal the concrete job
                // type, so the stored object's objectType is read with elevated rights to find it.
                if (entityType == this.baseJobType)
                {
                    var jobObj = await this.requestService.TryGetAsync<GraphObject>(request.Path.ToString(true), new[] { "objectType" }, null, ExecutionFlow.Elevated);
                    // When the object can't be read, jobObj is null and a null type name is passed
                    // to GetEntityType.
                    entityType = this.schema.GetEntityType(jobObj?.GetObjectType());
                }

                if (entityType == this.reportingJobType || entityType == this.threatReportingJobType)
                {
                    // Only updates that carry an actions collection are validated; an update that
                    // leaves actions out skips every check.
                    var actions = updateRequest.Item.GetAsGraphCollection(nameof(rule.actions));
                    if (actions != null)
                    {
                        await this.ValidateActionsAsync(actions.ToList());
                    }
                }
            }
        }

        /// <summary>
        /// Each handled action sets this policy as the handler id after doing its work; other
        /// actions leave the request untouched.
        /// </summary>
        public async override Task PreExecuteAsync(ActionRequest request)
        {
            if (request.Action == "createReport")
            {
                var sourceQuery = request.GetParameter<GraphObject>("savedQuery");
                var extraFilter = request.GetParameter<string>("additionalFilter");
                // Dropping the last segment removes the action name, leaving the target path.
                var entitySet = request.Path.RemoveLastSegment();
                if (!entitySet.IsMultiTarget)
                {
                    // Remove key if the entity type requested is for individual objects.
                    entitySet = entitySet.RemoveLastSegment();
                }

                // The query is resolved first and then allocated, so a missing query fails with
                // NotFoundException before any copy or conflict check happens.
                var query = await this.GetQueryAsync(entitySet.EntityType, sourceQuery);
                var allocatedQuery = await this.AllocateJobQueryAsync(query, entitySet, extraFilter);

                // AccountId is null when the request has no context.
                var reportJob = await this.reportingService.CreateReportJobAsync(entitySet, allocatedQuery, request.Context?.AccountId);

                request.SetResult(reportJob);
                request.SetHandlerId(this.Id);
            }
            else if (request.Action == "queryReportJob")
            {
                // Here the savedQuery parameter is a plain id string, not an object as in
                // createReport.
                var queryId = request.GetParameter<string>("savedQuery");
                var entitySet = request.Path.RemoveLastSegment();
                reportingJob result = null;

                if (!entitySet.IsMultiTarget)
                {
                    // Remove key if the entity type requested is for individual objects.
                    entitySet = entitySet.RemoveLastSegment();
                }

                var query = await this.TryGetQueryAsync(entitySet.EntityType, queryId);

                // Without a resolved query, or with an empty objectPath, result stays null and the
                // action answers with null.
                if (!string.IsNullOrEmpty(query?.objectPath))
                {
                    var reportJobs = await this.requestService.SearchAllAsync<reportingJob>(GraphPath.Build(query.objectPath, nameof(savedQuery.reportingJobs)));
                    // Matching is case-insensitive on the target path; a job whose queryPath
                    // equals it wins over one that only has a runQuery action aimed at it.
                    var targetPath = entitySet.ToString(true);
                    // finding by query path, then by the run query action target.
                    result = reportJobs.FirstOrDefault(j => j.queryPath != null && targetPath.Equals(j.queryPath, StringComparison.OrdinalIgnoreCase)) ??
                        reportJobs.FirstOrDefault(j => j.actions?.OfType<runQueryActionConfig>().Any(a => targetPath.Equals(a.target?.objectPath, StringComparison.OrdinalIgnoreCase)) == true);
                }

                request.SetResult(result);
                request.SetHandlerId(this.Id);
            }
            else if (this.reportingJobType == request.EntityType && request.Action == "delete")
            {
                // The parent of the action path is the job being deleted.
                var reportPath = request.Path.GetParentPath();
                // Both flags default to false when the caller omits them.
                var deleteReportFiles = request.GetParameter<bool>("deleteReportFiles", false);
                var deleteQuery = request.GetParameter<bool>("deleteQuery", false);

                await this.reportingService.DeleteReportJobAsync(reportPath, deleteReportFiles, deleteQuery);

                request.SetHandlerId(this.Id);
            }
        }

        public async override Task PostExecuteAsync(ActionRequest request)
        {
            // Applies only to a single job (the path has a key), not to the job collection.
            if (request.EntityType == this.reportingJobType && request.Action == "effectiveActionAnnotations" && !string.IsNullOrEmpty(request.Path.LastKey))
            {
                // Reads only the path and name of the job's saved query; if the job has none,
                // nothing is overridden.
                var jobQuery = await this.requestService.TryGetAsync(GraphPath.Build(request.Path.GetParentPath().ToString(true), nameof(reportingJob.savedQuery)), new[] { nameof(entity.objectPath), nameof(savedQuery.objectName) });
                if (jobQuery != null)
                {
                    // Only parse alert rule defined on the query.
                    var links = await this.requestService.SearchAllAsync(GraphPath.Build(jobQuery.GetObjectPath(), "alertRules"), new[] { nameof(entity.objectPath), nameof(entity.objectName), nameof(entity.displayType) });
                    this.OverrideActionAnnotations(request, jobQuery, links);
                }
            }
            else if (request.IsMatch("effectiveActionAnnotations", this.historyRecordType) && request.Path.LastNavigationProperty() == this.versionHistoryProp)
            {
                // Disable report and alert rule actions for version history
                var actions = request.GetResponse().Result as IEnumerable<effectiveAnnotation>;
                // A response that isn't a sequence of annotations is left as it is.
                if (actions == null)
                {
                    return;
                }

                // The report and alert rule operations are removed for both create and query
                // variants.
                actions.RemoveOperationPosition("cyverex.graph.createReport");
                actions.RemoveOperationPosition("cyverex.graph.queryReportJob");
                actions.RemoveOperationPosition("cyverex.graph.createAlertRule");
                actions.RemoveOperationPosition("cyverex.graph.queryAlertRule");
            }
        }

        /// <summary>
        /// Without an extra filter the source query is shared as it is, so it refuses a second job
        /// running it on the same target. With an extra filter the query is copied and only the
        /// copy's filter is changed, so the source query stays as it was.
        /// </summary>
        private async Task<savedQuery> AllocateJobQueryAsync(savedQuery source, IRequestPath entitySet, string extraFilter)
        {
            if (string.IsNullOrEmpty(extraFilter))
            {
                var jobs = await this.requestService.SearchAllAsync<reportingJob>(GraphPath.Build(source.GetObjectPath(), nameof(savedQuery.reportingJobs)));
                // A job conflicts when any runQuery action targets exactly the entity set's path
                // string with a link type equal to the entity type's name.
                var reusingJob = jobs.FirstOrDefault(x => x.actions.OfType<runQueryActionConfig>().Any(a => a.target?.objectPath == entitySet.ToString(true) && a.target?.linkType == entitySet.EntityType?.ToString()));
                if (reusingJob != null)
                {
                    throw new ConflictException(string.Format(Errors.Reporting_QueryAlreadyAssigned, source.name, reusingJob.name));
                }

                return source;
            }
            else
            {
                // The copy action is given a null name parameter.
                var parameters = new Dictionary<string, object> { { "name", null } };
                var allocatedObj = await this.requestService.ExecuteActionAsync(GraphPath.Build(source.GetObjectPath(), "cyverex.graph.copy"), parameters);

                var allocatedQuery = allocatedObj as GraphObject;

                if (!string.IsNullOrEmpty(extraFilter))
                {
                    // update advancedFilter
                    var q = allocatedQuery.Get<string>(nameof(savedQuery.advancedFilter));
                    // For example extraFilter "status eq 'open'" and an existing filter "severity
                    // gt 2" give "(status eq 'open') and (severity gt 2)"; with no existing filter
                    // the extra filter is used alone.
                    if (!string.IsNullOrEmpty(q))
                    {
                        // Combined filter: extraFilter and (filter)
                        extraFilter = $"({extraFilter}) and ({q})";
                    }

                    // The update sends only advancedFilter. The local object is then set to match,
                    // so the returned query carries the combined filter without another read.
                    var req = new GraphObject();
                    req.Set(nameof(savedQuery.advancedFilter), extraFilter, false);

                    await this.requestService.UpdateAsync(allocatedQuery.GetObjectPath(), req);
                    allocatedQuery.Set(nameof(savedQuery.advancedFilter), extraFilter, false);
                }

                return allocatedQuery.ToDerivedType<savedQuery>();
            }
        }

        /// <summary>
        /// A missing or empty savedQuery path falls back to the default query for the type or its
        /// base types. If none exists the miss is logged and NotFoundException is thrown; an
        /// explicit query is loaded with all properties.
        /// </summary>
        private async Task<savedQuery> GetQueryAsync(IEdmEntityType type, GraphObject sourceQuery)
        {
            if (string.IsNullOrEmpty(sourceQuery?.GetObjectPath()))
            {
                var defaultQuery = await this.FindDefaultQueryAsync(type);
                if (defaultQuery == null)
                {
                    this.logger.Warn("Default query wasn't found for type: " + type.FullName());
                    throw new NotFoundException();
                }

                return defaultQuery;
            }

            return await this.requestService.GetAsync<savedQuery>(sourceQuery.GetObjectPath(), new[] { "*" });
        }

        /// <summary>
        /// Unlike GetQueryAsync, it never throws for a missing default; the null from
        /// FindDefaultQueryAsync is passed back to the caller.
        /// </summary>
        private Task<savedQuery> TryGetQueryAsync(IEdmEntityType type, string queryId)
        {
            // if query is not set then try find the default query for the given type
            if (string.IsNullOrEmpty(queryId))
            {
                return this.FindDefaultQueryAsync(type);
            }

            // The id is used as a key under the queries collection.
            return this.requestService.TryGetAsync<savedQuery>(GraphPath.Build(GraphPath.Queries, queryId), new[] { "*" });
        }

        private async Task<savedQuery> FindDefaultQueryAsync(IEdmEntityType type)
        {
            // Walks from the given type up through its base types, so a default query for the
            // exact type beats one for a base type. Returns null once the chain runs out without a
            // match.
            while (type != null)
            {
                // The type's full name is placed in quotes in the filter, for example "targetType
                // eq 'cyverex.graph.incident'".
                var filter = new[] { new FilterOption($"{nameof(savedQuery.@default)} eq true and {nameof(savedQuery.targetType)} eq '{type.FullName()}'") };
                // Each level costs one search, so a type three levels deep may issue up to four
                // searches.
                var query = await this.requestService.SearchFirstAsync<savedQuery>(GraphPath.Queries, new[] { "*" }, filter);
                if (query != null)
                {
                    return query;
                }

                type = type.BaseEntityType();
            }

            return null;
        }

        /// <summary>
        /// All three validators run and their results are merged, so one BadRequestException
        /// reports every problem found across export, Teams and mail actions.
        /// </summary>
        private async Task ValidateActionsAsync(List<GraphObject> actions)
        {
            var results = new List<ValidationResult>();
            results.AddRange(this.ValidateExportActions(actions));
            results.AddRange(await this.ValidateTeamsActionAsync(actions));
            results.AddRange(await this.ValidateMailActionAsync(actions));

            if (results.Any())
            {
                throw new BadRequestException(results);
            }
        }

        /// <summary>
        /// Needs at least one enabled action whose direct base type is exportActionConfig. It
        /// cleans each action's property lists in place and rejects a name that appears more than
        /// once across those lists. It returns the first failure it meets, so later actions aren't
        /// checked.
        /// </summary>
        private IEnumerable<ValidationResult> ValidateExportActions(List<GraphObject> actions)
        {
            var exportActions = actions.Where(a =>
            {
                if (a.IsDisabled())
                {
                    return false;
                }

                var type = this.schema.GetStructuredType(a.GetObjectType());
                // Only the direct base type is compared, and an object type the schema doesn't
                // know yields null and is excluded.
                return type?.BaseType?.FullTypeName().Equals("cyverex.graph.exportActionConfig") == true;
            });

            // Disabled export actions don't count, so a job whose only export actions are disabled
            // gets the NoExportAction error.
            if (!exportActions.Any())
            {
                return new[] { new ValidationResult(Errors.Reporting_NoExportAction, new[] { "actions" }) };
            }

            foreach (var action in exportActions)
            {
                var attrs = new List<string>();

                // Trims names and drops empty or null ones, writing the cleaned list back on the
                // action; for example [" id ", "", null, "name"] becomes ["id", "name"], and both
                // go into attrs for the duplicate check.
                void ProcessProperties(GraphObject action, string name)
                {
                    var properties = action.Get<IEnumerable<string>>(name);
                    if (properties != null && properties.Any())
                    {
                        properties = properties.Select(@do => string.IsNullOrEmpty(@do) ? string.Empty : @do.Trim()).Where(id => !string.IsNullOrEmpty(id)).ToArray();
                        action.Set(name, properties, false);
                        attrs.AddRange(properties);
                    }
                }

                string type = action.GetObjectType();

                ProcessProperties(action, nameof(exportActionConfig.properties));

                // expandedProperties only used by csv and html.
                if ("cyverex.graph.csvExportActionConfig".Is(type))
                {
                    ProcessProperties(action, nameof(csvExportActionConfig.expandedProperties));
                }
                else if ("cyverex.graph.htmlExportActionConfig".Is(type))
                {
                    // HTML layout errors are returned at once, before this action's lists are
                    // cleaned and before any later action is looked at.
                    var htmlResults = this.ValidateHtmlAction(action.ToDerivedType<htmlExportActionConfig>());
                    if (htmlResults != null && htmlResults.Any())
                    {
                        return htmlResults;
                    }

                    ProcessProperties(action, nameof(csvExportActionConfig.expandedProperties));
                    ProcessProperties(action, nameof(htmlExportActionConfig.detailsProperties));
                }

                // Any names appearing multiple times (case insensitive) get flagged
                var ignoredProps = string.Join(", ", attrs.GroupBy(a => a, StringComparer.OrdinalIgnoreCase).Where(a => a.Count() > 1).Select(a => a.Key).Distinct());
                // ignoredProps is a joined string of repeated names, keyed by their first
                // spelling; properties ["Name"] plus expandedProperties ["name"] give "Name". An
                // empty string means no duplicates.
                if (ignoredProps.Any())
                {
                    var ignoredPropMessage = string.Format(Errors.Reporting_ExportMultipleProp, action.GetName(), ignoredProps);
                    return new[] { new ValidationResult(ignoredPropMessage, new[] { "actions" }) };
                }
            }

            return Enumerable.Empty<ValidationResult>();
        }

        /// <summary>
        /// Checks groupBy, groupHeaderProperties and orderBy against the entity type of sourcePath.
        /// Without a resolvable source type nothing is checked and the list comes back empty; each
        /// failing setting adds at most one result.
        /// </summary>
        private IEnumerable<ValidationResult> ValidateHtmlAction(htmlExportActionConfig action)
        {
            var results = new List<ValidationResult>();

            var targetType = action.sourcePath == null ? null : this.queryFactory.CreatePath(action.sourcePath)?.EntityType;
            if (targetType == null)
            {
                return results;
            }

            IEdmProperty groupByProp = null;
            if (!action.groupBy.IsEmpty())
            {
                groupByProp = this.schema.GetProperty(targetType, action.groupBy);
                // groupBy must name a single-valued property of the source type.
                if (groupByProp == null || groupByProp.Type.IsCollection())
                {
                    CreateResult(nameof(action.groupBy));
                }
            }

            if (action.groupHeaderProperties?.Any() == true)
            {
                // Header properties are looked up on the entity type that groupBy points to; a
                // missing groupBy, or one of primitive or complex type, makes any header list
                // invalid.
                var groupBy = groupByProp?.Type?.Definition as IEdmEntityType;
                if (groupByProp == null || groupBy == null)
                {
                    CreateResult(nameof(action.groupHeaderProperties));
                }
                else
                {
                    foreach (var value in action.groupHeaderProperties)
                    {
                        var prop = GetPropertyByName(groupBy, value);
                        if (prop == null)
                        {
                            CreateResult(nameof(action.groupHeaderProperties));
                            // One result per setting is enough, however many of its values fail.
                            break;
                        }
                    }
                }
            }

            if (action.orderBy?.Any() == true)
            {
                foreach (var value in action.orderBy)
                {
                    var prop = GetOrderByProperty(targetType, value);
                    // Sort keys must resolve to a single primitive value, neither a collection nor
                    // a structured type.
                    if (prop == null || prop.Type.IsCollection() || prop.Type.IsStructured())
                    {
                        CreateResult(nameof(action.orderBy));
                        break;
                    }
                }
            }

            void CreateResult(string actionProp)
            {
                var message = string.Format(Errors.Reporting_ExportProperty, this.GetPropertyName(action, actionProp), action.GetName());
                results.Add(new ValidationResult(message, new[] { "actions" }));
            }

            // Looks for the property on the type first and only then searches the type hierarchy,
            // returning the first match.
            IEdmProperty GetPropertyByName(IEdmStructuredType type, string propName)
            {
                // Proactively get the property if it's defined explicitly
                var prop = this.schema.GetProperty(type, propName);
                if (prop == null)
                {
                    // if not found, iterate through the type hierarchy until one matches then stop searching
                    prop = this.schema.GetTypeHierarchy(type, true).Select(d => this.schema.GetProperty(d, propName)).Where(a => a != null).FirstOrDefault();
                }

                return prop;
            }

            // For example "severity" is looked up directly, while "owner/name" or "owner_name"
            // looks up owner, takes its type and finds name on it. A key with three or more parts
            // returns null and so is reported as invalid.
            IEdmProperty GetOrderByProperty(IEdmEntityType type, string propName)
            {
                // Remove descending modifier if checking order by value
                propName = OrderValue.TryParse(propName)?.Property ?? propName;

                // Handle sort by values in nested complex types.
                IEdmProperty prop = null;
                var propParts = propName.Split('/', '_');

                if (propParts.Length == 1)
                {
                    prop = GetPropertyByName(targetType, propName);
                }

                if (propParts.Length == 2)
                {
                    var complexType = GetPropertyByName(targetType, propParts.FirstOrDefault())?.Type?.Definition as IEdmStructuredType;
                    if (complexType != null)
                    {
                        prop = GetPropertyByName(complexType, propParts.LastOrDefault());
                    }
                }

                return prop;
            }

            return results;
        }

        private async Task<IEnumerable<ValidationResult>> ValidateTeamsActionAsync(List<GraphObject> actions)
        {
            // Copies only the non-empty team and channel into a teamsConnector; with both empty it
            // returns null, and the connector is tested with null settings.
            alertConnector SettingsConverter(GraphObject action)
            {
                var teamsAction = action.ToDerivedType<sendTeamsActionConfig>(this.schema);
                teamsConnector settings = null;
                if (!string.IsNullOrEmpty(teamsAction?.channel) || !string.IsNullOrEmpty(teamsAction?.team))
                {
                    settings = new teamsConnector();
                    if (!string.IsNullOrEmpty(teamsAction.channel))
                    {
                        settings.channel = teamsAction.channel;
                    }

                    if (!string.IsNullOrEmpty(teamsAction.team))
                    {
                        settings.team = teamsAction.team;
                    }
                }

                return settings;
            };

            return await this.ValidateSendActionAsync(actions, "cyverex.graph.sendTeamsActionConfig", SettingsConverter);
        }

        private async Task<IEnumerable<ValidationResult>> ValidateMailActionAsync(List<GraphObject> actions)
        {
            // Copies a non-empty fromAddress as sender and a non-empty recipient list into a
            // recipientConnector; with neither set it returns null.
            alertConnector SettingsConverter(GraphObject action)
            {
                var mailAction = action.ToDerivedType<sendMailActionConfig>(this.schema);
                recipientConnector settings = null;
                if (!string.IsNullOrEmpty(mailAction.fromAddress) || mailAction.recipients?.Any() == true)
                {
                    settings = new recipientConnector();
                    if (!string.IsNullOrEmpty(mailAction.fromAddress))
                    {
                        settings.sender = mailAction.fromAddress;
                    }

                    if (mailAction.recipients?.Any() == true)
                    {
                        settings.recipients = mailAction.recipients;
                    }
                }

                return settings;
            };

            return await this.ValidateSendActionAsync(actions, "cyverex.graph.sendMailActionConfig", SettingsConverter);
        }

        /// <summary>
        /// Checks each enabled action of exactly the given type: the connector must resolve, must
        /// not be disabled, and a test call must succeed. Each failure adds one result and moves on
        /// to the next action, so one bad action doesn't hide the rest.
        /// </summary>
        private async Task<IEnumerable<ValidationResult>> ValidateSendActionAsync(List<GraphObject> actions, string type, Func<GraphObject, alertConnector> settingsConverter)
        {
            var results = new List<ValidationResult>();
            foreach (var action in actions.Where(a => a.GetObjectType() == type && !a.IsDisabled()))
            {
                try
                {
                    // Validate the specified connector exists
                    var link = action.Get<GraphObject>(nameof(sendFileActionConfig.connector))?.ToDerivedType<softLink>();
                    // Only mail actions fall back to a default connector; a failure fetching it is
                    // logged and treated as having no connector.
                    if (link == null && type == "cyverex.graph.sendMailActionConfig")
                    {
                        // If not specified, check if there is a default.
                        try
                        {
                            var defaultConnector = await this.requestService.ExecuteActionAsync(GraphPath.Build(GraphPath.AlertConnectors, "cyverex.graph.getDefaultMailconnector")) as GraphObject;
                            link = defaultConnector?.ToSoftLink();
                        }
                        catch (Exception e)
                        {
                            this.logger.Warn("Failed to retrieve default email connector", e);
                        }
                    }

                    if (link == null)
                    {
                        // The action's name is used when set, otherwise the display name of its
                        // type.
                        var warning = string.Format(Errors.Reporting_ChannelMissing, action.GetName() ?? this.annotationHelper.GetDisplayName(type));
                        results.Add(new ValidationResult(warning, new[] { "actions" }));
                        continue;
                    }

                    // A connector that can't be read isn't reported here; the test call below then
                    // runs against its path.
                    var connector = await this.requestService.TryGetAsync(link.objectPath, new[] { nameof(alertConnector.disabled), nameof(entity.objectName) });
                    if (connector != null && connector.IsDisabled())
                    {
                        var warning = string.Format(Errors.Reporting_ChannelDisabled, connector.GetObjectName());
                        results.Add(new ValidationResult(warning, new[] { "actions" }));
                        continue;
                    }

                    var settings = settingsConverter(action);

                    // Test the connector settings.
                    var parameters = new Dictionary<string, object> { { Actions.Connector.Test.Parameters.Settings, settings }, { Actions.Connector.Test.Parameters.SendMessage, false } };
                    // The converter's settings and a false SendMessage flag go to the connector's
                    // test action; any exception it throws becomes a validation result through the
                    // catch below.
                    await this.requestService.ExecuteActionAsync(GraphPath.Build(link.objectPath, "cyverex.graph.test"), parameters);
                }
                catch (Exception e)
                {
                    // The catch covers every step of one action, including the lookups, and puts
                    // the exception's message into the result.
                    var message = string.Format(Errors.Reporting_ActionValidationFailed, action.GetName() ?? this.annotationHelper.GetDisplayName(type), e.Message);
                    results.Add(new ValidationResult(message, new[] { "actions" }));
                }
            }

            return results;
        }

        private string GetPropertyName(string objectType, string property)
        {
            // Falls back to the raw property name when no display name is known.
            return this.displayTypes.GetPropertyDisplayName(objectType, property) ?? property;
        }

        private string GetPropertyName(GraphObject entity, string property)
        {
            return this.GetPropertyName(entity?.GetObjectType(), property);
        }

        /// <summary>
        /// Rewrites the deleteQuery parameter of the delete operation. Its display name names the
        /// job's query, and its default is "true" only when the query has no alert rules: no links
        /// give "true", one alert rule gives "false".
        /// </summary>
        private void OverrideActionAnnotations(ActionRequest request, GraphObject query, IEnumerable<GraphObject> links)
        {
            var effectiveActions = request.GetResponse().Result as IEnumerable<effectiveAnnotation>;
            if (effectiveActions == null)
            {
                return;
            }

            // Override the default deleteQuery value
            var deleteParams = effectiveActions.GetOperationAnnotation("cyverex.graph.delete")?.Get<IEnumerable<GraphObject>>(ShortTerms.ActionParameters);
            if (deleteParams != null && deleteParams.Any())
            {
                // The parameter is matched by name, ignoring case.
                var deleteQueryParam = deleteParams.FirstOrDefault(a => a.GetName().Equals("deleteQuery", StringComparison.OrdinalIgnoreCase));
                if (deleteQueryParam != null)
                {
                    deleteQueryParam.Set(PropName.DisplayName, string.Format(Messages.Reporting_DeleteQuery, query.GetObjectName()), false);
                    // bool.ToString gives "True" or "False", so lowering it yields the "true" or
                    // "false" text stored as the default.
                    deleteQueryParam.Set(PropName.DefaultValue, (links == null || !links.Any()).ToString().ToLower(), false);
                }
            }
        }
    }
}
