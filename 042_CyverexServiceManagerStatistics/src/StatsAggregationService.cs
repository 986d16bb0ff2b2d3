/*
 * Turns enabled aggregation rules into stored counters by grouping graph objects on chosen
 * properties and counting each group. GetRulesAsync loads the rules and resolves each one into an
 * EffectiveCounterRule with its target type, filter and aggregation properties. ProcessRuleAsync
 * then runs a grouped count query for one rule, expands each result row into counter values and
 * merges equal values. It keeps the top entries plus an optional Other bucket, then creates or
 * updates the matching simpleCounter. The class is also its own comparator filter, so merging
 * compares every property except count, and aggregators built in the constructor are shared by all
 * rules.
 */
using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Backup.Contracts.Services;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Configuration.Contracts.Providers;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Queries;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Statistics.Contracts.Services;
using log4net;
using Microsoft.OData.Edm;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Statistics;
public class StatsAggregationService : IStatsAggregationService, IComparatorFilter
{
    private readonly ILog logger;
    private readonly ISchema schema;
    private readonly IRequestService requestService;
    private readonly IQueriesService queriesService;
    private readonly IQueryFactory queryFactory;
    private readonly IManagementSystems managementSystems;
    private readonly IDisplayTypes displayTypes;
    private readonly IGraphComparator graphComparator;
    /// <summary>
    /// Aggregators for properties with special display handling, keyed case-insensitively by
    /// property name; AllocateEffectiveRuleAsync uses one of these before building a generic
    /// aggregator.
    /// </summary>
    readonly Dictionary<string, AggregationProperty> knownAggregators;

    public StatsAggregationService(
       IRequestService requestService,
       IQueriesService queriesService,
       IQueryFactory queryFactory,
       IManagementSystems managementSystems,
       IDisplayTypes displayTypes,
       IGraphComparator graphComparator,
       ISchema schema,
       ILog log)
    {
        this.logger = log;
        this.schema = schema;
        this.requestService = requestService;
        this.queriesService = queriesService;
        this.queryFactory = queryFactory;
        this.managementSystems = managementSystems;
        this.displayTypes = displayTypes;
        this.graphComparator = graphComparator;

        {
            var entityType = this.schema.GetEntityType("cyverex.graph.entity");
            var lookup = this.schema.GetPropertiesLookup(entityType);

            knownAggregators = new(StringComparer.OrdinalIgnoreCase);
            AddKnown(nameof(entity.objectType), AggregationPropertyKind.ObjectType);
            // System ids get the display field SystemName, so the resolved system name lands in
            // that field while the raw id keeps the property name.
            AddKnown(nameof(entity.managedSystemId), AggregationPropertyKind.SystemId, null, "SystemName");

            var historyRecordEntity = this.schema.GetEntityType("cyverex.graph.historyRecord");
            // AddKnown reads the captured lookup variable at call time, so reassigning it here
            // makes the next call search the history record properties instead of the entity ones.
            lookup = this.schema.GetPropertiesLookup(historyRecordEntity);
            AddKnown("nestedType", AggregationPropertyKind.ObjectType);

            // Adds an aggregator only when the current lookup has the property. TryAdd keeps the
            // first entry for a name and drops a later duplicate. An exception from
            // AllocateAggregator for a collection, structured or navigation property propagates
            // out of the constructor.
            void AddKnown(string name, AggregationPropertyKind kind, string valueName = null, string valueDisplayName = null)
            {
                lookup.TryGetValue(name, out var prop);
                if (prop != null && prop.Name != null)
                {
                    this.knownAggregators.TryAdd(prop.Name ?? name, this.AllocateAggregator(prop.Name, prop, kind, valueName, valueDisplayName));
                }
            }
        }
    }

    public async Task<IEnumerable<EffectiveCounterRule>> GetRulesAsync()
    {
        // Only rules whose disabled flag is false are fetched.
        FilterOption filter = new("disabled eq false");
        var rulesEnum = await this.requestService.SearchAllAsync<aggregationRule>(GraphPath.AggregationRules, options: [filter]);
        // Every rule is resolved concurrently. Rules that are invalid or fail to resolve come back
        // as null and are filtered out; that filter runs lazily when the result is enumerated.
        var rules = (await Task.WhenAll(rulesEnum.Select(c => this.AllocateEffectiveRuleAsync(c))))
               .Where(c => c != null);

        return rules;
    }

    public async Task ProcessRuleAsync(EffectiveCounterRule rule, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();

        // Groups the rule's filtered objects by each aggregation property name and counts each
        // group into a count field. The rows are sorted by that count, largest first, which gives
        // the order the top-element selection below relies on.
        var apply = new ApplyOption(rule.Filter, rule.Aggregation?.Select(c => c.Name), "count");
        var order = new OrderOption("count", ascending: false);

        var aggregationData = await this.requestService.SearchAllAsync(rule.Path, options: new QueryOption[] { apply, order });
        token.ThrowIfCancellationRequested();

        bool totalsApplicable = true;
        List<simpleCounterValue> dataset = new();
        foreach (var item in aggregationData)
        {
            var value = await this.CreateCounterValueAsync(rule, item);
            // CreateCounterValueAsync returns null when the rule has no aggregation; such items
            // are skipped.
            if (value == null || !value.Any())
            {
                continue;
            }

            // A row that expands into several values puts its full count into each of them, so a
            // sum over the dataset would exceed the number of objects; the counter is then marked
            // as not supporting totals.
            if (value.Count() > 1)
            {
                totalsApplicable = false;
            }

            foreach (var newValue in value)
            {
                // The comparator gets this instance as its filter, which ignores count, so two
                // values match when all their key fields agree. For example, rows yielding
                // objectType user with count 3 and objectType user with count 2 end up as one
                // entry with count 5.
                var c = dataset.FirstOrDefault(c => this.graphComparator.CompareObjects(c, newValue, false, null, this, true).AnyChanges == false);
                if (c != null)
                {
                    c.count += newValue.count;
                }
                else
                {
                    dataset.Add(newValue);
                }
            }
        }
        List<simpleCounterValue> filteredDataset;

        // Zero means no limit: every merged value is stored and no Other entry is built.
        if (rule.NumberOfTopElements == 0)
        {
            filteredDataset = dataset;
        }
        else
        {
            filteredDataset = new List<simpleCounterValue>();
            // Entries holding any mandatory value are kept first regardless of rank and are not
            // capped, so they can exceed NumberOfTopElements. In that case nothing else is added
            // and no Other entry is built.
            if (rule.MandatoryElements?.Any() ?? false)
            {
                filteredDataset.AddRange(dataset.Where(c => rule.MandatoryElements.Any(me => HasValueAny(c, me))));
            }

            if (filteredDataset.Count < rule.NumberOfTopElements)
            {
                // Fills the remaining places in dataset order, which is the order merged values
                // were first seen. Example: counts 10, 7, 5, 2 with a limit of 2 and no mandatory
                // elements keep 10 and 7, and the Other entry below gets 5 + 2 = 7.
                var remainingPlaces = dataset.Except(filteredDataset).Take(rule.NumberOfTopElements - filteredDataset.Count).ToArray();
                filteredDataset.AddRange(remainingPlaces);

                if (!string.IsNullOrEmpty(rule.OtherValueName) || !string.IsNullOrEmpty(rule.OtherValueDisplayName))
                {
                    // This sum covers everything not kept in the filtered dataset, that is, only
                    // the entries that missed the cut.
                    var topList = dataset.Except(filteredDataset);
                    if (topList.Any())
                    {
                        var otherValue = new simpleCounterValue { count = topList.Sum(c => c.count) };

                        // The Other labels go into the first aggregation property's fields.
                        // Aggregation is non-empty here, because dataset only gains entries when
                        // CreateCounterValueAsync finds aggregations.
                        var mainAggregator = rule.Aggregation.First();

                        if (!string.IsNullOrEmpty(rule.OtherValueName))
                        {
                            otherValue.Set(mainAggregator.ValueName, rule.OtherValueName);
                        }

                        if (!string.IsNullOrEmpty(rule.OtherValueDisplayName))
                        {
                            otherValue.Set(mainAggregator.ValueDisplayName, rule.OtherValueDisplayName);
                        }

                        filteredDataset.Add(otherValue);
                    }
                }
            }
        }

        // Counters are matched by counter name and by the id of the rule that produced them; the
        // name is escaped before it goes into the filter string.
        var filter = new FilterOption($"{nameof(simpleCounter.name)} eq '{UriHelper.EscapeValue(rule.CounterName)}' and {nameof(simpleCounter.aggregationRuleId)} eq '{rule.Id}'");
        var counter = await this.requestService.SearchFirstAsync<simpleCounter>(GraphPath.Counters, options: [filter]);

        if (counter == null)
        {
            {
                counter = new simpleCounter
                {
                    name = rule.CounterName,
                    aggregationRuleId = rule.Id,
                    dataSet = filteredDataset?.ToArray(),
                    aggregationKeys = [.. rule.Keys ?? []],
                    totalsApplicable = totalsApplicable

                };
            }

            await this.requestService.CreateAsync(GraphPath.Counters, counter);
        }
        else
        {
            {
                // Only the data set, keys and totals flag are sent, so the stored name and rule id
                // stay as they are.
                var update = new simpleCounter
                {
                    dataSet = filteredDataset?.ToArray(),
                    aggregationKeys = [.. rule.Keys ?? []],
                    totalsApplicable = totalsApplicable
                };

                await this.requestService.UpdateAsync(counter.objectPath, update);
            }
        }
    }

    /// <summary>
    /// Rejects a rule with an empty path by throwing BadRequestException; otherwise completes at
    /// once.
    /// </summary>
    private Task ValidateRuleAsync(aggregationRule rule)
    {
        if (string.IsNullOrEmpty(rule.path))
        {
            throw new BadRequestException();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds the cross product of the row's aggregation values. It starts with one value holding
    /// the row's count, and for each aggregation property it clones every value built so far once
    /// per property value. Example: a row with count 4, objectType user and a tags list [a, b]
    /// gives two values, each with count 4, one per tag. A property yielding no values, such as an
    /// empty list, leaves the current values unchanged.
    /// </summary>
    private async Task<IEnumerable<simpleCounterValue>> CreateCounterValueAsync(EffectiveCounterRule rule, GraphObject entity)
    {
        var aggregations = rule.Aggregation;
        if (null == aggregations || !aggregations.Any())
        {
            return null;
        }

        var result = new List<simpleCounterValue>();
        result.Add(new simpleCounterValue { count = entity.Get(nameof(simpleCounterValue.count), 0) });

        foreach (var aggrProp in aggregations)
        {
            var values = await this.GetValuesAsync(rule, aggrProp, entity);

            if (values.Any())
            {
                var prevItems = result.ToArray();
                result.Clear();

                foreach (var aggregated in values)
                {
                    // Cloning gives each property value its own copies, so setting fields for one
                    // value does not alter those made for another.
                    var newItems = prevItems.Select(c => c.Clone<simpleCounterValue>()).ToArray();
                    foreach (var item in newItems)
                    {
                        if (aggregated?.DisplayValue != null)
                        {
                            item.Set(aggrProp.ValueDisplayName, aggregated.DisplayValue);
                        }

                        // When the raw and display field names are the same, only the display
                        // value is written, so the raw value cannot overwrite it.
                        if (aggregated?.RawValue != null && !aggrProp.ValueName.Is(aggrProp.ValueDisplayName))
                        {
                            item.Set(aggrProp.ValueName, aggregated.RawValue);
                        }
                    }

                    result.AddRange(newItems);
                }
            }
        }

        return result;
    }

    internal class AggregatedValue
    {
        internal string RawValue { get; set; }

        internal string DisplayValue { get; set; }
    }

    /// <summary>
    /// A list property yields one value per element; any other value, null included, yields exactly
    /// one.
    /// </summary>
    private async Task<IEnumerable<AggregatedValue>> GetValuesAsync(EffectiveCounterRule rule, AggregationProperty property, GraphObject entity)
    {
        var value = entity.Get(property.Name);
        var result = new List<AggregatedValue>();
        var list = value as IList;
        if (list != null)
        {
            foreach (var item in list.OfType<object>())
            {
                result.Add(await this.GetValueAsync(rule, property, item));
            }
        }
        else
        {
            result.Add(await this.GetValueAsync(rule, property, value));
        }

        return result;
    }

    private async Task<AggregatedValue> GetValueAsync(EffectiveCounterRule rule, AggregationProperty property, object value)
    {
        // A null property value is counted under the rule's other value name, or Other when there
        // is no rule, so objects lacking the property form their own group.
        AggregatedValue result = new AggregatedValue { RawValue = value?.ToString() ?? rule?.OtherValueName ?? "Other" };
        if (value is IList)
        {
            throw new NotSupportedException();
        }

        // Only string values of object type or system id aggregators get a resolved display name.
        // An unknown system gives null, and any null display value falls back to the raw value
        // below.
        if (value is string)
        {
            if (property.Kind == AggregationPropertyKind.ObjectType)
            {
                result.DisplayValue = this.displayTypes.GetDisplayType((string)value) ?? (string)value;
            }

            if (property.Kind == AggregationPropertyKind.SystemId)
            {
                result.DisplayValue = (await this.managementSystems.TryGetSystemAsync((string)value))?.GetObjectName();
            }
        }

        if (null == result.DisplayValue)
        {
            result.DisplayValue = result.RawValue;
        }

        return result;
    }

    /// <summary>
    /// Turns a stored rule into the form ProcessRuleAsync uses. It returns null with a logged
    /// warning when the path is missing or when any step throws, such as an unsupported aggregation
    /// property.
    /// </summary>
    private async Task<EffectiveCounterRule> AllocateEffectiveRuleAsync(aggregationRule rule)
    {
        try
        {
            // The counter name falls back to the rule name and both Other labels default to Other,
            // so a rule from here with a top limit builds an Other entry whenever entries are left
            // over.
            var result = new EffectiveCounterRule
            {
                Id = rule.id,
                Name = rule.name,
                CounterName = rule.counterName ?? rule.name,
                Path = rule.path,
                MandatoryElements = rule.mandatoryElements?.ToHashSet(StringComparer.OrdinalIgnoreCase),
                NumberOfTopElements = rule.numberOfTopElements,
                OtherValueName = rule.otherValueName ?? "Other",
                OtherValueDisplayName = rule.otherValueDisplayName ?? "Other",
            };

            if (string.IsNullOrEmpty(result.Path))
            {
                this.logger.Warn("Skipping counter rule " + rule.name + ": missing path");
                return null;
            }

            if (string.IsNullOrEmpty(rule.targetType))
            {
                // Without an explicit target type, the entity type is taken from the query path
                // and written back to the rule before the rule is handed to BuildFilterAsync, so
                // that call receives the filled-in type.
                var path = this.queryFactory.CreatePath(result.Path);
                result.ObjectType = path.EntityType;

                rule.targetType = path.EntityType?.FullTypeName();
            }
            else
            {
                result.ObjectType = this.schema.GetEntityType(rule.targetType);
            }

            result.Filter = await this.queriesService.BuildFilterAsync(rule);

            if (rule.aggregateBy?.Any() ?? false)
            {
                var knownProperties = this.schema.GetPropertiesLookup(result.ObjectType);
                var aggregations = new List<AggregationProperty>();

                // Each distinct name uses a known aggregator when one exists, else a generic one
                // built from the target type's property; a name missing from the schema still gets
                // an aggregator, with no EDM property.
                foreach (var ag in rule.aggregateBy.Distinct())
                {
                    if (this.knownAggregators.TryGetValue(ag, out var aggregationProperty) && aggregationProperty != null)
                    {
                        aggregations.Add(aggregationProperty);
                    }
                    else
                    {
                        knownProperties.TryGetValue(ag, out var edmProperty);
                        aggregations.Add(this.AllocateAggregator(ag, edmProperty, AggregationPropertyKind.Generic, null, null));
                    }
                }

                result.Aggregation = aggregations;
                // Keys lists the display field names in aggregation order and is stored on the
                // counter as its aggregation keys.
                result.Keys = aggregations.Select(c => c.ValueDisplayName).ToArray();
            }

            return result;
        }
        catch (Exception ex)
        {
            this.logger.Warn($"Rule {rule} is ignored. Reason: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Only single-valued properties with a non-structured type can be aggregated; collections,
    /// structured element types and navigation properties throw NotSupportedException. The value
    /// field defaults to the property name, and the display field to the name the display types
    /// service gives for the declaring type and property.
    /// </summary>
    private AggregationProperty AllocateAggregator(string name, Microsoft.OData.Edm.IEdmProperty edmProp, AggregationPropertyKind kind, string counterValueName, string counterValueDisplayName)
    {
        var elType = edmProp?.Type?.Definition?.AsElementType();
        var collection = edmProp != null && edmProp.Type.IsCollection();

        if (collection || elType is Microsoft.OData.Edm.IEdmStructuredType || edmProp?.PropertyKind == Microsoft.OData.Edm.EdmPropertyKind.Navigation)
        {
            throw new NotSupportedException();
        }

        var finalName = name ?? edmProp?.Name;

        if (string.IsNullOrEmpty(counterValueName))
        {
            counterValueName = finalName;
        }

        if (string.IsNullOrEmpty(counterValueDisplayName))
        {
            counterValueDisplayName = this.displayTypes.GetPropertyDisplayName(edmProp?.DeclaringType?.FullTypeName(), finalName);
        }

        return new AggregationProperty
        {
            Name = finalName,
            Collection = collection,
            ElementType = elType,
            Kind = kind,
            EdmProperty = edmProp,
            ValueName = counterValueName,
            ValueDisplayName = counterValueDisplayName,
        };
    }

    /// <summary>
    /// Accepts every change, so the comparator checks all properties except the ignored one.
    /// </summary>
    public ChangeFilterResult CheckChange(Microsoft.OData.Edm.IEdmStructuredType objectType, GraphChange change, string path, bool collectionItem) => ChangeFilterResult.Accepted;

    /// <summary>
    /// Makes merging in ProcessRuleAsync ignore counts, so matching compares key fields only.
    /// </summary>
    public bool IsIgnoredProperty(Microsoft.OData.Edm.IEdmStructuredType objectType, string propertyName) => propertyName == nameof(simpleCounterValue.count);

    /// <summary>
    /// True when any string field of the counter value matches the given value through Is;
    /// non-string fields are passed to Is as null.
    /// </summary>
    internal static bool HasValueAny(simpleCounterValue counter, string value) => counter.Properties.Values.Any(c => value.Is(c as string));
}
