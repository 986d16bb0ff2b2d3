/*
 * Turns saved-query definitions into OData-style filter strings, checks those filters, and runs
 * saved queries through the request service. A query can carry four filter sources: an advanced
 * filter, an ANR search text, a structured expression tree, and common conditions matched against
 * per-type query annotations. Each source that is present becomes one fragment, and MergeFilters
 * joins the fragments with "and" after wrapping each one in parentheses. Validation has two
 * stages: the query factory reparses the filter to catch syntax errors, then a probe search sends
 * it to the back end. GetQueryResults combines the saved filter with the caller's options, expands
 * {token} placeholders in the target path from a script-prepared environment, and can pass each
 * result set through scripts.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using Cyverex.ServiceManager.Schema.Contracts.Models.Scripting;
using Cyverex.ServiceManager.Scripting.Contracts;
using log4net;
using Microsoft.OData.Edm;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Queries;

/// <summary>
/// All fields are assigned once in the constructor, so concurrent calls share only the injected
/// services and no per-query state.
/// </summary>
public class QueriesService : IQueriesService
{
    private readonly ILog logger;
    private readonly ISchema schema;
    private readonly IRequestService requestService;
    private readonly IQueryAnnotations queryAnnotations;
    private readonly IQueryFactory queryFactory;
    private readonly IAnnotationHelper annotationHelper;
    private readonly ISystemAccounts systemAccounts;

    private readonly IScriptingService _scriptingService;

    /// <summary>
    /// 10 * 1024 = 10240 characters. ValidateFilter reports anything longer as RequestUriTooLong
    /// without trying to parse it.
    /// </summary>
    private const int maxFilterLength = 10 * 1024;

    public QueriesService(
        ILog logger,
        ISchema schema,
        IAnnotationHelper annotationHelper,
        IQueryAnnotations queryAnnotations,
        IQueryFactory queryFactory,
        IRequestService requestService,
        ISystemAccounts systemAccounts,
        IScriptingService scriptingService)
    {
        this.logger = logger;
        this.schema = schema;
        this.queryFactory = queryFactory;
        this.requestService = requestService;
        this.annotationHelper = annotationHelper;
        this.queryAnnotations = queryAnnotations;
        this.systemAccounts = systemAccounts;
        this._scriptingService = scriptingService;
    }

    /// <summary>
    /// Builds the filter without throwing validation errors. When a target type is known, it also
    /// runs the filter through the query factory, so the returned value is the factory's escaped
    /// form. If that rebuild fails, the failure is only logged and the unrebuilt string is
    /// returned.
    /// </summary>
    public async Task<string> BuildFilterAsync(GraphObject query)
    {
        var result = await BuildFilterAsync(query, false);
        var targetType = query.Get<string>("targetType", null);
        if (!string.IsNullOrEmpty(result) && !string.IsNullOrEmpty(targetType))
        {
            // test rebuild - we need to catch invalid filters early
            try
            {
                // RebuildFilter returns its input unchanged when the type has no exact entity
                // path, so in that case this step leaves the result as it was.
                result = RebuildFilter(result, targetType);
            }
            catch (Exception ex)
            {
                logger.Warn($"Query filter check failed: '{result}'", ex);
            }
        }

        return result;
    }

    /// <summary>
    /// Checks the advanced filter first so that a fault in it is reported against that field. It
    /// then builds the full filter in validate mode, which also checks condition names and each
    /// property fragment. After that come a syntax check and a probe search. Every failure surfaces
    /// as a BadRequestException.
    /// </summary>
    public async Task ValidateQueryAsync(GraphObject query)
    {
        var targetType = query.Get<string>("targetType", null);

        var advancedFilter = query.Get<string>("advancedFilter", null);
        if (!string.IsNullOrEmpty(advancedFilter))
        {
            await ValidateAdvancedFilterAsync(advancedFilter, targetType);
        }

        var filter = await BuildFilterAsync(query, true);

        var ex = ValidateFilter(filter, targetType);

        // The parser's message is formatted into the error text. The probe-search failure below
        // carries no detail.
        ThrowIfValidation(ex != null, Errors.Queries_ValidationFailedReason, ex?.Message);

        ex = await SearchFilterAsync(filter, targetType);

        ThrowIfValidation(ex != null, Errors.Queries_ValidationFailed);
    }

    /// <summary>
    /// An empty filter passes without any check. Otherwise the same syntax-then-probe sequence
    /// runs, using the advanced-filter error messages.
    /// </summary>
    public async Task ValidateAdvancedFilterAsync(string filter, string targetType)
    {
        if (string.IsNullOrEmpty(filter))
        {
            return;
        }

        var ex = ValidateFilter(filter, targetType);

        ThrowIfValidation(ex != null, Errors.Queries_IncorrectAdvancedFilterSyntax,
            ex?.Message);

        ex = await SearchFilterAsync(filter, targetType);

        ThrowIfValidation(ex != null, Errors.Queries_IncorrectAdvancedFilter);
    }

    /// <summary>
    /// Fragments are collected in a fixed order: advanced filter, ANR, expression, then annotation
    /// conditions. For example, advanced "a eq 1" plus ANR "startsWith(name, 'x')" gives "(a eq 1)
    /// and (startsWith(name, 'x'))". With no sources at all the result is the empty string.
    /// </summary>
    private async Task<string> BuildFilterAsync(GraphObject query, bool validate)
    {
        var filters = new List<string>();
        var targetType = query.Get<string>("targetType", null);

        var advancedFilter = query.Get<string>("advancedFilter", null);
        if (!string.IsNullOrEmpty(advancedFilter))
        {
            filters.Add(advancedFilter);
        }

        var anrFilter = query.Get<string>("anrFilter", null);
        if (!string.IsNullOrEmpty(anrFilter))
        {
            filters.Add(BuildAnrFilter(anrFilter, targetType));
        }

        var expression = query.Get<queryExpression>("expression", null);
        if (expression != null)
        {
            var filter = BuildExpression(targetType, expression);
            filters.Add(filter);
        }

        var annFilter = await BuildAnnotationFilterAsync(query, validate);
        if (annFilter != null)
        {
            filters.Add(annFilter);
        }

        return MergeFilters(filters, "and");
    }

    /// <summary>
    /// Returns null when there are no common conditions. When validate is true, condition names are
    /// checked before the missing-annotation case is handled. Because of that order, unknown
    /// conditions throw in validate mode but are only logged and dropped otherwise.
    /// </summary>
    private async Task<string> BuildAnnotationFilterAsync(GraphObject query, bool validate)
    {
        var conditions = query.Get("commonConditions") as GraphObject;
        if (conditions == null || conditions.IsEmpty())
        {
            return null;
        }

        var targetType = query.Get<string>("targetType", null);

        var annotations = await queryAnnotations.GetTypeAnnotationsAsync(targetType);

        // Null annotations while the annotation store is ready mean the type simply has none. Only
        // the not-ready state is treated as an outage.
        if (annotations == null && !queryAnnotations.IsReady())
        {
            throw new UnavailableException(Errors.Queries_SchemaNotReady);
        }

        if (validate)
        {
            ValidateConditions(conditions, annotations);
        }

        if (annotations == null)
        {
            logger.Warn("Query annotations are not defined for type " + targetType);
            return null;
        }

        var filters = new List<string>();

        // For history records, initiator-related conditions are taken out of the generic loop and
        // built together. This lets them mix "or" alternatives with "and" restrictions.
        if (string.Equals(targetType, "cyverex.graph.historyRecord", StringComparison.OrdinalIgnoreCase))
        {
            var initiatorAnnotations = annotations.Where(ann => IsInitiatorAnnotation(ann));

            if (initiatorAnnotations.Any())
            {
                // initiatorAnnotations still enumerates the original sequence, because its Where
                // was bound to that sequence before the variable was reassigned.
                annotations = annotations.Except(initiatorAnnotations).ToArray();

                var filter = await BuildInitiatorCustomFilterAsync(conditions, initiatorAnnotations, validate);
                if (filter != null)
                {
                    filters.Add(filter);
                }
            }
        }

        // Only annotations whose name appears in the conditions contribute. A time-interval object
        // that produces no interval filter (possible when validate is off) falls through to the
        // generic filter.
        foreach (var annotation in annotations)
        {
            var value = conditions.Get(annotation.Name);
            if (value == null)
            {
                continue;
            }

            // AppliesTo, when set, names the property the filter targets in place of the
            // annotation name.
            var annotationPath = annotation.AppliesTo ?? annotation.Name;

            if (IsTimeIntervalFilter(value))
            {
                var timeFilter = BuildIntervalFilter(value, annotationPath, validate);
                if (timeFilter != null)
                {
                    filters.Add(timeFilter);
                    continue;
                }
            }

            var filter = BuildGenericFilter(targetType, value, annotation, validate);
            if (!string.IsNullOrEmpty(filter))
            {
                filters.Add(filter);
            }
        }

        return MergeFilters(filters, "and");
    }

    /// <summary>
    /// Chooses a builder from the shape of the value. A single graph object or a collection of them
    /// goes to BuildSelected, and anything else is treated as plain values. In validate mode each
    /// fragment is reparsed on its own, and a failure names the property by its display name or by
    /// a name derived from its identifier.
    /// </summary>
    private string BuildGenericFilter(
        string targetType,
        object value,
        QueryPropAnnotation annotation,
        bool validate)
    {
        string filter;
        if (value is GraphObject graphObject)
        {
            filter = BuildSelected(new[] { graphObject },
                annotation);
        }
        else if (value is IEnumerable<GraphObject> graphObjects)
        {
            filter = BuildSelected(graphObjects,
                annotation);
        }
        else
        {
            filter = BuildValueFilter(value, annotation);
        }

        if ((filter != null) && validate)
        {
            ValidatePropFilter(filter, targetType, annotation.DisplayName ?? GetPropertyName(targetType, annotation.Name));
        }

        return filter;
    }

    /// <summary>
    /// A list gives one string per item, and a scalar is split on ';'. For example, "x;y" on a
    /// string property "name" with the defaults (equals, and) becomes "name eq 'x' and name eq
    /// 'y'".
    /// </summary>
    private string BuildValueFilter(
        object value,
        QueryPropAnnotation annotation)
    {
        IEnumerable<string> values = null;

        if (value is IList)
        {
            values = (value as IList).OfType<object>().Select(item => item.ToString());
        }
        else
        {
            values = value.ToString().Split(";");
        }

        return ProcessPropExpression(annotation.Name, annotation.TargetType, annotation.CompareOperator ?? comparisonOperator.equals,
            annotation.LogicalOperator ?? logicalOperator.and, values);
    }

    /// <summary>
    /// True only for graph objects whose declared type is queryInterval or, according to the
    /// schema, derives from it.
    /// </summary>
    private bool IsTimeIntervalFilter(object value)
    {
        var graphObj = value as GraphObject;
        if (graphObj == null)
        {
            return false;
        }

        var objectType = graphObj.GetObjectType();
        return objectType != null && schema.IsDerivedOrSameType(TypeNames.GetCyverexFullName("queryInterval"), objectType);
    }

    /// <summary>
    /// The target property, AppliesTo or else Name, must exist on the annotation's target type;
    /// otherwise NotSupportedException is thrown. Select fields form the outer loop and items the
    /// inner loop. Each non-null field value is split on ';' into one expression, and all
    /// expressions are merged with the annotation's logical operator. Example: no Select list, two
    /// items with Name values "a" and "b", on a string property with defaults gives "(p eq 'a') and
    /// (p eq 'b')".
    /// </summary>
    private string BuildSelected(
        IEnumerable<GraphObject> items,
        QueryPropAnnotation annotation)
    {
        var propertyName = annotation.AppliesTo ?? annotation.Name;
        var entityType = schema.GetStructuredType(annotation.TargetType);
        var property = schema.GetProperty(entityType, propertyName);
        if (property == null)
        {
            logger.Warn($"Property {propertyName} was not found. Annotation type:{annotation.TargetType}");
            throw new NotSupportedException();
        }

        // Without a Select list, each item is read by the annotation's own name.
        var selects = annotation.Select ?? new[] { annotation.Name };
        var filters = new List<string>();

        foreach (var select in selects)
        {
            foreach (var item in items)
            {
                var value = item.Get(select)?.ToString();
                if (value != null)
                {
                    var values = value?.Split(";");
                    filters.Add(ProcessPropExpression(propertyName, annotation.TargetType, annotation.CompareOperator ?? comparisonOperator.equals,
                        annotation.LogicalOperator ?? logicalOperator.and, values));
                }
            }
        }

        return MergeFilters(filters, $"{annotation.LogicalOperator ?? logicalOperator.and}");
    }

    /// <summary>
    /// Matches the initiator name property, by AppliesTo or Name, and the two flag conditions, all
    /// compared case-insensitively.
    /// </summary>
    private static bool IsInitiatorAnnotation(QueryPropAnnotation annotation)
    {
        return string.Equals(annotation.AppliesTo ?? annotation.Name, "initiatorName", StringComparison.OrdinalIgnoreCase)
            || string.Equals(annotation.Name, "showEmptyInitiators", StringComparison.OrdinalIgnoreCase)
            || string.Equals(annotation.Name, "excludeServiceAccounts", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sorts initiator conditions into two lists: alternatives, any of which may match, and
    /// restrictions, all of which must hold. The result is "(alternatives) and (restrictions)", or
    /// whichever list is non-empty on its own, or null when both are empty.
    /// </summary>
    private async Task<string> BuildInitiatorCustomFilterAsync(GraphObject conditions, IEnumerable<QueryPropAnnotation> annotations, bool validate)
    {
        var filterPartsOr = new List<string>();
        var filterPartsAnd = new List<string>();

        foreach (var annotation in annotations)
        {
            var value = conditions.Get(annotation.Name);
            if (value == null)
            {
                continue;
            }

            var annotationPath = annotation.AppliesTo ?? annotation.Name;

            // A true flag adds an alternative that admits a null or empty initiator. Any other
            // value, including a non-bool, adds a restriction that requires a non-empty initiator.
            if (string.Equals(annotation.Name, "showEmptyInitiators", StringComparison.OrdinalIgnoreCase))
            {
                if (value is bool showEmptyInitiators && showEmptyInitiators)
                {
                    filterPartsOr.Add(annotation.AppliesTo + " eq null or " + annotationPath + " eq ''");
                }
                else
                {
                    filterPartsAnd.Add(annotationPath + " ne null and " + annotationPath + " ne ''");
                }
            }
            else if (string.Equals(annotation.Name, "excludeServiceAccounts", StringComparison.OrdinalIgnoreCase))
            {
                // With two accounts a1 and a2 this produces "(initiatorId ne 'a1') and
                // (initiatorId ne 'a2') or initiatorId eq null". With one account it produces
                // "initiatorId ne 'a1' or initiatorId eq null". No restriction is added when no
                // accounts are returned.
                if (((value is bool exclude) && exclude))
                {
                    var accounts = await systemAccounts.GetAccountsAsync();
                    if (accounts != null && accounts.Any())
                    {
                        var filterExpr = MergeFilters(accounts.Select(a => "initiatorId ne '" + a.Id + "'"), "and");

                        filterPartsAnd.Add(filterExpr + " or initiatorId eq null");
                    }
                }
            }
            else
            {
                // Selected names can include two marker strings. Each marker is removed and turned
                // into its own clause before the remaining names reach the generic filter.
                if (value is IEnumerable<string>)
                {
                    var selectedValues = value as IEnumerable<string>;

                    if (selectedValues.Contains(Messages.Query_ExcludeServiceAccount))
                    {
                        var systemAccountResults = await systemAccounts.GetAccountsAsync();
                        if (systemAccountResults != null && systemAccountResults.Any())
                        {
                            var excludeSystemExpr = MergeFilters(systemAccountResults.Select(a => "initiatorId ne '" + a.Id + "'"), "and");
                            // This copy of the exclusion clause is wrapped in parentheses at once,
                            // so its top-level "or" stays grouped.
                            filterPartsAnd.Add($"({excludeSystemExpr} or initiatorId eq null)");
                        }

                        selectedValues = selectedValues.Where(a => !a.Equals(Messages.Query_ExcludeServiceAccount));
                    }
                    if (selectedValues.Contains(Messages.Query_EmptyInitiator))
                    {
                        filterPartsOr.Add("(initiatorName eq null or initiatorName eq '')");

                        selectedValues = selectedValues.Where(a => !a.Equals(Messages.Query_EmptyInitiator));
                    }
                    // If only markers were selected, the empty array produces an empty filter
                    // string, which is not added below.
                    value = selectedValues.ToArray();
                }

                // The history-record type is passed explicitly, so property lookup in validation
                // and display names resolve against that type.
                var filter = BuildGenericFilter("cyverex.graph.historyRecord",
                            value,
                            annotation,
                            validate);
                if (!string.IsNullOrEmpty(filter))
                {
                    filterPartsOr.Add(filter);
                }
            }
        }

        string mergedFilter = string.Empty;
        if (filterPartsOr.Any())
        {
            mergedFilter = MergeFilters(filterPartsOr, "or");
        }
        if (filterPartsAnd.Any())
        {
            var partsAndExpression = MergeFilters(filterPartsAnd, "and");
            if (!string.IsNullOrEmpty(mergedFilter))
            {
                mergedFilter = "(" + mergedFilter + ") and (" + partsAndExpression + ")";
            }
            else
            {
                mergedFilter = partsAndExpression;
            }
        }

        return string.IsNullOrEmpty(mergedFilter) ? null : mergedFilter;

    }

    /// <summary>
    /// Collects the properties flagged for ANR search, keeps the last segment of each annotation
    /// target, removes duplicates, and marks which ones are collections. A name the schema does not
    /// know counts as non-collection. Returns null when nothing is flagged.
    /// </summary>
    private string BuildAnrFilter(string anrFilter, string type)
    {
        var entityType = schema.GetStructuredType(type);

        var propsAndType = annotationHelper.GetPropertiesAnnotations(type, ShortTerms.ANRSet)
                        .Where(a => a.Get<bool?>(ShortTerms.ANRSet, null) == true)
                        .Select(a => a.target.Split("/").LastOrDefault())
                        .Distinct()
                        .Where(p => p != null)
                        .Select(p =>
                        {
                            var prop = schema.GetProperty(entityType, p);
                            return (p, isCollection: prop != null && prop.Type.Definition.TypeKind == EdmTypeKind.Collection);
                        })
                        .Where(a => a.p != null)
                        .ToArray();
        if (!propsAndType.Any())
        {
            return null;
        }

        var containsSupported = annotationHelper.GetBooleanAnnotation(type, ShortTerms.SearchContainsSupported);
        // Uses contains when the type is annotated as supporting it, and startsWith otherwise.
        var function = containsSupported == true ? "contains" : "startsWith";

        // The search text is escaped once here and then reused in every clause.
        anrFilter = UriHelper.EscapeValue(anrFilter);

        // Example with startsWith, properties name and emails (a collection), and text jo:
        // "(startsWith(name, 'jo')) or (emails/any(i:startsWith(i, 'jo')))".
        return MergeFilters(propsAndType
                .Select(p => p.isCollection            
                ? $"{p.p}/any(i:{function}(i, '{anrFilter}'))"
                : $"{function}({p.p}, '{anrFilter}')"), "or");
    }

    /// <summary>
    /// Maps an interval object to a UTC start time, plus an end time for the custom interval, and
    /// emits "path ge start[ and path le end]" with times in round-trip "O" format. A missing type
    /// or start throws only when validate is true and otherwise yields null. A non-positive day
    /// count, or a start later than the end, always throws.
    /// </summary>
    private static string BuildIntervalFilter(object value, string appliesTo, bool validate)
    {
        var graphObj = value as GraphObject;
        if (graphObj == null)
        {
            return null;
        }

        var objectType = graphObj.GetObjectType();
        if (objectType == null)
        {
            ThrowIfValidation(validate, Errors.Queries_UndefinedTimeIntervalType);
            return null;
        }

        DateTime? dtFrom = null;
        DateTime? dtTo = null;

        if (objectType == TypeNames.GetCyverexFullName("lastHourInterval"))
        {
            dtFrom = DateTime.UtcNow.Subtract(TimeSpan.FromHours(1));
        }
        else if (objectType == TypeNames.GetCyverexFullName("lastDayInterval"))
        {
            dtFrom = DateTime.UtcNow.Subtract(TimeSpan.FromHours(24));
        }
        else if (objectType == TypeNames.GetCyverexFullName("lastWeekInterval"))
        {
            dtFrom = DateTime.UtcNow.Subtract(TimeSpan.FromDays(7));
        }
        else if (objectType == TypeNames.GetCyverexFullName("lastMonthInterval"))
        {
            // A "month" is a fixed 31 days, not a calendar month.
            dtFrom = DateTime.UtcNow.Subtract(TimeSpan.FromDays(31));
        }
        else if (objectType == TypeNames.GetCyverexFullName("lastDaysInterval"))
        {
            // The number defaults to 0 when absent, so a missing count is rejected the same way as
            // zero.
            var days = graphObj.Get("number", 0);
            if (days <= 0)
            {
                throw new BadRequestException(Errors.Queries_InvalidTimeInterval);
            }

            dtFrom = DateTime.UtcNow.Subtract(TimeSpan.FromDays(days));
        }
        else if (objectType == TypeNames.GetCyverexFullName("customInterval"))
        {
            dtFrom = graphObj.Get<DateTime?>("startDateTime", null);
            dtTo = graphObj.Get<DateTime?>("endDateTime", null);

            // Custom times without a kind are taken as UTC, so "O" formatting adds a UTC
            // designator and no local offset.
            if (dtFrom.HasValue && dtFrom.Value.Kind == DateTimeKind.Unspecified)
            {
                dtFrom = DateTime.SpecifyKind(dtFrom.Value, DateTimeKind.Utc);
            }
            if (dtTo.HasValue && dtTo.Value.Kind == DateTimeKind.Unspecified)
            {
                dtTo = DateTime.SpecifyKind(dtTo.Value, DateTimeKind.Utc);
            }
        }

        if (!dtFrom.HasValue)
        {
            ThrowIfValidation(validate, Errors.Queries_StartDateTimeMissing);
            return null;
        }

        var filter = $"{appliesTo} ge {dtFrom.Value:O}";

        if (dtTo.HasValue)
        {
            // This check uses its own condition and does not depend on validate, so a reversed
            // range fails in both modes.
            ThrowIfValidation(dtFrom > dtTo, Errors.Queries_StartDateGreaterEndDate);

            filter = $"{filter} and {appliesTo} le {dtTo.Value:O}";
        }

        return filter;
    }

    /// <summary>
    /// Handles leaf property expressions and logical nodes. Any other expression type gives an
    /// empty string, which MergeFilters later drops.
    /// </summary>
    private string BuildExpression(
        string targetType,
        queryExpression expression)
    {
        var result = string.Empty;

        if (expression is propertyExpression)
        {
            result = ProcessPropExpression(targetType, expression as propertyExpression);
        }
        else if (expression is logicalExpression)
        {
            result = ProcessLogicalExpression(targetType, expression as logicalExpression);
        }

        return result;
    }

    /// <summary>
    /// The operator's enum name becomes the join word, and each operand is built recursively and
    /// wrapped in parentheses. A node with a single operand is returned unwrapped.
    /// </summary>
    private string ProcessLogicalExpression(
        string targetType,
        logicalExpression expression)
    {
        var op = expression.@operator.ToString();

        return MergeFilters(expression.operands
            .Select(item => BuildExpression(targetType, item)),
            op);
    }

    /// <summary>
    /// The value string is split on ';', the comparison defaults to equals, and multiple values are
    /// always joined with "and".
    /// </summary>
    private string ProcessPropExpression(
        string targetType,
        propertyExpression expression)
    {
        var values = expression.Get<string>("value")?.Split(";");
        var op = expression.Get("operator", comparisonOperator.equals);

        return ProcessPropExpression(expression.property, targetType, op, logicalOperator.and, values);
    }

    /// <summary>
    /// Resolves each "/"-separated path segment against the schema. When the path has several
    /// segments and the first contains a dot, that first segment is taken as a type name that
    /// replaces targetType. Each segment has its modified-postfix stripped before lookup, and
    /// lookup falls back to the type hierarchy. A segment that still cannot be found is logged and
    /// causes NotSupportedException.
    /// </summary>
    private string ProcessPropExpression(
        string propertyName,
        string targetType,
        comparisonOperator op,
        logicalOperator mergOp,
        IEnumerable<string> values)
    {
        var propPath = propertyName.Split("/");

        if ((propPath.Length > 1) && propPath.First().Contains("."))
        {
            targetType = propPath.First();
            propPath = propPath.Skip(1).ToArray();
        }

        var entityType = schema.GetStructuredType(targetType);

        var descriptors = new List<PropertyDescriptor>();

        foreach (var name in propPath)
        {
            var fixedName = HistoryRecordProps.RemoveModifiedPostfix(name);

            var prop = schema.GetProperty(entityType, fixedName);

            // search for property in parent types
            if (prop == null)
            {
                prop = schema.GetTypeHierarchy(entityType, true)
                    .Select(item => schema.GetProperty(item, fixedName))
                    .FirstOrDefault(item => item != null);
            }

            if (prop == null)
            {
                logger.Warn($"Property {name} was not found. Path:{propertyName}");
                throw new NotSupportedException();
            }

            // The descriptor keeps the original segment name, postfix included, because that name
            // is what appears in the emitted path.
            descriptors.Add(new PropertyDescriptor(prop, name));

            // Continues from the property's element type, so a collection segment leads into the
            // properties of its items.
            entityType = prop.Type.Definition.AsElementType() as IEdmStructuredType;
        }

        // The lambda variable for any() starts at 'z' and drops one letter for each nested
        // collection.
        var result = BuildPropExpression(descriptors, null, 'z', values, op, mergOp);
        // Because && binds tighter than ||, noContains always gets the prefix even when the
        // result is null, producing "not ". notPresent on a collection becomes "not x/any()".
        if ((result != null) && (op == comparisonOperator.notPresent) && descriptors.Last().IsCollection ||
            (op == comparisonOperator.noContains))
        {
            result = "not " + result;
        }

        return result;
    }

    /// <summary>
    /// Walks the descriptors recursively. A non-collection segment extends the path with "/". A
    /// collection segment opens "path/any(v:...)" and builds the remaining segments relative to v,
    /// using the next lower letter for deeper levels. Example: groups (a collection) then name,
    /// values ["a"], equals gives "groups/any(z:z/name eq 'a')". A final collection with no values
    /// and no presence operator gives null.
    /// </summary>
    private string BuildPropExpression(
        IEnumerable<PropertyDescriptor> descriptors,
        string propPath,
        char iterator,
        IEnumerable<string> values,
        comparisonOperator op, logicalOperator mergOp)
    {
        var pd = descriptors.First();
        string result = null;

        if (descriptors.Count() == 1)
        {
            if (pd.IsCollection)
            {
                propPath = propPath == null ? pd.Name : string.Join("/", propPath, pd.Name);

                if ((op == comparisonOperator.present) ||
                    (op == comparisonOperator.notPresent))
                {
                    // For a collection, presence means "has any element". The caller adds "not "
                    // for notPresent.
                    result = propPath + "/any()";
                }
                else if (values.Any())
                {
                    var tmp = BuildOperatorExpression(op, pd.Type, iterator.ToString(), values, mergOp);
                    result = $"{propPath}/any({iterator}:{tmp})";
                }
            }
            else
            {
                propPath = propPath == null ? pd.Name : string.Join("/", propPath, pd.Name);

                result = BuildOperatorExpression(op, pd.Type, propPath, values, mergOp);
            }
        }
        else if (pd.IsCollection)
        {
            var tmp = BuildPropExpression(descriptors.Skip(1), iterator.ToString(), (char)(iterator - 1), values, op, mergOp);

            propPath = propPath == null ? pd.Name : string.Join("/", propPath, pd.Name);

            result = $"{propPath}/any({iterator}:{tmp})";
        }
        else
        {
            propPath = propPath == null ? pd.Name : string.Join("/", propPath, pd.Name);

            result = BuildPropExpression(descriptors.Skip(1), propPath, iterator, values, op, mergOp);
        }

        return result;
    }

    /// <summary>
    /// Splits a ';'-separated value string into items and delegates to the list overload.
    /// </summary>
    private static string BuildOperatorExpression(comparisonOperator @operator, IEdmType propType, string name, string value, logicalOperator mergeOp)
    {
        var values = value?.Split(";");

        return BuildOperatorExpression(@operator, propType, name, values, mergeOp);
    }

    /// <summary>
    /// Builds one comparison per value and joins them with the merge word surrounded by spaces,
    /// without parentheses. Example: greaterThan, values ["1","5"], merge word or, on an Int32
    /// count gives "count gt 1 or count gt 5". The present and notPresent operators ignore the
    /// values.
    /// </summary>
    private static string BuildOperatorExpression(comparisonOperator compareOp, IEdmType propType, string name, IEnumerable<string> values, logicalOperator mergeOp)
    {
        var op = $" {mergeOp} ";

        switch (compareOp)
        {
            case comparisonOperator.equals:
                return string.Join(op, values.Select(item => name + " eq " + BuildOperandValue(propType, item)));

            case comparisonOperator.notEquals:
                return string.Join(op, values.Select(item => name + " ne " + BuildOperandValue(propType, item)));

            case comparisonOperator.contains:
            // noContains builds the same contains test, and the negation is added by the caller.
            case comparisonOperator.noContains:
                return string.Join(op, values.Select(item => $"contains({name}, {BuildOperandValue(propType, item)})"));

            case comparisonOperator.startsWith:
                return string.Join(op, values.Select(item => $"startsWith({name}, {BuildOperandValue(propType, item)})"));

            case comparisonOperator.present:
                return name + " ne null";

            case comparisonOperator.notPresent:
                return name + " eq null";

            case comparisonOperator.greaterThan:
                return string.Join(op, values.Select(item => name + " gt " + BuildOperandValue(propType, item)));

            case comparisonOperator.greaterThanOrEqual:
                return string.Join(op, values.Select(item => name + " ge " + BuildOperandValue(propType, item)));

            case comparisonOperator.lessThan:
                return string.Join(op, values.Select(item => name + " lt " + BuildOperandValue(propType, item)));

            case comparisonOperator.lessThanOrEqual:
                return string.Join(op, values.Select(item => name + " le " + BuildOperandValue(propType, item)));

            default:
                throw new NotSupportedException();
        }
    }

    private void ValidateConditions(
        GraphObject conditions,
        IEnumerable<QueryPropAnnotation> annotations)
    {
        if (conditions == null || conditions.IsEmpty())
        {
            return;
        }

        if (annotations == null || !annotations.Any())
        {
            throw new BadRequestException(Errors.Queries_CannotBuildQuery);
        }

        var notFound = conditions.Properties.Keys
            .Where(p => !p.EndsWith("@odata.type") && !annotations.Any(a => a.Name.Equals(p, StringComparison.OrdinalIgnoreCase)));

        if (notFound.Any())
        {
            logger.Warn($"No query annotation for properties {string.Join(", ", notFound)}");
            throw new BadRequestException(Errors.Queries_CannotBuildQuery);
        }
    }

    /// <summary>
    /// The message is a format string, so args fill its placeholders through string.Format before
    /// the exception is thrown.
    /// </summary>
    private static void ThrowIfValidation(bool condition, string message, params object[] args)
    {
        if (condition)
        {
            ThrowValidation(message, args);
        }
    }

    private static void ThrowValidation(string message, params object[] args)
    {
        throw new BadRequestException(string.Format(message, args));
    }

    /// <summary>
    /// True for primitive and enum types.
    /// </summary>
    private static bool IsSimpleValue(IEdmType propType)
    {
        return (propType.TypeKind == EdmTypeKind.Primitive) || (propType.TypeKind == EdmTypeKind.Enum);
    }

    /// <summary>
    /// Formats one literal according to its EDM kind. Enums are handled as strings. Strings are
    /// escaped and single-quoted, binary values get the binary'' prefix, and numeric, temporal,
    /// Boolean and Guid values are inserted as given, so Int32 "5" stays 5 and String "x" becomes
    /// 'x'. Spatial, stream and non-primitive types throw NotSupportedException.
    /// </summary>
    private static string BuildOperandValue(IEdmType propType, string value)
    {
        EdmPrimitiveTypeKind kind = EdmPrimitiveTypeKind.None;
        var primType = propType as IEdmPrimitiveType;
        if (primType != null)
        {
            kind = primType.PrimitiveKind;
        }
        else if (propType is IEdmEnumType)
        {
            kind = EdmPrimitiveTypeKind.String;
        }

        switch (kind)
        {
            case EdmPrimitiveTypeKind.Binary:
                return "binary'" + value + "'";

            case EdmPrimitiveTypeKind.String:
                return "'" + UriHelper.EscapeValue(value) + "'";

            case EdmPrimitiveTypeKind.SByte:
            case EdmPrimitiveTypeKind.Byte:
            case EdmPrimitiveTypeKind.Int16:
            case EdmPrimitiveTypeKind.Int32:
            case EdmPrimitiveTypeKind.Int64:
            case EdmPrimitiveTypeKind.Double:
            case EdmPrimitiveTypeKind.Decimal:
            case EdmPrimitiveTypeKind.Single:
            case EdmPrimitiveTypeKind.Date:
            case EdmPrimitiveTypeKind.DateTimeOffset:
            case EdmPrimitiveTypeKind.TimeOfDay:
            case EdmPrimitiveTypeKind.Boolean:
            case EdmPrimitiveTypeKind.Duration:
            case EdmPrimitiveTypeKind.Guid:
                return value;

            case EdmPrimitiveTypeKind.None:
            case EdmPrimitiveTypeKind.Stream:
            case EdmPrimitiveTypeKind.Geography:
            case EdmPrimitiveTypeKind.GeographyPoint:
            case EdmPrimitiveTypeKind.GeographyLineString:
            case EdmPrimitiveTypeKind.GeographyPolygon:
            case EdmPrimitiveTypeKind.GeographyCollection:
            case EdmPrimitiveTypeKind.GeographyMultiPolygon:
            case EdmPrimitiveTypeKind.GeographyMultiLineString:
            case EdmPrimitiveTypeKind.GeographyMultiPoint:
            case EdmPrimitiveTypeKind.Geometry:
            case EdmPrimitiveTypeKind.GeometryPoint:
            case EdmPrimitiveTypeKind.GeometryLineString:
            case EdmPrimitiveTypeKind.GeometryPolygon:
            case EdmPrimitiveTypeKind.GeometryCollection:
            case EdmPrimitiveTypeKind.GeometryMultiPolygon:
            case EdmPrimitiveTypeKind.GeometryMultiLineString:
            case EdmPrimitiveTypeKind.GeometryMultiPoint:
            default:
                throw new NotSupportedException();
        }
    }

    /// <summary>
    /// On failure the message carries both the property's readable name and the parser's message.
    /// </summary>
    private void ValidatePropFilter(string filter, string targetType, string propName)
    {
        var ex = ValidateFilter(filter, targetType);

        ThrowIfValidation(ex != null, Errors.Queries_PropertyFilterInvalid, propName, ex?.Message);
    }

    /// <summary>
    /// Returns the exception instead of throwing it, so callers can pick the error text. Null means
    /// the filter is empty or parsed. Length is checked before parsing.
    /// </summary>
    private Exception ValidateFilter(string filter, string targetType)
    {
        if (string.IsNullOrEmpty(filter))
        {
            return null;
        }

        if (filter.Length > maxFilterLength)
        {
            return new StatusCodeException(System.Net.HttpStatusCode.RequestUriTooLong,
                Errors.Queries_FilterTooLong);
        }

        try
        {
            RebuildFilter(filter, targetType);
        }
        catch (Exception ex)
        {
            logger.Warn($"Filter '{filter}' validation failed: {ex.Message}");

            return ex;
        }

        return null;
    }

    /// <summary>
    /// Returns null when either input is empty. Returns the filter unchanged when the type has no
    /// exact entity path. Otherwise it parses the filter through the query factory and returns the
    /// escaped filter. Parse errors propagate to the callers, which catch them.
    /// </summary>
    private string RebuildFilter(string filter, string targetType)
    {
        if (string.IsNullOrEmpty(filter) || string.IsNullOrEmpty(targetType))
        {
            return null;
        }

        var entityPath = GetEntityPath(targetType, exactMatch: true);
        if (string.IsNullOrEmpty(entityPath))
        {
            return filter;
        }

        var qo = queryFactory.CreateOptions(entityPath, new FilterOption[]
        {
            new FilterOption(filter)
        });

        return qo.Filter.ValueEscaped;
    }

    /// <summary>
    /// Sends the filter to the back end ANDed with an id equality on Guid.Empty in "N" format and
    /// asks only for the first result. The response is discarded, and only an exception counts as
    /// failure.
    /// </summary>
    private async Task<Exception> SearchFilterAsync(string filter, string targetType)
    {
        if (string.IsNullOrEmpty(filter))
        {
            return null;
        }

        try
        {
            var entityPath = GetEntityPath(targetType, false);

            // The caller's filter is parenthesized so that its own "or" clauses stay grouped under
            // the added "and".
            filter = $"({filter}) and id eq '{Guid.Empty:N}'";

            await requestService.SearchFirstAsync(entityPath, null, new FilterOption[]
            {
                new FilterOption(filter)
            });
        }
        catch (Exception ex)
        {
            logger.Warn($"Filter '{filter}' validation failed: {ex.Message}");

            return ex;
        }

        return null;
    }

    /// <summary>
    /// History records always map to the change-records path. Other types use the schema's first
    /// entity path, but in exact mode only when the schema reports an exact match. Exact mode may
    /// return null, while non-exact mode falls back to the queries path.
    /// </summary>
    private string GetEntityPath(string targetType, bool exactMatch)
    {
        string entityPath = null;

        if (!string.IsNullOrEmpty(targetType))
        {
            if (targetType.Equals("cyverex.graph.historyRecord", StringComparison.OrdinalIgnoreCase))
            {
                entityPath = GraphPath.ChangeRecords;
            } else
            {
                var entityPaths = schema.GetEntityPaths(schema.GetEntityType(targetType));
                if (!exactMatch || entityPaths.ExactMatch)
                {
                    entityPath = entityPaths?.FirstPath;
                }
            }
        }

        if (!string.IsNullOrEmpty(entityPath) || exactMatch)
        {
            return entityPath;
        }

        return GraphPath.Queries;
    }

    /// <summary>
    /// An annotated display name takes precedence. Otherwise the name is split before each capital
    /// letter that is not the first character: "lastLogonTime" gives "last", "Logon" and "Time".
    /// The first part goes through Pascalize and the others through Camelize, and the parts are
    /// joined with spaces.
    /// </summary>
    private string GetPropertyName(string entityType, string propName)
    {
        var name = annotationHelper.GetDisplayName(entityType, propName);
        if (name != null)
        {
            return name;
        }

        var parts = Regex.Split(propName, "(?<!^)(?=[A-Z])");
        if (parts.Length == 0)
        {
            return propName.Camelize();
        }

        return string.Join(" ",
            parts.Select(p => p != parts.First() ? p.Camelize() : p.Pascalize()));
    }

    /// <summary>
    /// Drops null and empty entries first. No entries give the empty string, and one entry is
    /// returned without parentheses. More entries are each parenthesized and joined with op, so ["a
    /// eq 1", "", "b eq 2"] with "or" gives "(a eq 1) or (b eq 2)".
    /// </summary>
    private static string MergeFilters(IEnumerable<string> filters, string op)
    {
        filters = filters?.Where(item => !string.IsNullOrEmpty(item));

        return (filters == null || filters.Count() <= 1)
            ? filters.FirstOrDefault() ?? string.Empty
            : string.Join($" {op} ", filters.Select(item => $"({item})"));
    }

    public async Task<List<IGraphEnumerator>> GetQueryResults(savedQuery query, IEnumerable<QueryOption> options)
    {
        logger.Debug($"Obtaining results for query {query.name}. Id = {query.id}");

        var env = new Dictionary<string, object>();
        if(query.preExecutionActions is {Length: > 0})
        {
            // The prepared environment supplies the values that replace {token} placeholders in
            // the target path.
            env = (Dictionary<string,object>) await _scriptingService.PrepareEnvironmentAsync(FilterActions(query.preExecutionActions));
        }

        var optionList = new List<QueryOption>(options);

        // A caller filter is combined as "(caller) and (saved effective filter)". Without one, the
        // saved effective filter is used alone.
        optionList.ReplaceOption<FilterOption>(opt => new FilterOption(opt is not null 
            ? $"({opt.Value}) and ({query.effectiveFilter})" 
            : query.effectiveFilter));

        // The saved ordering and selected properties apply only when the caller supplied none of
        // their own.
        optionList.ReplaceOption<OrderOption>(opt => (opt == null) && query.orderBy != null
            ? new OrderOption(query.orderBy, query.orderDirection)
            : opt);

        optionList.ReplaceOption<SelectOption>(opt => (opt == null) && query.properties != null
            ? new SelectOption(query.properties)
            : opt);

        // Gives one target path per combination of token values. Each path is searched in turn,
        // and the result list keeps the same order.
        var targets = BuildObjectPath(query.defaultTarget.objectPath, env);
        var enumerators = new List<IGraphEnumerator>();
        foreach (var path in targets)
        {
            logger.Debug($"Querying results for target: {path}");
            var searchResponse = await requestService.SearchAsync(path,
                null,
                optionList);

            if (query.postExecutionActions is { Length: > 0})
            {
                // Post-execution scripts transform each path's items separately, and the filtered
                // action list is re-enumerated for every path.
                enumerators.Add(await _scriptingService.TransformItemsAsync(searchResponse.Items, FilterActions(query.postExecutionActions)));
            }
            else
            {
                enumerators.Add(searchResponse.Items);
            }
        }

        return enumerators;
    }

    /// <summary>
    /// Returns only the first enumerator, which holds the results for the first expanded target
    /// path.
    /// </summary>
    public async Task<IGraphEnumerator> GetQueryResults(savedQuery query, IQueryOptions options)
    {
        var results = await GetQueryResults(query, options.Build().ToList());
        return results.First();

    }

    /// <summary>
    /// Lazy iterator that yields enabled script-rule actions with a linked script path, in their
    /// original order. Disabled actions are logged at info level. Other action types and actions
    /// without a script are logged as errors and skipped.
    /// </summary>
    private IEnumerable<runRuleScriptActionConfig> FilterActions(IEnumerable<actionConfig> actions)
    {
        foreach (var action in actions)
        {
            if (action.disabled)
            {
                logger.Info($"Action {action.name} skipped due to disabled state");
                continue;
            }

            if(action is not runRuleScriptActionConfig scriptAction)
            {
                logger.Error($"Action {action.name} of type {action.objectType} is not supported");
                continue;
            }
            
            if(string.IsNullOrEmpty(scriptAction.script?.objectPath))
            {
                logger.Error($"Action {action.name} doesn't have script linked");
                continue;
            }

            yield return scriptAction;
        }
    }

    /// <summary>
    /// Finds {word} tokens, with duplicates removed, and keeps only the environment entries those
    /// tokens name. Tokens missing from the environment stay literal. Example: "/users/{dept}" with
    /// dept = ["a","b"] gives "/users/a" and "/users/b". With no tokens the result is the original
    /// path once.
    /// </summary>
    private static IEnumerable<string> BuildObjectPath(string originalTarget, IDictionary<string, object> environment)
    {
        var exp = new Regex("{(\\w+)}");
        var tokens = exp.Matches(originalTarget)
            .Select(x => x.Groups[1].Value)
            .ToHashSet();
        var tokenValues = environment
            .Where(x => tokens.Contains(x.Key))
            .ToDictionary(x => x.Key, x => x.Value);
        return MakeCartesianProduct(tokenValues).ToArray()
            .Select(x => ExpandTokens(originalTarget, x));
    }

    /// <summary>
    /// Starts with a single empty combination. Each token's value multiplies the combinations: a
    /// non-string enumerable gives one copy per element, and any other value, strings included, is
    /// added to every combination. Example: x = [1,2] and y = "q" give {x=1,y=q} and {x=2,y=q}. An
    /// empty collection leaves zero combinations, and so zero target paths.
    /// </summary>
    private static IEnumerable<Dictionary<string, object>> MakeCartesianProduct(IDictionary<string, object> tokenValues)
    {
        IEnumerable<Dictionary<string,object>> results = new[] { new Dictionary<string, object>() };

        foreach (var tokenValue in tokenValues)
        {
            results = results.SelectMany(x =>
                {
                    if (tokenValue.Value is IEnumerable e and not string)
                    {
                        return e.Cast<object>()
                            .Select(val => new Dictionary<string, object>(x)
                            {
                                [tokenValue.Key] = val
                            });
                    }

                    return new[]
                    {
                        new Dictionary<string, object>(x)
                        {
                            [tokenValue.Key] = tokenValue.Value
                        }
                    };
                }
            );
        }

        return results;
    }

    /// <summary>
    /// Replaces every occurrence of "{key}" with the value's ToString() text, one key at a time.
    /// </summary>
    private static string ExpandTokens(string text, IDictionary<string, object> tokenValues)
    {
        foreach (var item in tokenValues)
        {
            text = text.Replace("{" + item.Key + "}", item.Value.ToString());
        }
        return text;
    }
}
