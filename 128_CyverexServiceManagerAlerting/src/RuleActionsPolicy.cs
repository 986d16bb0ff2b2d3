/*
 * Handles custom actions on alert rules and risk-assessment rules, and adjusts the action
 * annotations returned for an alert rule. PreExecuteAsync matches the request by action name or by
 * action and entity type, and each branch does its work through the rules, alerting, job or
 * request services before recording this policy's Id as the handler. The private helpers resolve a
 * saved query: from an explicit object path, from an id, or, failing both, as the default query
 * for the target type or its nearest base type. They also look up the alert rules already attached
 * to a query for a given entity-set path. PostExecuteAsync later edits the
 * effectiveActionAnnotations response to rewrite delete parameters and to remove either the run or
 * the stop operation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Authorization.Contracts;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts.Extensions;
using Cyverex.ServiceManager.Notifications.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Flurl;
using log4net;
using Microsoft.OData.Edm;
using CyverexAlerting = Cyverex.ServiceManager.Alerting.Contracts;

namespace Cyverex.ServiceManager.Alerting
{
    /// <summary>
    /// Represents actions for alert rule entity
    /// </summary>
    /// <seealso cref="Policy.Contracts.Policy" />
    internal sealed class RuleActionsPolicy : Policy.Contracts.Policy
    {
        /// <summary>
        /// Stores alertRule entity type
        /// </summary>
        private readonly IEdmEntityType alertRuleEntityType;

        /// <summary>
        /// Stores riskRule entity type
        /// </summary>
        private readonly IEdmEntityType riskRuleEntityType;

        /// <summary>
        /// Stores jobMonitoring instance
        /// </summary>
        private readonly IJobMonitoring jobMonitoring;

        /// <summary>
        /// Store rule service
        /// </summary>
        private readonly CyverexAlerting.IAlertRulesService rulesService;

        /// <summary>
        /// Store alerting service
        /// </summary>
        private readonly CyverexAlerting.IAlertingService alertingService;

        /// <summary>
        /// Store jobServices
        /// </summary>
        private readonly IJobServices jobServices;

        /// <summary>
        /// Reads and searches graph objects such as saved queries, change records and reporting-job
        /// links.
        /// </summary>
        private readonly IRequestService requestService;

        /// <summary>
        /// Initializes a new instance of class
        /// </summary>
        /// <param name="logger">Stores logger instance</param>
        /// <param name="schema">Stores schema instance</param>
        /// <param name="rulesService">Store rules service</param>
        /// <param name="jobServices">Store jobServices</param>
        /// <param name="jobMonitoring">Store jobMonitoring</param>
        /// <param name="alertingService">Store alertingService</param>
        /// <param name="requestService">Stores requestService</param>
        public RuleActionsPolicy(ILog logger, ISchema schema, CyverexAlerting.IAlertRulesService rulesService, 
            IJobServices jobServices, IJobMonitoring jobMonitoring, 
            CyverexAlerting.IAlertingService alertingService, IRequestService requestService) : base(logger, PolicyType.Action, BuiltinPolicyId.AlertRuleActions)
        {
            // Both entity types are resolved once here and used in IsMatch and LastKeyByType to
            // tell which requests this policy handles.
            this.alertRuleEntityType = schema.GetEntityType("cyverex.graph.alertRule");
            this.riskRuleEntityType = schema.GetEntityType("cyverex.graph.riskAssessmentAlertRule");
            this.requestService = requestService;
            this.jobServices = jobServices;
            this.rulesService = rulesService;
            this.alertingService = alertingService;
            this.jobMonitoring = jobMonitoring;
        }

        /// <summary>
        /// Execute policy for <see cref="ActionRequest"/>
        /// </summary>
        /// <param name="request">Stores action request</param>
        /// <returns>
        /// Returns task
        /// </returns>
        public override async Task PreExecuteAsync(ActionRequest request)
        {
            // createAlertRule resolves a saved query, checks that it has a filter and is not
            // already used for this path, then creates the rule.
            if (request.Action == "createAlertRule")
            {
                var query = request.GetParameter<GraphObject>("savedQuery");
                // The action segment is dropped first; if the remaining path does not target
                // several objects, one more segment is dropped, so the rule is tied to the
                // containing set rather than to a single object.
                IRequestPath? path = request.Path.RemoveLastSegment();
                if (!path.IsMultiTarget)
                    path = path.RemoveLastSegment();

                // GetQueryAsync falls back to the type's default query when the parameter carries
                // no object path, and throws NotFoundException itself when no default exists.
                var nquery = await this.GetQueryAsync(path!.EntityType, query).ConfigureAwait(false);
                if (nquery == null)
                    throw new NotFoundException();

                // A query whose effectiveFilter is null or empty cannot drive a rule, so the
                // request is rejected.
                if (string.IsNullOrEmpty(nquery.Get<string>("effectiveFilter", null)))
                    throw new BadRequestException(Resources.Errors.Alerting_EmptyFilterQuery);

                // A query may have only one rule for a given path: any existing rule causes a
                // ConflictException that names the query and the first rule found.
                var rules = await this.GetQueryRulesAsync(nquery.objectPath, path.ToString(true)).ConfigureAwait(false);
                if (rules != null && rules.Any())
                    throw new ConflictException(string.Format(Resources.Errors.Alerting_QueryAlreadyAssigned, nquery.name, rules.First().name));

                alertRule result = await this.rulesService.CreateRuleAsync(path, nquery).ConfigureAwait(false);
                request.SetResult(result);
                request.SetHandlerId(this.Id);
            }
            else if (request.Action == "queryAlertRule")
            {
                // Here savedQuery is read as a string id, not as an object; an empty id means the
                // default query for the type.
                var id = request.GetParameter<string>("savedQuery");

                IRequestPath? path = request.Path.RemoveLastSegment();
                if (!path.IsMultiTarget)
                    path = path.RemoveLastSegment();

                // The result stays null when no query or no matching rule is found, so the caller
                // gets an empty result rather than an error.
                alertRule? result = null;
                var query = await this.TryGetQueryAsync(path!.EntityType, id!).ConfigureAwait(false);
                if (query != null)
                {
                    var rules = await this.GetQueryRulesAsync(query.objectPath, path.ToString(true)).ConfigureAwait(false);
                    if (rules != null && rules.Any())
                    {
                        // Several rules for one query and path are tolerated with a warning, and
                        // the first one is returned.
                        if (rules.Count() > 1)
                            logger.Warn($"Query {query.objectName} has several alerting rules: {rules.Count()}");

                        result = rules.FirstOrDefault();
                    }
                }

                request.SetResult(result);
                request.SetHandlerId(this.Id);
            }
            else if (request.IsMatch("delete", alertRuleEntityType))
            {
                // Both flags are passed with the parent path of the action to DeleteRuleAsync.
                var deleteAlerts = request.GetParameter<bool>("deleteAlerts");
                var deleteQuery = request.GetParameter<bool>("deleteQuery");

                await this.rulesService.DeleteRuleAsync(request.Path.GetParentPath(), deleteAlerts, deleteQuery).ConfigureAwait(false);
                request.SetHandlerId(this.Id);
            }
            else if (request.IsMatch("testRule", alertRuleEntityType))
            {
                // realTimeCheck defaults to true; real-time testing needs a changeRecord, which is
                // loaded and passed as the changed object, while scheduled testing passes null.
                bool realTimeCheck = request.GetParameter<bool>("realTimeCheck", true);
                var changeRecord = request.GetParameter<softLink>("changeRecord");
                
                var execMode = realTimeCheck ? alertRuleType.realTime : alertRuleType.scheduled;
                GraphObject? changeObject = null;
                if (execMode == alertRuleType.realTime)
                {
                    if (changeRecord == null)
                        throw new BadRequestException();

                    changeObject = await this.requestService.GetAsync(changeRecord.objectPath).ConfigureAwait(false);
                }

                // The rule key is the last key in the path that belongs to the alert rule type.
                var id = request.Path.LastKeyByType(alertRuleEntityType);
                await this.alertingService.TestAsync(id, execMode, changeObject).ConfigureAwait(false);
                request.SetHandlerId(this.Id);
            }
            else if (request.IsMatch("runRule", riskRuleEntityType))
            {
                // runRule is refused with a conflict while the rule's recurring job is running;
                // the check is skipped only when the key reports itself empty.
                var ruleId = request.Path.LastKeyByType(alertRuleEntityType);
                if (ruleId?.IsEmpty() != true && this.jobMonitoring.IsRecurringJobRunning(ruleId))
                    throw new ConflictException(Resources.Errors.Alerting_RuleAlreadyRunning);

                // "All" (via Is) or "*" sets maxAlertCount to int.MaxValue, and a positive integer
                // is stored as the original string, so "25" stays "25"; "0", "-3" or other text
                // leave maxAlertCount unset.
                string? maxThreatCount = request.GetParameter<string>("maxThreatCount", null);
                var parameters = new ruleParameters();

                if (maxThreatCount != null)
                {
                    if (maxThreatCount.Is("All") || maxThreatCount == "*")
                    {
                        parameters.SetFullActionValue<detectThreatsActionConfig>(a => a.maxAlertCount, int.MaxValue);
                    }
                    else if (int.TryParse(maxThreatCount, out var count) && count > 0)
                    {
                        parameters.SetFullActionValue<detectThreatsActionConfig>(a => a.maxAlertCount, maxThreatCount);
                    }
                }

                // Every run started here sets updateCounters to true for the raise-threat-alert
                // action.
                parameters.SetFullActionValue<raiseThreatAlertActionConfig>(a => a.updateCounters, true);

                // The rule path without the action segment is passed to StartRuleAsync, and the
                // returned execution record becomes the action result.
                var path = request.Path.RemoveLastSegment().ToString(true);
                ruleExecutionRecord result = await this.jobServices.StartRuleAsync(path, null, false, parameters, null, true).ConfigureAwait(false);
                request.SetResult(result);
                request.SetHandlerId(this.Id);
            }
        }

        /// <summary>
        /// Executes the post-execute operation
        /// </summary>
        /// <param name="request">Request</param>
        /// <returns></returns>
        public override async Task PostExecuteAsync(ActionRequest request)
        {
            // Only the effectiveActionAnnotations response for an alert rule is changed; every
            // other request passes through untouched.
            if (request.IsMatch("effectiveActionAnnotations", alertRuleEntityType))
            {
                // If the result is not a sequence of effectiveAnnotation, there is nothing to
                // edit.
                var annotations = request.GetResponse().Result as IEnumerable<effectiveAnnotation>;
                if (annotations == null)
                    return;

                var ruleId = request.Path.LastKeyByType(alertRuleEntityType);

                IEnumerable<string>? replaceOperations;
                if (ruleId != null)
                {
                    // The rule's saved query is read through the parent path's savedQuery
                    // navigation, selecting only objectPath and objectName, and its reportingJobs
                    // links are then listed for the delete parameters.
                    var query = await this.requestService.TryGetAsync(GraphPath.Build(request.Path.GetParentPath().ToString(true), "savedQuery"), new[] { "objectPath", "objectName" }).ConfigureAwait(false);
                    if (query != null)
                    {
                        var links = await this.requestService.SearchAllAsync(GraphPath.Build(query.GetObjectPath(), "reportingJobs"), new[] { "objectPath", "objectName", "displayType" }).ConfigureAwait(false);

                        this.OverrideDeleteActionAnnotations(request, query, links, annotations);
                    }
                }

                // One operation is hidden: runRule while the rule's recurring job is running,
                // otherwise stop; with no rule key in the path, stop is hidden.
                replaceOperations = Enumerable.Empty<string>();
                if (ruleId != null)
                {
                    if (this.jobMonitoring.IsRecurringJobRunning(ruleId))
                    {
                        replaceOperations = replaceOperations.Append("cyverex.graph.runRule");
                    }
                    else
                    {
                        replaceOperations = replaceOperations.Append("cyverex.graph.stop");
                    }
                }
                else
                {
                    replaceOperations = replaceOperations.Append("cyverex.graph.stop");
                }

                if (replaceOperations != null && replaceOperations.Any())
                {
                    // Each listed operation's annotation is looked up and, where found, the
                    // operation is removed from it.
                    foreach (var op in replaceOperations)
                    {
                        var originAction = annotations.GetOperationAnnotation(op);
                        originAction?.Remove(op);
                    }
                }
            }
        }

        /// <summary>
        /// Executes the post-execute get operation
        /// </summary>
        /// <param name="request">Request</param>
        /// <returns></returns>
        public override Task PostGetAsync(GetObjectRequest request)
        {
            // Get requests need no post-processing here.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Gets query
        /// </summary>
        /// <param name="type">Stores query entity type</param>
        /// <param name="sourceQuery">Stores query</param>
        /// <returns>
        /// Returns task value of saved query
        /// </returns>
        private async Task<savedQuery> GetQueryAsync(IEdmEntityType type, GraphObject? sourceQuery)
        {
            // A missing or empty object path on the source query means the default query for the
            // type is used; if none exists, a warning is logged and NotFoundException is thrown.
            if (string.IsNullOrEmpty(sourceQuery?.GetObjectPath()))
            {
                var query = await this.FindDefaultQueryAsync(type).ConfigureAwait(false);
                if (query == null)
                {
                    logger.Warn("Default query wasn't found for type: " + type.FullName());
                    throw new NotFoundException();
                }

                return query;
            }

            // Otherwise the query is loaded by its object path with all properties ("*").
            return await this.requestService.GetAsync<savedQuery>(sourceQuery!.GetObjectPath()!, new[] { "*" }).ConfigureAwait(false);
        }

        /// <summary>
        /// Tries to get query
        /// </summary>
        /// <param name="type">Stores query entity type</param>
        /// <param name="queryId">Stores query identifier</param>
        /// <returns>
        /// Returns query or null when query wasn't found
        /// </returns>
        private Task<savedQuery?> TryGetQueryAsync(IEdmEntityType type, string queryId)
        {
            // An empty id falls back to the default query; otherwise the query is looked up by id
            // under the queries root and may come back null.
            if (string.IsNullOrEmpty(queryId))
                return this.FindDefaultQueryAsync(type);

            return this.requestService.TryGetAsync<savedQuery>(GraphPath.Build(GraphPath.Queries, queryId), new[] { "*" });
        }

        /// <summary>
        /// Finds default query
        /// </summary>
        /// <param name="type">Stores query entity type</param>
        /// <returns>
        /// Returns task value of default query or null when query wasn't found
        /// </returns>
        private async Task<savedQuery?> FindDefaultQueryAsync(IEdmEntityType type)
        {
            // traverse inheritance tree
            while (type != null)
            {
                // The filter selects queries marked default for the exact type name; if none
                // matches, the loop retries with the base type, so a default defined on a base
                // type serves derived types that lack their own.
                var filter = new FilterOption($"{"default"} eq true and {"targetType"} eq '{type.FullName()}'");
                savedQuery? result = await this.requestService.SearchFirstAsync<savedQuery>(GraphPath.Queries, new[] { "*" }, new[] { filter }).ConfigureAwait(false);
                if (result != null)
                    return result;

                type = type.BaseEntityType();
            }

            return null;
        }

        /// <summary>
        /// Gets query rules
        /// </summary>
        /// <param name="queryPath">Query path</param>
        /// <param name="entitySet">Entity set path</param>
        /// <returns>
        /// Returns alert rules
        /// </returns>
        private async Task<IEnumerable<alertRule>?> GetQueryRulesAsync(string? queryPath, string? entitySet)
        {
            // With no query path or no entity-set path, an empty sequence is returned instead of
            // searching, so callers see no rules.
            if (string.IsNullOrEmpty(queryPath) || string.IsNullOrEmpty(entitySet))
                return Enumerable.Empty<alertRule>();

            // Only rules under the query's alertRules whose path equals the entity-set path are
            // returned.
            var filter = new FilterOption($"{"path"} eq '{entitySet}'");
            return await this.requestService.SearchAllAsync<alertRule>(GraphPath.Build(queryPath, "alertRules"), null, new[] { filter }, ExecutionFlow.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Rewrites the deleteQuery parameter of the delete operation annotation: its display name
        /// shows the query name, and it defaults to deleting the query only when no reporting jobs
        /// link to that query.
        /// </summary>
        private void OverrideDeleteActionAnnotations(ActionRequest request, GraphObject? query, IEnumerable<GraphObject>? links, IEnumerable<effectiveAnnotation>? annotations)
        {
            if (annotations == null)
                return;

            var deleteAction = annotations.GetOperationAnnotation("cyverex.graph.delete");
            var deleteActionParameters = deleteAction?.Get<IEnumerable<GraphObject>?>(Schema.Contracts.Constants.ShortTerms.ActionParameters);
            if (deleteActionParameters != null && deleteActionParameters.Any())
            {
                // The parameter name is matched case-insensitively; if the delete annotation or
                // this parameter is absent, nothing changes.
                var deleteQueryParameter = deleteActionParameters.FirstOrDefault(a => a.GetName().Equals("deleteQuery", StringComparison.OrdinalIgnoreCase));
                if (deleteQueryParameter != null)
                {
                    deleteQueryParameter.Set("displayName", string.Format(Resources.Messages.Alerting_DeleteQuery, query.GetObjectName()), false);
                    // The boolean is written as lowercase text, for example two reporting-job
                    // links give "false" and none give "true".
                    deleteQueryParameter.Set("defaultValue", (links == null || !links.Any()).ToString().ToLower(), false);
                }
            }
        }
    }
}
