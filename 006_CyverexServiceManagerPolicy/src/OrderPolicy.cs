/*
 * After an annotation request, marks each primitive or enum property of graph and schema types as
 * supporting order-by in the returned effective annotations. Entries that already state
 * SearchOrderBySupported, or are flagged Computed, are left as they are. Properties with no entry
 * get a new propertyEffectiveAnnotation. The property targets are cached per entity type, and
 * ResetAsync clears that cache.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Policy;

internal sealed class OrderPolicy : Contracts.Policy, ISchemaCache
{
    private readonly ISchema schema;
    /// <summary>
    /// Holds case-insensitive sets of "type/property" targets, or an empty array for types outside
    /// the two namespaces.
    /// </summary>
    private readonly ConcurrentDictionary<IEdmEntityType, IEnumerable<string>> primitiveProps;

    public OrderPolicy(ILog logger, ISchema schema) : base(logger, PolicyType.Validator, BuiltinPolicyId.Order)
    {
        this.schema = schema;
        this.primitiveProps = new ConcurrentDictionary<IEdmEntityType, IEnumerable<string>>();
    }

    public override Task PostExecuteAsync(ActionRequest request)
    {
        // Requests that are not annotation requests, or results of another shape, pass through
        // unchanged.
        if (!request.IsAnnotationRequest() || request.GetResponse().Result is not IEnumerable<effectiveAnnotation> result)
        {
            return Task.CompletedTask;
        }

        // Copied into a list so that new entries can be appended and the list written back through
        // SetResult.
        var list = result.ToList();

        foreach (var prop in this.GetPrimitiveProps(request.EntityType))
        {
            var target = list.GetTargetAnnotation(prop);
            if (target != null)
            {
                // An explicit value, true or false, is kept, and computed properties are never
                // marked.
                if (target.IsValueSet(ShortTerms.SearchOrderBySupported) || target.Get<bool?>(ShortTerms.Computed, default) == true)
                    continue;
            }
            else
            {
                target = new effectiveAnnotation
                {
                    target = prop,
                };
                target.SetObjectType("cyverex.graph.propertyEffectiveAnnotation");
                list.Add(target);
            }

            target.Set(ShortTerms.SearchOrderBySupported, true, false);
        }

        // The result is replaced even when no entry changed.
        request.SetResult(list);

        return Task.CompletedTask;
    }

    public Task ResetAsync()
    {
        this.primitiveProps.Clear();
        return Task.CompletedTask;
    }

    private IEnumerable<string> GetPrimitiveProps(IEdmEntityType entityType)
    {
        // Cached per type; types outside these namespaces map to an empty set and gain nothing.
        // Targets look like "cyverex.graph.user/name" and are matched case-insensitively.
        return this.primitiveProps.GetOrAdd(entityType, _ =>
        {
            if (entityType.Namespace != "cyverex.graph" && entityType.Namespace != "cyverex.schema")
                return Array.Empty<string>();

            var prop = entityType.FullTypeName();
            return this.schema.GetProperties(entityType)
                .Where(item => item.Type.Definition is IEdmPrimitiveType || item.Type.Definition is IEdmEnumType)
                .Select(o => $"{prop}/{o.Name}")
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        });
    }
}
