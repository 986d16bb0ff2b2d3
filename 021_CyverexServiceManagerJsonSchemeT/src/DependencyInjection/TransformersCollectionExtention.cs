/*
 * Registers the form transformers with dependency injection by scanning their assembly with
 * reflection. Every concrete PropertyTransformer or ActionTransformer subclass is added as a
 * scoped service, both as itself and under its interface. Its attributes are read into
 * case-insensitive name-to-type maps. The maps are frozen into immutable dictionaries and
 * registered as singleton catalogs next to scoped factories, so a type or action name can later be
 * looked up to find a transformer type. AddTransformers runs both scans: the property side also
 * registers the enum helper, and the action side registers AutoMapper with MappingProfile.
 */
using System.Collections.Immutable;
using System.Reflection;
using Cyverex.ServiceManager.JsonScheme.Transformers.Contracts;
using Cyverex.ServiceManager.JsonScheme.Transformers.Contracts.Attributes;
using Cyverex.ServiceManager.JsonScheme.Transformers.Converters;
using MoreLinq;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.ServiceManager.JsonScheme.Transformers.DependencyInjection;

public static class TransformersCollectionExtention
{
    public static IServiceCollection AddTransformers(this IServiceCollection services)
        => services.AddPropertyTransformers()
            .AddActionTransformers();

    /// <summary>
    /// Each ActionAttribute on a transformer maps its ActionName to that class. Because keys ignore
    /// case, names that differ only in case share one entry, and a later class overwrites an
    /// earlier one.
    /// </summary>
    internal static IServiceCollection AddActionTransformers(this IServiceCollection services)
    {
        var actionTransformersMap = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        typeof(ActionTransformer).Assembly.GetTypes()
            .Where(t => typeof(ActionTransformer).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract)
            .ForEach(t =>
            {
                ScanActionTransformers(t, actionTransformersMap);
                // The class is registered both as itself and as IActionTransformer. This lets it
                // be resolved by the concrete type stored in the catalog, and also among all
                // IActionTransformer services.
                services.AddScoped(t).AddScoped(typeof(IActionTransformer), t);
            });

        // The catalog is built once, after the scan has filled the map, and is shared as a
        // singleton.
        services.AddSingleton(new ActionTransformersCatalog(actionTransformersMap.ToImmutableDictionary(StringComparer.OrdinalIgnoreCase)))
            .AddScoped<IActionTransformerFactory, ActionTransformerFactory>()
            .AddSingleton<IBuiltinActionTransformer, BuiltinActionTransformer>()
            .AddScoped<IActionsTransformer, ActionsTransformer>();

        services.AddAutoMapper(new[] { typeof(MappingProfile) });

        return services;
    }

    internal static IServiceCollection AddPropertyTransformers(this IServiceCollection services)
    {
        services.AddScoped<IEnumTypeHelper, EnumTypeHelper>();
        var typeTransformersMap = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        // Collection and non-collection transformers are kept in separate maps, so one kind name
        // can have a different transformer for each.
        var collectionTypeTransformersMap = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        typeof(PropertyTransformer).Assembly.GetTypes()
            .Where(t => typeof(PropertyTransformer).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract)
            .ForEach(t =>
            {
                ScanTransformers(t, typeTransformersMap, collectionTypeTransformersMap);
                services.AddScoped(t).AddScoped(typeof(IPropertyTransformer), t);
            });
        return services.AddScoped<IPropertyTransformerFactory, PropertyTransformerFactory>()
            .AddSingleton(
                new TransformersCatalog(typeTransformersMap.ToImmutableDictionary(StringComparer.OrdinalIgnoreCase),
                    collectionTypeTransformersMap.ToImmutableDictionary(StringComparer.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Attribute kinds are tried in a fixed order: EdmPrimitiveType, then EdmType, then GraphType.
    /// The first kind present on the class decides all of its keys, and the other kinds are
    /// ignored. Each attribute puts the class into the collection map or the plain map according to
    /// its IsCollection flag, keyed by the kind's name. For example, [EdmType(EdmTypeKind.Enum,
    /// false)] sets typeTransformersMap["Enum"].
    /// </summary>
    private static void ScanTransformers(Type t, Dictionary<string, Type> typeTransformersMap,
        Dictionary<string, Type> collectionTypeTransformersMap)
    {
        // Because inherit is false, only attributes declared on the class itself count, not those
        // on a base class.
        var attributes = t.GetCustomAttributes(typeof(TypeTransformerAttribute), false);
        var edmPrimitiveTypeAttributes = attributes.OfType<EdmPrimitiveTypeAttribute>();
        if (edmPrimitiveTypeAttributes != null && edmPrimitiveTypeAttributes.Any())
        {
            edmPrimitiveTypeAttributes?.ForEach(p =>
            {
                if (p.IsCollection)
                {
                    collectionTypeTransformersMap[p.TypeKind.ToString()] = t;
                }
                else
                {
                    typeTransformersMap[p.TypeKind.ToString()] = t;
                }
            });
            return;
        }

        var edmTypeAttributes = attributes.OfType<EdmTypeAttribute>();
        if (edmTypeAttributes != null && edmTypeAttributes.Any())
        {
            edmTypeAttributes?.ForEach(p =>
            {
                if (p.IsCollection)
                {
                    collectionTypeTransformersMap[p.TypeKind.ToString()] = t;
                }
                else
                {
                    typeTransformersMap[p.TypeKind.ToString()] = t;
                }
            });
            return;
        }

        var graphTypeAttributes = attributes.OfType<GraphTypeAttribute>();
        if (graphTypeAttributes != null && graphTypeAttributes.Any())
        {
            graphTypeAttributes?.ForEach(p =>
            {
                if (p.IsCollection)
                {
                    // Graph types are keyed by their name string, such as "cyverex.graph.schedule"
                    // or the catch-all "*".
                    collectionTypeTransformersMap[p.Type.ToString()] = t;
                }
                else
                {
                    typeTransformersMap[p.Type.ToString()] = t;
                }
            });
        }
    }

    private static void ScanActionTransformers(Type t,
        Dictionary<string, Type> actionTransformersMap)
    {
        var attributes = t.GetCustomAttributes(typeof(ActionAttribute), false);
        attributes.OfType<ActionAttribute>().ForEach(a => { actionTransformersMap[a.ActionName] = t; });
    }
}
