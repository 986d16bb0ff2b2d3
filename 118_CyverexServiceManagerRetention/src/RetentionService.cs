/*
 * Runs and validates retention rules for entity collections. PerformRetentionAsync reads a rule's
 * policy, may replace it with a time policy capped by a license limitation, and then dispatches to
 * time, count or per-group retention. Each of those builds an OData filter and hands query
 * preparation and execution to the database retention service. ValidateRuleAsync checks a rule
 * before it is accepted: required properties, a multi-target path in the cyverex.graph namespace,
 * per-policy values, sortable order and group properties, and the filter's length and parse.
 * Retention failures are logged and rethrown, while validation failures become BadRequestException
 * messages that use display names.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Licensing.Contracts.Services;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Retention.Contracts.Services;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Retention;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using EnsureThat;
using log4net;
using Microsoft.OData.Edm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Retention
{
    public class RetentionService : IRetentionService
    {
        /// <summary>
        /// Number of ids sent to each BatchDeleteAsync call in DeleteItemsAsync.
        /// </summary>
        private const int deletionChunkSize = 5000;
        private readonly ILog logger;
        private readonly ISchema schema;
        private readonly IDisplayTypes displayTypes;
        private readonly IRequestService requestService;
        private readonly IAnnotationHelper annotationHelper;
        private readonly IQueryFactory queryFactory;
        private readonly IDatabaseRetentionService databaseRetentionService;
        private readonly ILicenseCheck licenseCheck;
        /// <summary>
        /// Upper bound, in characters, on a rule's filter; ValidateSearchParametersAsync checks it
        /// before parsing.
        /// </summary>
        private const int maxFilterLength = 10240;

        /// <summary>
        /// Only stores the dependencies, with no null checks, so a missing service fails at first
        /// use.
        /// </summary>
        public RetentionService(ILog logger, ISchema schema, IQueryFactory queryFactory, IDisplayTypes displayTypes, IAnnotationHelper annotationHelper, Storage.Contracts.IDatabaseRetentionService databaseRetentionService, ILicenseCheck licenseCheck, IRequestService requestService)
        {
            this.schema = schema;
            this.logger = logger;
            this.requestService = requestService;
            this.annotationHelper = annotationHelper;
            this.queryFactory = queryFactory;
            this.displayTypes = displayTypes;
            this.databaseRetentionService = databaseRetentionService;
            this.licenseCheck = licenseCheck;
        }

        public async Task<RetentionResult> PerformRetentionAsync(retentionRule rule, CancellationToken cancellationToken)
        {
            logger.Info($"Processing retention rule {rule.name}");
            var policy = rule?.retentionPolicy;
            EnsureArg.IsNotNull(policy);
            EnsureArg.IsNotNull(rule.path);

            var license = await licenseCheck.CheckTypeAsync(queryFactory.CreatePath(rule.path)?.EntityType?.FullTypeName());
            // Takes the first license limitation whose name starts with "Retention", ignoring
            // case; other limitations are not looked at.
            var restrich = license?.Limitations?.FirstOrDefault(r => r.name?.StartsWith("Retention", StringComparison.OrdinalIgnoreCase) == true);

            // Only a RetentionDays limitation changes the policy; any other retention limitation
            // leaves the rule as configured.
            if (restrich?.name is not null && restrich.name.Is("RetentionDays"))
            {
                // An unparseable limitation value falls back to a 14-day cap.
                if (!int.TryParse(restrich.value, out var days))
                {
                    days = 14;
                }

                // Count and object policies are always replaced here, and time policies are
                // replaced only when they exceed the cap. For example, with a cap of 30, a 90-day
                // policy becomes 30 days, while a 7-day policy is kept.
                if (policy is not retentionPolicyByTime currentPolicy || currentPolicy.days > days)
                {
                    logger.Warn($"Overriding retention rule {rule.name} policy with {days} days");
                    var newPolicy = new retentionPolicyByTime() { days = days };
                    // The replacement keeps the original policy's orderProperty, or uses
                    // createdDateTime when the original has none.
                    newPolicy.orderProperty = policy.Get<string>("orderProperty") ?? "createdDateTime";
                    policy = newPolicy;
                }
            }

            if (policy is retentionPolicyByCount countPolicy)
            {
                return await PerformCountRetentionAsync(rule.path, rule.filter, countPolicy.objectCount, countPolicy.orderProperty, rule.action, cancellationToken);
            }
            else if (policy is retentionPolicyByTime timePolicy)
            {
                return await PerformTimeRetentionAsync(rule.path, rule.filter, TimeSpan.FromDays(timePolicy.days), timePolicy.orderProperty, rule.action, cancellationToken);
            }
            else if (policy is retentionPolicyByObject objectPolicy)
            {
                return await PerformObjectRetentionAsync(rule.path, rule.filter, objectPolicy.objectCount, objectPolicy.groupProperty, objectPolicy.orderProperty, rule.action, cancellationToken);
            }
            else
            {
                // A policy of any other type yields an empty result, so nothing is retained.
                return new RetentionResult();
            }
        }

        private async Task<RetentionResult> PerformTimeRetentionAsync(string path, string filter, TimeSpan period, string orderProperty, retentionAction action, CancellationToken cancellationToken)
        {
            try
            {
                // With a zero period the cutoff is the current time, so every matching item dated
                // before now is selected.
                if (period.Ticks == 0)
                {
                    logger.Warn("Deleting all " + path + " items");
                }

                logger.Info($"Starting retention. Period: {period} Path: {path} Filter: {filter}");
                // The cutoff is computed in UTC. For example, 14 days gives the current UTC time
                // minus 14 days.
                var dateFilter = DateTime.UtcNow - period;
                // The "O" round-trip format gives an ISO 8601 timestamp, producing a filter such
                // as "createdDateTime lt <timestamp>".
                var realFilter = orderProperty + " lt " + dateFilter.ToString("O");
                if (!string.IsNullOrEmpty(filter))
                {
                    // Parenthesising both parts keeps an "or" in the rule's filter from escaping
                    // the date condition.
                    realFilter = $"({realFilter}) and ({filter})";
                }

                // Items are selected by the date filter alone: a count of 0 and no order property
                // are passed.
                var query = await databaseRetentionService.PrepareQueryAsync(path, 0, realFilter, null, cancellationToken);
                query.Action = action;
                // Checked between prepare and execute so that a cancelled run does not start the
                // execution step.
                cancellationToken.ThrowIfCancellationRequested();
                return await databaseRetentionService.ExecuteQueryAsync(query, cancellationToken);
            }
            catch (Exception ex)
            {
                // Logged with path and filter for context, then rethrown so the caller still sees
                // the failure.
                logger.Warn("Failed to retain " + path + " Filter: " + filter, ex);
                throw;
            }
        }

        private async Task<RetentionResult> PerformCountRetentionAsync(string path, string filter, int objectCount, string orderProperty, retentionAction action, CancellationToken cancellationToken)
        {
            try
            {
                logger.Info($"Starting count retention. Count: {objectCount} Path: {path} Filter: {filter}");
                // The object count and order property go to the storage service, which decides how
                // they limit the selection.
                var query = await databaseRetentionService.PrepareQueryAsync(path, objectCount, filter, orderProperty, cancellationToken);
                query.Action = action;
                cancellationToken.ThrowIfCancellationRequested();
                return await databaseRetentionService.ExecuteQueryAsync(query, cancellationToken);
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to retain " + path + " Filter: " + filter, ex);
                throw;
            }
        }

        private async Task<RetentionResult> PerformObjectRetentionAsync(string path, string filter, int objectCount, string groupProperty, string orderProperty, retentionAction action, CancellationToken cancellationToken)
        {
            try
            {
                logger.Info($"Starting object retention. Count: {objectCount} Path: {path} Filter: {filter}");

                var result = new RetentionResult();
                // Fetches items with only the group property selected and an ApplyOption built
                // from it; each returned item is treated as one group value.
                var groups = await requestService.SearchAllAsync(path, new string[] { groupProperty }, new QueryOption[] { new ApplyOption(groupProperty) });
                foreach (var group in groups)
                {
                    // Single quotes inside the group value are doubled to escape them as an OData
                    // string literal. A null group value produces "eq null", which matches nulls.
                    var groupValue = group.Get(groupProperty);
                    var fullfilter = groupValue is null
                        ? $"{groupProperty} eq null"
                        : $"{groupProperty} eq '{groupValue.ToString()?.Replace("'", "''")}'";
                    if (!string.IsNullOrEmpty(filter))
                    {
                        fullfilter = $"({fullfilter}) and ({filter})";
                    }

                    // Count retention runs once per group, so objectCount applies within each
                    // group. For example, groups A and B with a count of 10 give two queries, each
                    // filtered by its own group value. Results are merged with Append.
                    result.Append(await PerformCountRetentionAsync(path, fullfilter, objectCount, orderProperty, action, cancellationToken));
                }

                // If there are no groups, the result is empty and no query is run.
                return result;
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to retain " + path + " Filter: " + filter, ex);
                throw;
            }
        }

        public async Task ValidateRuleAsync(retentionRule rule)
        {
            if (rule.retentionPolicy is null)
            {
                throw new BadRequestException(string.Format(Errors.Retention_RequiredPropertyMissing, GetPropertyName("retentionPolicy")));
            }

            if (string.IsNullOrEmpty(rule.path))
            {
                throw new BadRequestException(string.Format(Errors.Retention_RequiredPropertyMissing, GetPropertyName("path")));
            }

            IRequestPath path;

            try
            {
                // CreatePath may throw on a malformed path. The message is only logged, and the
                // caller gets a generic invalid-value error.
                path = queryFactory.CreatePath(rule.path);
            }
            catch (Exception ex)
            {
                logger.Warn("Retention: Path property is invaid. Error: " + ex.Message);
                throw new BadRequestException(string.Format(Errors.Retention_InvalidPropertyValue, GetPropertyName("path")));
            }

            // Retention needs a collection target. A path with no target, or a single-entity path is
            // rejected.
            if (path == null || path.TargetType == TargetType.None || !path.IsMultiTarget)
            {
                throw new BadRequestException(string.Format(Errors.Retention_InvalidPropertyValue, GetPropertyName("path")));
            }

            // Only entity types from the cyverex.graph namespace can have retention rules.
            if (path.EntityType.Namespace != "cyverex.graph")
            {
                throw new BadRequestException(string.Format(Errors.Retention_InvalidEntityType, displayTypes.GetDisplayType(path.EntityType.FullTypeName())));
            }

            // Both stay null unless one of the three known policy types matched below.
            string orderProperty = null;
            string groupProperty = null;

            if (rule.retentionPolicy is retentionPolicyByCount countPolicy)
            {
                // Zero is accepted; only negative counts are rejected.
                if (countPolicy.objectCount < 0)
                {
                    throw new BadRequestException(string.Format(Errors.Retention_InvalidPropertyValue, GetPropertyName("cyverex.graph.retentionPolicyByCount", nameof(countPolicy.objectCount))));
                }

                if (string.IsNullOrEmpty(countPolicy.orderProperty))
                {
                    throw new BadRequestException(string.Format(Errors.Retention_RequiredPropertyMissing, GetPropertyName("cyverex.graph.retentionPolicyByCount", nameof(countPolicy.orderProperty))));
                }

                orderProperty = countPolicy.orderProperty;
            }
            else if (rule.retentionPolicy is retentionPolicyByTime timePolicy)
            {
                // Zero days is accepted, and PerformTimeRetentionAsync then selects all items
                // older than now.
                if (timePolicy.days < 0)
                {
                    throw new BadRequestException(string.Format(Errors.Retention_InvalidPropertyValue, GetPropertyName("cyverex.graph.retentionPolicyByTime", nameof(timePolicy.days))));
                }

                if (string.IsNullOrEmpty(timePolicy.orderProperty))
                {
                    throw new BadRequestException(string.Format(Errors.Retention_RequiredPropertyMissing, GetPropertyName("cyverex.graph.retentionPolicyByTime", nameof(timePolicy.orderProperty))));
                }

                orderProperty = timePolicy.orderProperty;
            }
            else if (rule.retentionPolicy is retentionPolicyByObject objectPolicy)
            {
                if (objectPolicy.objectCount < 0)
                {
                    throw new BadRequestException(string.Format(Errors.Retention_InvalidPropertyValue, GetPropertyName("cyverex.graph.retentionPolicyByObject", nameof(objectPolicy.objectCount))));
                }

                if (string.IsNullOrEmpty(objectPolicy.orderProperty))
                {
                    throw new BadRequestException(string.Format(Errors.Retention_RequiredPropertyMissing, GetPropertyName("cyverex.graph.retentionPolicyByObject", nameof(objectPolicy.orderProperty))));
                }

                if (string.IsNullOrEmpty(objectPolicy.groupProperty))
                {
                    throw new BadRequestException(string.Format(Errors.Retention_RequiredPropertyMissing, GetPropertyName("cyverex.graph.retentionPolicyByObject", nameof(objectPolicy.groupProperty))));
                }

                orderProperty = objectPolicy.orderProperty;

                // The group property must exist on the entity type and be sortable, just like the
                // order property.
                ValidateTypeProperty(path, objectPolicy.groupProperty);
                if (!await IsSortingSupportedAsync(path, objectPolicy.groupProperty))
                {
                    throw new BadRequestException(string.Format(Errors.Retention_InvalidGroupProperty, objectPolicy.groupProperty));
                }

                groupProperty = objectPolicy.groupProperty;
            }

            // The order property collected from whichever policy matched must exist and support
            // ordering.
            await CheckSortingAsync(path, orderProperty);

            await ValidateSearchParametersAsync(rule.filter, rule.path, orderProperty, groupProperty);
        }

        public async Task<IEnumerable<retentionRule>> GetRulesAsync()
        {
            // Reads every stored rule and converts each item to retentionRule, materialising the
            // list with ToArray.
            return (await requestService.SearchAllAsync(GraphPath.RetentionRules)).Select(item => item.ToDerivedType<retentionRule>()).ToArray();
        }

        public async Task<IEnumerable<retentionRule>> GetRulesAsync(string path)
        {
            // Matches rules whose path equals the given path exactly; the value is escaped before
            // being placed in the OData string literal.
            return (await requestService.QueryAllAsync(GraphPath.RetentionRules, $"{nameof(retentionRule.path)} eq '{UriHelper.EscapeValue(path)}'")).Select(item => item.ToDerivedType<retentionRule>()).ToArray();
        }

        public Task CompactStorageAsync()
        {
            // Invokes the compactStorage action on root and returns its task without awaiting it.
            return requestService.ExecuteActionAsync("root/cyverex.graph.compactStorage");
        }

        private async Task<int> DeleteItemsAsync(string path, IEnumerable<string> ids, CancellationToken cancellationToken)
        {
            var deleted = 0;
            // Count() enumerates ids once here, and each chunk below enumerates it again from the
            // start via Skip.
            logger.Warn($"Deleting {ids.Count()} items. Path: {path}");
            int skip = 0;
            while (true)
            {
                // For example, 12000 ids give chunks of 5000, 5000 and 2000, and the next empty
                // chunk ends the loop.
                var chunk = ids.Skip(skip).Take(deletionChunkSize).ToArray();
                if (!chunk.Any())
                {
                    break;
                }

                // Cancellation is checked before each chunk, so chunks that were already deleted
                // stay deleted.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    await requestService.BatchDeleteAsync(path, chunk);
                    logger.Warn($"Retention: {chunk.Length} items has been deleted. Path:{path}");
                    deleted += chunk.Length;
                }
                catch (Exception ex)
                {
                    // A failed chunk is logged and not counted, and the loop moves on to the next
                    // chunk instead of stopping.
                    logger.Warn("Retention: failed to delete " + path + " items: " + ex.Message);
                }

                // Skip advances even after a failure, so a failing chunk is never retried.
                skip += chunk.Count();
            }

            // The result counts only ids in chunks whose batch delete succeeded.
            return deleted;
        }

        private async Task ValidateSearchParametersAsync(string filter, string path, string orderProperty, string groupProperty)
        {
            if (!string.IsNullOrEmpty(filter))
            {
                // Length is checked before parsing, so an overlong filter is rejected without
                // being parsed.
                if (filter.Length > maxFilterLength)
                {
                    throw new BadRequestException(string.Format(Errors.Retention_FilterTooLong, maxFilterLength));
                }

                IQueryFilter result;
                try
                {
                    // Parsing the filter against the rule's path makes the query factory reject
                    // syntax it cannot handle for that target.
                    result = queryFactory.CreateOptions(path, options: new QueryOption[] { new FilterOption(filter) }).Filter;
                }
                catch (Exception ex)
                {
                    logger.Warn("Retention: filter property is invalid. Error: " + ex.Message);
                    // The parser's message is only logged; the caller gets the generic
                    // invalid-value error naming the filter property.
                    throw new BadRequestException(string.Format(Errors.Retention_InvalidPropertyValue, GetPropertyName("filter")));
                }

                // Property names in the filter are checked against the target entity type while
                // the filter is parsed for the path.
            }
        }

        private void ValidateTypeProperty(IRequestPath path, string property)
        {
            // Looks up the property on the path's entity type and throws with both the property
            // and the type's display name if it is missing.
            var prop = schema.GetProperty(path.EntityType, property);
            if (prop == null)
            {
                throw new BadRequestException(string.Format(Errors.Retention_InvalidTypeProperty, property, displayTypes.GetDisplayType(path.EntityType.FullTypeName())));
            }
        }

        private async Task<bool> IsSortingSupportedAsync(IRequestPath path, string property)
        {
            // An unknown property is reported as not sortable rather than as an error;
            // CheckSortingAsync relies on ValidateTypeProperty for that.
            var foundProp = schema.GetProperty(path.EntityType, property);
            if (foundProp == null)
            {
                return false;
            }

            // Builds the effectiveAnnotations action path beneath the request path.
            var relativePath = GraphPath.Build(path.ToString(true), "cyverex.graph.effectiveAnnotations");

            // Any result that is not a sequence of effectiveAnnotation, null included, counts as
            // unsupported.
            if (await requestService.ExecuteActionAsync(relativePath, null, default(ExecutionFlow)) is not IEnumerable<effectiveAnnotation> annotations)
            {
                return false;
            }

            // The term is looked up under "FullTypeName/PropertyName", using the schema's property
            // name. Comparing with true makes a missing term count as unsupported.
            return annotations.GetPrimitiveTermValue<bool>(path.EntityType.FullTypeName() + "/" + foundProp.Name, ShortTerms.SearchOrderBySupported) == true;
        }

        private async Task CheckSortingAsync(IRequestPath path, string property)
        {
            // Existence is checked first so an unknown name gets the invalid-property error, not
            // the sort-property error that a false IsSortingSupportedAsync would give.
            ValidateTypeProperty(path, property);
            if (!await IsSortingSupportedAsync(path, property))
            {
                throw new BadRequestException(string.Format(Errors.Retention_InvalidSortProperty, property));
            }
        }

        private string GetPropertyName(string propName)
        {
            // Rule-level properties are named using the retentionRule type.
            return GetPropertyName("cyverex.graph.retentionRule", propName);
        }

        private string GetPropertyName(string objectType, string propName)
        {
            // Uses the annotated display name if there is one, and otherwise the beautified
            // property name.
            return annotationHelper.GetDisplayName(objectType, propName) ?? DisplayNameHelper.Beautify(propName);
        }
    }
}
