using System.Collections;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Service.Contracts;
using Microsoft.OData.Edm;
using Microsoft.Extensions.Primitives;
using MoreLinq;

namespace Cyverex.ServiceManager.Service;

public class Variables : IVariables
{
    internal class PropertyPath
    {
        internal string Name { get; set; }
        internal string ChildPath { get; set; }
    }

    internal class IndexedValue
    {
        internal string Name { get; set; }
        internal int IntIndex { get; set; } = -1;
        internal string NamedIndex { get; set; }
    }

    private readonly log4net.ILog logger;
    private readonly ISchema schema;
    private readonly IFactory<IAnnotationLookup> annotationLookup;
    private readonly IFactory<IPortalUriFormatter> uriFormatter;
    private readonly IFactory<IRequestService> requestServiceFactory;

    /// <summary>
    /// Keys compare ordinal ignore-case, so "User" and "user" share one entry; the concurrent
    /// dictionary lets the parallel reloads from ReloadAllAsync call Set at the same time.
    /// </summary>
    private ConcurrentDictionary<string, object> values = new(StringComparer.OrdinalIgnoreCase);

    public Variables(
        log4net.ILog logger,
        ISchema schema,
        IFactory<IAnnotationLookup> annotationLookup,
        IFactory<IRequestService> requestServiceFactory,
        IFactory<IPortalUriFormatter> uriFormatter)
    {
        this.schema = schema;
        this.logger = logger;
        this.uriFormatter = uriFormatter;
        this.annotationLookup = annotationLookup;
        this.requestServiceFactory = requestServiceFactory;
    }

    public object Get(string name)
        => values.TryGetValue(name, out var val) ? val : null;

    /// <summary>
    /// Returns default both when the name is missing and when the stored object isn't assignable to
    /// T; for example a stored long read as Get&lt;int&gt; yields 0, because a boxed long is not an
    /// int.
    /// </summary>
    public T Get<T>(string name)
    {
        var value = Get(name);

        if (value == null)
        {
            return default;
        }

        return typeof(T).IsAssignableFrom(value.GetType()) ? (T)value : default;
    }

    public void Set<T>(string name, T value)
        => values[name] = value;

    public void Remove(string name)
        => values.TryRemove(name, out _);

    public void Copy(IVariables target)
    {
        // Only a concrete Variables target receives values; any other IVariables implementation is
        // left untouched without an error.
        var targetValues = (target as Variables)?.values;

        if (targetValues != null)
        {
            // TryAdd keeps entries the target already has, so copying never overwrites a target
            // key.
            values.ForEach(a => targetValues.TryAdd(a.Key, a.Value));
        }
    }

    public IVariables Clone()
    {
        // The clone reuses the same dependencies, and Copy adds the same object references, so
        // graph objects stored in it are shared with this instance.
        var clone = new Variables(logger, schema, annotationLookup, requestServiceFactory, uriFormatter);

        Copy(clone);

        return clone;
    }

    public T GetOrAdd<T>(string name, T value)
    {
        // When the name already exists, its stored value wins over the passed one; if that stored
        // value isn't assignable to T, default is returned.
        var result = values.GetOrAdd(name, value);

        return typeof(T).IsAssignableFrom(result.GetType()) ? (T)result : default;
    }

    public async Task<string> ExpandAsync(string text, VariableFormatOptions options, IVariableFormatter customFormatter = null)
        => text.IsEmpty() ? text : (await ExpandValuesAsync(text, options, customFormatter))?.Formatted;

    public Task<VariableValues> ExpandValuesAsync(string text, VariableFormatOptions options, IVariableFormatter customFormatter = null)
    {
        if (text.IsEmpty())
        {
            return Task.FromResult(VariableValues.Empty);
        }

        options ??= VariableFormatOptions.Default;

        // These tokens are replaced before the placeholder passes and case-insensitively, so
        // "{datetime}" is also consumed here and never looked up in the store.
        text = text
            .Replace("{DateTime}", DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss"), StringComparison.OrdinalIgnoreCase)
            .Replace("{UtcDateTime}", DateTime.UtcNow.ToString("yyyy-MM-dd HH-mm-ss"), StringComparison.OrdinalIgnoreCase);

        return ReplaceValuesAsync(text, options, customFormatter);
    }

    public Task ReloadAllAsync()
    {
        var requestService = requestServiceFactory.GetInstance();

        // Every stored name reloads concurrently, all sharing one request service; GetNames hands
        // over a snapshot of the keys.
        return Task.WhenAll(GetNames().Select(a => ReloadAsync(a, requestService)));
    }

    private async Task ReloadAsync(string name, IRequestService requestService)
    {
        var entity = Get<GraphObject>(name);

        // Only GraphObject values that carry a non-empty object path can be re-read; every other
        // entry is skipped.
        if (entity?.GetObjectPath() is not { Length: > 0 } path)
        {
            return;
        }

        try
        {
            var existing = await requestService.TryGetAsync(path);

            // The fetched object is converted to the stored entity's runtime type; a missing
            // result leaves the old value in place.
            if (existing?.ToDerivedType(entity.GetType(), schema) is { } newValue)
            {
                Set(name, newValue);
            }
        }
        catch (Exception x)
        {
            // Errors are logged instead of rethrown, so one failed reload doesn't fault the
            // Task.WhenAll in ReloadAllAsync.
            logger.Warn($"Failed to reload value {name}: {x.Message}");
        }
    }

    public IEnumerable<string> GetNames()
        => values.Keys.ToArray();

    private async Task<VariableValues> ReplaceValuesAsync(string text, VariableFormatOptions options, IVariableFormatter customFormatter)
    {
        if (string.IsNullOrEmpty(text))
        {
            return VariableValues.Empty;
        }

        var requestService = requestServiceFactory.GetInstance();

        // The lazy groups split at the first colon and end at the first "}}", e.g. "{{sig:name}}"
        // gives formatter "sig" and inner text "name".
        var customPattern = @"{{(.*?):(.*?)}}";

        var values = await ReplaceAsync(text, customPattern, async match =>
        {
            // With no formatter, or a formatter whose Name differs (ordinal, case-sensitive), the
            // whole block resolves to VariableValues.Empty instead of staying in the text.
            if (customFormatter == null ||
                match.Groups.Count < 3)
            {
                return VariableValues.Empty;
            }

            var property = match.Groups[1].Value;

            if (customFormatter.Name != property)
            {
                return VariableValues.Empty;
            }

            var value = match.Groups[2].Value;

            return await ReplaceCommonValuesAsync(value, options, customFormatter, requestService);
        });

        // The second pass runs on the first pass's formatted output and without the custom
        // formatter. Only that text carries over, so the returned Raw, OData type and counts come
        // from this pass alone.
        return await ReplaceCommonValuesAsync(values.Formatted, options, null, requestService);
    }

    private async Task<VariableValues> ReplaceCommonValuesAsync(string text, VariableFormatOptions options, IVariableFormatter customFormatter, IRequestService requestService)
    {
        // Matches single-brace tokens with no inner "}", e.g. "{user/manager/displayName}"
        // captures "user/manager/displayName".
        var commonPattern = @"{([^}]+?)}";

        var values = await ReplaceAsync(text, commonPattern, async match =>
        {
            var prop = match.Groups[1].Value;

            if (SplitName(prop) is not { } path)
            {
                return VariableValues.Empty;
            }

            object value = null;

            // The custom formatter is asked first, and the store is consulted only when it returns
            // null.
            if (customFormatter != null)
            {
                value = customFormatter.GetValue(path.Name);
            }

            value ??= Get<object>(path.Name);

            return await FormatPropertyAsync(value,
                options,
                path,
                requestService);
        });

        return values;
    }

    /// <summary>
    /// Walks the path one segment at a time. For "{user/manager/displayName}", the user graph
    /// resolves "manager" through GetGraphValueAsync, then recurses with user's type as objectType.
    /// The manager graph then resolves "displayName" to a string, which FormatValue formats using
    /// manager's type to look up the property.
    /// </summary>
    private async Task<VariableValues> FormatPropertyAsync(object value,
        VariableFormatOptions options,
        PropertyPath path,
        IRequestService requestService,
        string objectType = null)
    {
        if (value is GraphObject graph)
        {
            if (path.ChildPath != null)
            {
                var childPath = SplitName(path.ChildPath);

                var childValue = await GetGraphValueAsync(graph, childPath.Name, requestService);

                return await FormatPropertyAsync(childValue,
                    options,
                    childPath,
                    requestService,
                    graph.GetObjectType());
            }
            else
            {
                // A graph at the end of the path is rendered as a link by FormatValue.
                return FormatValue(path.Name, graph, objectType, options);
            }
        }

        else if (value is IEnumerable<GraphObject> graphs)
        {
            // The segment name may carry an index such as "members[2]" or "members[Admins]", which
            // narrows the collection before formatting.
            var indexer = GetIndexer(path.Name);

            graphs = FilterGraphItems(graphs, indexer);

            var childPath = path.ChildPath != null ? SplitName(path.ChildPath) : null;

            var errors = graphs.OfType<executionError>();

            // Any() excludes empty collections, so only a non-empty collection made entirely of
            // executionError items is shown as its distinct messages.
            if (errors.Any() && graphs.Count() == errors.Count())
            {
                return new()
                {
                    Formatted = FormatErrors(errors),
                    Raw = errors?.ToArray()
                };
            }

            var messages = graphs.OfType<messageItem>();

            if (messages.Any() && graphs.Count() == messages.Count())
            {
                return new()
                {
                    Formatted = FormatMessages(messages),
                    Raw = messages?.ToArray()
                };
            }

            var result = new VariableValues()
            {
                CollectionItemCount = graphs.Count()
            };

            var items = new Dictionary<string, object>();

            // A null options object or a MaxLinkCount of zero or less means no limit.
            var maxGraphCount = options?.MaxLinkCount > 0 ? options.MaxLinkCount : int.MaxValue;

            foreach (var graphItem in graphs)
            {
                VariableValues item;

                if (childPath != null)
                {
                    var childValue = await GetGraphValueAsync(graphItem, childPath.Name, requestService);

                    item = await FormatPropertyAsync(childValue,
                            options,
                            childPath,
                            requestService,
                            graphItem.GetObjectType());
                }
                else
                {
                    item = FormatValue(path.Name, graphItem, objectType, options);
                }

                // Items that format to the same text collapse into one, keeping the first raw
                // value; empty results are dropped and don't count toward the limit. With a limit
                // of 2 and items A, A, B, C, A and B are kept and the loop stops at B.
                if (!string.IsNullOrEmpty(item.Formatted) && !items.ContainsKey(item.Formatted))
                {
                    items.TryAdd(item.Formatted, item.Raw);

                    if (items.Count == maxGraphCount)
                    {
                        // Truncation is reported only when the item that hit the limit is not the
                        // last one, so reaching the limit exactly on the last item adds no " ...".
                        result.Truncated = graphItem != graphs.Last();

                        break;
                    }
                }
            }

            result.Formatted = PropName.JoinValues(items.Select(a => a.Key));
            result.Raw = items.Select(a => a.Value)?.Where(a => a != null)?.ToArray();

            if (result.Truncated)
                result.Formatted += " ...";

            return result;
        }

        return FormatValue(path.Name, value, objectType, options);
    }

    /// <summary>
    /// Lookup order is the property already on the entity, then a navigation fetch. The fetch
    /// happens only when the entity has an object path and its schema type defines a navigation
    /// property with that name.
    /// </summary>
    private async Task<object> GetGraphValueAsync(GraphObject entity, string name, IRequestService requestService)
    {
        if (entity == null)
        {
            return null;
        }

        var indexer = GetIndexer(name);

        // The indexer is stripped first, so "members[2]" reads the "members" property.
        var value = entity.Get(indexer?.Name ?? name);

        if (value != null)
        {
            return value;
        }

        var path = entity.GetObjectPath();

        if (string.IsNullOrEmpty(path))
        {
            return value;
        }

        var prop = GetNavigationProperty(entity, indexer?.Name ?? name);

        if (prop == null)
        {
            return value;
        }

        if (prop.Type.IsCollection())
        {
            // Collection-valued navigation properties are fetched with SearchAllAsync, single ones
            // with TryGetAsync selecting "*".
            value = await requestService.SearchAllAsync(
                    GraphPath.Build(path, prop.Name));
        }
        else
        {
            value = await requestService.TryGetAsync(
                    GraphPath.Build(path, prop.Name),
                    new[] { "*" });
        }

        // Caching the fetched value on the entity lets later placeholders in the same text reuse
        // it.
        entity.Set(prop.Name, value);

        return value;
    }

    /// <summary>
    /// Returns null when the entity has no object type or the schema doesn't know that type, so
    /// GetGraphValueAsync skips the fetch.
    /// </summary>
    private IEdmNavigationProperty GetNavigationProperty(GraphObject entity, string name)
    {
        var objectType = entity.GetObjectType();

        if (string.IsNullOrEmpty(objectType))
        {
            return null;
        }

        if (schema.GetEntityType(objectType) is not { } type)
        {
            return null;
        }

        return schema.GetNavigationProperty(type, name);
    }

    /// <param name="replacementFn">Accepts regex 'Match' object, returns the replacement values.</param>
    private async Task<VariableValues> ReplaceAsync(string text, string pattern, Func<Match, Task<VariableValues>> replacementFn)
    {
        var ps = new Regex(pattern);

        MatchCollection matches = ps.Matches(text);

        // Without matches, the text is returned as it is and Raw stays unset.
        if (!matches.Any())
        {
            return new VariableValues() { Formatted = text };
        }

        List<VariableValues> varValues = null;

        StringBuilder builder = new();

        int lastIndex = 0;

        foreach (Match match in matches)
        {
            var replacement = await replacementFn(match);

            if (replacement != null)
            {
                varValues ??= new();
                varValues.Add(replacement);
            }

            // Copies the literal text between matches and inserts the replacement's formatted
            // text, or nothing when it is null.
            builder
                .Append(text, lastIndex, match.Index - lastIndex)
                .Append(replacement?.Formatted ?? string.Empty);

            lastIndex = match.Index + match.Length;
        }

        builder.Append(text, lastIndex, text.Length - lastIndex);

        VariableValues result = new()
        {
            Formatted = builder.ToString()
        };

        // Merges per-match results. A single match passes its Raw through; several give an array
        // of the non-null raws. CommonOdataType is set only when all matches agree, so one
        // string-typed match and one with no type leave it unset. Item counts are summed.
        if (varValues?.Any() == true)
        {
            var rawValues = varValues.Where(a => a.Raw != null).Select(a => a.Raw);
            var odataTypes = varValues.Select(a => a.CommonOdataType).Distinct();

            if (varValues.Count == 1)
                result.Raw = rawValues.FirstOrDefault();
            else
                result.Raw = rawValues.ToArray();

            if (odataTypes.Count() == 1)
                result.CommonOdataType = odataTypes.First();
            if (varValues.Any(a => a.Truncated))
            {
                result.Truncated = true;
            }

            result.CollectionItemCount = varValues.Sum(a => a.CollectionItemCount);
        }

        return result;
    }

    private string FormatErrors(IEnumerable<executionError> errors)
        => string.Join(string.Empty, errors.Select(a => a.message + "<br>").Distinct());

    private string FormatMessages(IEnumerable<messageItem> messages)
        => string.Join(string.Empty, messages.Select(a => a.message + "<br>").Distinct());

    /// <summary>
    /// Dispatches on the value's runtime type in a fixed order. WithFormatted also looks up the
    /// property's OData type whenever both objectType and name are known.
    /// </summary>
    private VariableValues FormatValue(string name, object value, string objectType, VariableFormatOptions options)
    {
        var result = new VariableValues()
        {
            Raw = value
        };

        VariableValues WithFormatted(string formatted)
        {
            result.Formatted = formatted;

            if (!objectType.IsEmpty() && !name.IsEmpty())
            {
                var prop = schema.GetProperty(schema.GetStructuredType(objectType), name);

                result.CommonOdataType = prop?.Type?.Definition?.FullTypeName();
            }

            return result;
        }

        if (value is long longValue)
        {
            // A long annotated as "fileTime" is converted, then falls through to the
            // DateTimeOffset branch below. If conversion fails, the long comes back and reaches
            // the final ToString.
            if (annotationLookup.GetInstance()?.GetPropertyFormatter(objectType, name).Is("fileTime") == true)
            {
                result.Raw = value = FormatFileTime(longValue);
            }
            else
            {
                return WithFormatted(longValue.ToString());
            }
        }

        if (value is string strValue)
        {
            // Object-path strings become URLs; if formatting throws, the raw string is used.
            if (name.Is("objectPath") ||
                name.Is("originalObjectPath"))
            {
                try
                {
                    return WithFormatted(uriFormatter.GetInstance().FormatUrl(strValue));
                }
                catch (Exception x)
                {
                    logger.Warn($"Failed to format path {strValue}", x);
                }
            }

            return WithFormatted(strValue);
        }

        if (value is DateTimeOffset dts)
        {
            // Shown in local time with the current culture's general "G" pattern.
            return WithFormatted(dts.LocalDateTime.ToString("G"));
        }

        if (value is TimeSpan ts)
        {
            return WithFormatted(ts.TrimMilliseconds().ToString());
        }

        if (value is IList collection)
        {
            var indexer = GetIndexer(name);

            if (indexer != null)
            {
                // "emails[1]" formats the second element under the name "emails"; an index past
                // the end formats as empty.
                if (indexer.IntIndex != -1)
                {
                    if (collection.Count > indexer.IntIndex)
                    {
                        return FormatValue(indexer.Name, collection.OfType<object>().ElementAt(indexer.IntIndex), objectType, options);
                    }
                }
                else if (indexer.NamedIndex != null)
                {
                    // A named index picks the first GraphObject whose name, object name or id
                    // matches, and passes a null objectType, so no OData type is resolved.
                    var matchByNameGraph = FilterGraphItems(collection.OfType<GraphObject>(), indexer).FirstOrDefault();

                    if (matchByNameGraph != null)
                    {
                        return FormatValue(indexer.Name, matchByNameGraph, null, options);
                    }
                }

                return WithFormatted(string.Empty);
            }

            // Only MaxCollectionLength items are formatted. A list of 5 with a limit of 3 shows
            // three values plus " ...", sets Raw to those three, and keeps CollectionItemCount at
            // 5.
            var values = collection.OfType<object>().Take(options.MaxCollectionLength).ToArray();

            var properties = PropName.JoinValues(values.Select(a => FormatValue(name, a, objectType, options)?.Formatted));

            var itemResult = WithFormatted(properties);

            itemResult.CollectionItemCount = collection.Count;

            if (values.Length < collection.Count)
            {
                itemResult.Raw = values.ToArray();
                itemResult.Truncated = true;
                itemResult.Formatted += " ...";
            }

            return itemResult;
        }

        if (value is GraphObject graph)
        {
            // Graphs with a path become typed references, with the display name falling back from
            // object name to name to id; graphs without a path fall through to ToString.
            var path = graph.GetObjectPath() ?? graph.GetOriginalPath();

            if (!string.IsNullOrEmpty(path))
            {
                var displayName = graph.GetObjectName() ?? graph.GetName() ?? graph.GetId();
                var typeName = graph.GetObjectType() ?? graph.Get<string>("linkType") ?? graph.GetNestedType();

                var formatted = displayName;

                try
                {
                    formatted = uriFormatter.GetInstance().BuildTypedReference(path, typeName, displayName);
                }
                catch (Exception x)
                {
                    logger.Warn($"Failed to format path {path}", x);
                }

                return WithFormatted(formatted);
            }
        }

        return WithFormatted(value?.ToString() ?? string.Empty);
    }

    /// <summary>
    /// "a/b/c" splits into Name "a" and ChildPath "b/c"; a name without "/" gets a null ChildPath.
    /// </summary>
    private PropertyPath SplitName(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        var splitted = name.Split("/");

        return new()
        {
            Name = splitted.First(),
            ChildPath = splitted.Length > 1 ? string.Join("/", splitted.Skip(1)) : null
        };
    }

    private IndexedValue GetIndexer(string name)
    {
        if (string.IsNullOrEmpty(name) || !name.EndsWith(']'))
        {
            return null;
        }

        // Accepts exactly one trailing bracket pair with no nested brackets: "items[3]" gives
        // IntIndex 3, "items[Admins]" gives NamedIndex "Admins", and "a[b][c]" gives null.
        var pattern = @"^([^\[\]]+?)\[([^\[\]]+?)\]$";

        var match = Regex.Match(name, pattern);

        if (match.Success && match.Groups.Count == 3)
        {
            var result = new IndexedValue()
            {
                Name = match.Groups[1].Value,
            };

            if (int.TryParse(match.Groups[2].Value, out int intIndex))
            {
                result.IntIndex = intIndex;
            }
            else
            {
                result.NamedIndex = match.Groups[2].Value;
            }

            return result;
        }

        return null;
    }

    private IEnumerable<GraphObject> FilterGraphItems(IEnumerable<GraphObject> items, IndexedValue indexer)
    {
        if (indexer != null)
        {
            if (indexer.NamedIndex != null)
            {
                // Name and object name compare ignoring case, while ids compare through IsIdEqual.
                return items.Where(a => indexer.NamedIndex.Equals(a.GetName(), StringComparison.OrdinalIgnoreCase) ||
                    indexer.NamedIndex.Equals(a.GetObjectName(), StringComparison.OrdinalIgnoreCase) ||
                    indexer.NamedIndex.IsIdEqual(a.GetId())
                );
            }

            if (indexer.IntIndex != -1)
            {
                // An integer index beyond the end leaves the sequence unfiltered.
                if (items.Count() > indexer.IntIndex)
                {
                    return items.Skip(indexer.IntIndex).Take(1);
                }
            }
        }

        return items;
    }

    private object FormatFileTime(long value)
    {
        try
        {
            // FromFileTime throws for out-of-range values, and the original long is then returned
            // unchanged.
            return DateTimeOffset.FromFileTime(value);
        }
        catch
        {
            return value;
        }
    }
}
