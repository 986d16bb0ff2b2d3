/*
 * Assigns category names to a change record by matching it against category definitions that are
 * fetched once through the request service and then kept in cachedCategories until ResetAsync
 * clears them. SetCategoriesAsync resolves the record's entity type, drops hidden modified
 * properties, and tests each definition with MatchCategory. MatchCategory checks change type and
 * target type, then either a compiled filter query or property-value rules evaluated by the
 * recursive MatchProperty. When several definitions match and one of them is default, the default
 * ones are thinned out so non-default and more specific matches win.
 */
using System.Collections;
using Cyverex.ServiceManager.Audit.Contracts.Services;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Audit;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Audit;

using log4net;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

/// <summary>
/// The categorizer
/// </summary>
internal sealed class Categorizer: ICategorizer
{
    /// <summary>
    /// The logger
    /// </summary>
    private readonly ILog logger;
    /// <summary>
    /// The schema
    /// </summary>
    private readonly ISchema schema;
    /// <summary>
    /// The query builder
    /// </summary>
    private readonly IQueryFactory queryFactory;
    /// <summary>
    /// The request service
    /// </summary>
    private readonly IRequestService requestService;
    /// <summary>
    /// The annotation lookup
    /// </summary>
    private readonly IAnnotationLookup annotationLookup;
    /// <summary>
    /// The cached categories
    /// </summary>
    private List<CategoryDefinition>? cachedCategories;

    /// <summary>
    /// Initializes a new instance of the <see cref="Categorizer"/> class.
    /// </summary>
    /// <param name="schema">The schema.</param>
    /// <param name="logger">The logger.</param>
    /// <param name="annotationLookup">The annotation lookup.</param>
    /// <param name="queryFactory">An instance of query builder.</param>
    /// <param name="requestService">The provider request service.</param>
    public Categorizer(
        ISchema schema,
        ILog logger,
        IAnnotationLookup annotationLookup,
        IQueryFactory queryFactory,
        IRequestService requestService)
    {
        this.logger = logger;
        this.schema = schema;
        this.queryFactory = queryFactory;
        this.requestService = requestService;
        this.annotationLookup = annotationLookup;
    }

    /// <summary>
    /// Perforsm the categorization.
    /// </summary>
    /// <param name="changeRecord">The change record.</param>
    /// <returns>
    /// A list of category names.
    /// </returns>
    public async Task<IEnumerable<string>> SetCategoriesAsync(GraphObject changeRecord)
    {
        // The nested type name is asserted non-null. If the schema has no entity type for it, the
        // record gets no categories at all.
        IEdmEntityType? type = schema.GetEntityType(changeRecord.GetNestedType()!);
        if (type == null)
        {
            return Array.Empty<string>();
        }

        IEnumerable<CategoryDefinition> cayosCategories = await GetCategoriesAsync();

        // Snapshot of every modified property, hidden ones included, so IsHiddenProperty can check
        // each property against its modified peers.
        string[] propertiesModifiedInSet = changeRecord.GetModifiedProps().ToArray();

        HashSet<string> filteredModifiedProps = changeRecord
            .GetModifiedProps()
            .Where(mp => !IsHiddenProperty(type, mp, propertiesModifiedInSet))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Materialised so the Count, Any and All calls below do not re-run MatchCategory, which
        // may execute filter queries.
        IEnumerable<CategoryDefinition> matchedCategoryDefinitions = cayosCategories
            .Where(item => MatchCategory(item, type, changeRecord, filteredModifiedProps))
            .ToArray();

        // Thinning only happens when more than one definition matched and at least one of them is
        // default. A single match or an all-non-default set is returned as is.
        if (matchedCategoryDefinitions.Count() > 1)
        {
            if (matchedCategoryDefinitions.Any(item => item.IsDefault))
            {
                // Collects the top-level property names that matched definitions refer to. For
                // example, a property value named "owner/name" contributes "owner".
                HashSet<string> matchingProps = matchedCategoryDefinitions
                    .Where(c => c.PropertyValues != null)
                    .SelectMany(p => p.PropertyValues!)
                    .Select(n => n.name.Split("/").First())
                    .ToHashSet();
                matchingProps.UnionWith(
                    matchedCategoryDefinitions
                        .Where(c => c.QueryProps != null)
                        .SelectMany(p => p.QueryProps!)
                        .Select(n => n.Split("/").First())
                        .ToHashSet());

                // Each referenced name, with any modified postfix stripped, also covers its added
                // and removed audit variants, so collection changes count as explained.
                IEnumerable<string> auditSubProps = matchingProps
                    .Select(HistoryRecordProps.RemoveModifiedPostfix)
                    .SelectMany(item => new[]
                    {
                        HistoryRecordProps.MakeAdded(item),
                        HistoryRecordProps.MakeRemoved(item)
                    });
                matchingProps = matchingProps.Concat(auditSubProps).ToHashSet();

                // Looks at the record's modified-marker properties whose base name survived
                // hidden-property filtering. If none of them falls outside matchingProps, the
                // matched definitions explain every visible change, so the defaults are dropped
                // unless nothing but defaults matched.
                if (!changeRecord.GetPropertyNames()
                    .Where(p => HistoryRecordProps.IsModified(p) && filteredModifiedProps.Contains(HistoryRecordProps.RemoveModifiedPostfix(p)))
                    .Except(matchingProps).Any())
                {
                    if (!matchedCategoryDefinitions.All(item => item.IsDefault))
                    {
                        matchedCategoryDefinitions = matchedCategoryDefinitions.Where(item => !item.IsDefault);
                    }
                }
                // Runs whether or not the defaults were dropped above. It leaves at most one
                // default.
                matchedCategoryDefinitions = SelectOnlyLastDefaultCategory(matchedCategoryDefinitions);
            }
        }

        // Distinct because separate definitions may share a name.
        return matchedCategoryDefinitions.Select(item => item.Name).Distinct().ToArray();
    }

    /// <summary>
    /// Keeps all non-default categories plus only the last default, in list order. For example, [A
    /// default, B, C default] becomes [B, C]. List order comes from the order of the cached
    /// definitions.
    /// </summary>
    private static IEnumerable<CategoryDefinition> SelectOnlyLastDefaultCategory(
        IEnumerable<CategoryDefinition> categories)
    {
        //Select default categories
        if (categories.Count(a => a.IsDefault) > 1)
        {
            //Last is most specific
            CategoryDefinition lastDefault = categories.Last(a => a.IsDefault);
            return categories.Where(a => !a.IsDefault || a == lastDefault);
        }

        return categories;
    }

    /// <summary>
    /// Resets this instance.
    /// </summary>
    public Task ResetAsync()
    {
        // The next GetCategoriesAsync call fetches the definitions again.
        cachedCategories = null;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Gets the categories.
    /// </summary>
    private async Task<IEnumerable<CategoryDefinition>> GetCategoriesAsync()
    {
        // After the first successful load, every call returns the same list without querying.
        if (cachedCategories != null)
        {
            return cachedCategories;
        }
        var categories = await requestService.SearchAllAsync(GraphPath.Categories);
        var cat = new List<CategoryDefinition>();
        foreach (var pbj in categories)
        {
            var cc = pbj.ToDerivedType<eventCategory>();
            var c = new CategoryDefinition()
            {
                Name = cc!.name,
                ChangeType = cc.changeType,
                IsDefault = cc.isDefault,
                MatchAll = cc.matchAll,
                PropertyValues = cc.propertyValues,
                TargetType = cc.targetType,
                Filter = cc.filter
            };
            if (!string.IsNullOrEmpty(cc.filter))
            {
                try
                {
                    // The filter is compiled against the change-records path. QueryProps keep only
                    // base names, so they compare directly with the modified property names.
                    c.Query = queryFactory.CreateOptions(GraphPath.ChangeRecords,
                        new[] { new FilterOption(cc.filter) });
                    c.QueryProps = c.Query.Filter!.AffectedProps
                        .Select(HistoryRecordProps.RemoveModifiedPostfix)
                        .Distinct()
                        .ToArray();
                }
                catch (Exception e)
                {
                    logger.Warn(
                        $"Failed to build category filter. Name: {cc.name} Filter: {cc.filter} Error: {e.Message}");
                    // A definition whose filter cannot be compiled is left out of the list.
                    // Because the list is cached, it stays out until ResetAsync is called.
                    continue;
                }
            }
            cat.Add(c);
        }
        return cachedCategories = cat;
    }

    /// <summary>
    /// Matches the specified definition.
    /// </summary>
    /// <param name="definition">The category definition.</param>
    /// <param name="type">The structural type of the change record.</param>
    /// <param name="changeRecord">The change record.</param>
    /// <param name="modifiedProps">The names of the modified properties.</param>
    /// <returns><c>true</c> if sucess; otherwise <c>false</c>.</returns>
    private bool MatchCategory(CategoryDefinition definition, IEdmEntityType type, GraphObject changeRecord,
        IEnumerable<string> modifiedProps)
    {
        // A definition change type of none acts as a wildcard. A record without a changeType value
        // reads as none, so it only passes wildcard definitions.
        if (definition.ChangeType != objectChangeType.none &&
            changeRecord.Get("changeType", objectChangeType.none) != definition.ChangeType)
        {
            return false;
        }

        if (!type.IsEqualOrDerivedFrom(definition.TargetType))
        {
            return false;
        }

        // A definition with a filter query is decided by the query alone; its PropertyValues are
        // never consulted.
        if (definition.Query != null)
        {
            try
            {
                // Cheap pre-check. The query only runs when the record modified at least one
                // property the filter refers to.
                if (!modifiedProps.Intersect(definition.QueryProps!, StringComparer.OrdinalIgnoreCase).Any())
                {
                    return false;
                }
                // The query is applied to a one-element sequence, so any result means this record
                // satisfies the filter.
                return definition.Query.ApplyToGraph(new[] { changeRecord }).Any();
            }
            catch (Exception e)
            {
                logger.Warn(
                    $"Failed to process category filter. Name: {definition.Name} Filter: {definition.Filter} Error: {e.Message}");
                return false;
            }
        }

        // Without property rules, passing the change-type and target-type checks is enough.
        if (definition.PropertyValues == null || !definition.PropertyValues.Any())
        {
            return true;
        }
        // MatchAll chooses between any-rule and every-rule matching.
        if (!definition.MatchAll)
        {
            return definition.PropertyValues.Any(item => MatchProperty(changeRecord, item.name, item.value));
        }

        return definition.PropertyValues.All(item => MatchProperty(changeRecord, item.name, item.value));
    }

    /// <summary>
    /// Matches a property value.
    /// </summary>
    /// <param name="changeRecord">The change record.</param>
    /// <param name="name">The name of the property path.</param>
    /// <param name="matchValue">The value to match.</param>
    private bool MatchProperty(GraphObject changeRecord, string name, string? matchValue)
    {
        string? innerField = null;
        // A path such as "manager/department/name" yields the name "manager" and the inner field
        // "department/name" for the recursive call.
        string[] parts = name.Split("/");
        if (parts.Length > 1)
        {
            name = parts.First();
            innerField = string.Join("/", parts.Skip(1));
        }

        // An explicitly null property matches a rule that expects null.
        if (changeRecord.IsNullValue(name) && matchValue == null)
        {
            return true;
        }

        object? value = changeRecord.Get(name);
        if (value == null)
        {
            return false;
        }

        // A null expected value matches any present, non-null value.
        if (matchValue == null)
        {
            return true;
        }

        // Nested objects are compared only through an inner path, by recursing into the nested
        // object.
        if (value is GraphObject)
        {
            var go = value as GraphObject;
            if (!string.IsNullOrEmpty(innerField))
            {
                return MatchProperty(go!, innerField, matchValue);
            }
            return matchValue == null;
        }

        // For object collections, one matching element is enough. With no inner path, any
        // non-empty collection matches.
        if (value is IEnumerable<GraphObject>)
        {
            return (value as IEnumerable<GraphObject>)!
                .Any(item => string.IsNullOrEmpty(innerField) || MatchProperty(item, innerField!, matchValue));
        }

        // String collections match when any element matches the expected value.
        if (value is IEnumerable<string> enumerable)
        {
            return enumerable.Any(a => a.ToString().Is(matchValue));
        }

        // Scalars are compared through their string form.
        return value.ToString()!.Is(matchValue);
    }
    /// <summary>
    /// A property counts as hidden when the annotations hide it outright, or when it is
    /// hidden-when-virtualized and another modified property maps natively onto it.
    /// </summary>
    private bool IsHiddenProperty(IEdmStructuredType nestedType, string propertyName,
        IEnumerable<string>? modifiedProps)
    {
        if (annotationLookup.IsHidden(nestedType, propertyName))
        {
            return true;
        }

        // With no other modified properties, only the direct annotation can hide a property.
        if (modifiedProps == null || !modifiedProps.Any())
        {
            return false;
        }

        //Skip properties with virtual counterparts in the modified properties
        if (annotationLookup.IsHiddenWhenVirtualized(nestedType, propertyName))
        {
            string fullname = nestedType.FullTypeName();
            // For example, if a virtual property "fullName" maps to "firstName" and both were
            // modified, "firstName" is hidden so only the virtual change is categorized.
            foreach (string otherProp in modifiedProps.Where(m => !m.Is(propertyName)))
            {
                IEnumerable<string>? otherPropDependsOn = annotationLookup.GetNativeMappedProperties(fullname, otherProp);
                if (otherPropDependsOn != null && otherPropDependsOn.Any() &&
                    otherPropDependsOn.Any(m => m.Is(propertyName)) && modifiedProps.Any(m => m.Is(otherProp)))
                {
                    return true;
                }
            }

        }

        return false;
    }
}
