/*
 * Adapts a GraphObject wrapped in a PSGraphObject so PowerShell sees its entries as ordinary
 * properties. Property names and values come from the object itself, and type names come from the
 * schema when the object carries a type. A read of an unset property on an object that has a path
 * fetches it on demand: a navigation property is requested as its own resource or collection, and
 * any other property triggers one fetch of the whole record, which fills in every unset entry.
 * Initialize must supply the static services before type or value lookups run.
 */
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Microsoft.OData.Edm;
using System.Collections.ObjectModel;
using System.Management.Automation;

namespace Cyverex.ServiceManager.PowerShell;

public class PSGraphPropertyAdapter : PSPropertyAdapter
{
    /// <summary>
    /// Shared by every adapter instance and null until Initialize runs; schema drives type and
    /// navigation lookups, requestService performs the on-demand fetches.
    /// </summary>
    private static IRequestService requestService;
    private static ISchema schema;
    private static log4net.ILog logger;

    internal static void Initialize(IRequestService requestService, ISchema schema, log4net.ILog logger)
    {
        PSGraphPropertyAdapter.requestService = requestService;
        PSGraphPropertyAdapter.schema = schema;
        PSGraphPropertyAdapter.logger = logger;
    }

    /// <summary>
    /// Type names reported to PowerShell for nested graph objects and collections of them, in place
    /// of the underlying GraphObject types.
    /// </summary>
    readonly string graphTypeName = typeof(PSGraphObject).FullName;
    readonly string graphCollectionTypeName = typeof(PSGraphObject[]).FullName;

    public override Collection<PSAdaptedProperty> GetProperties(object baseObject)
    {
        var graph = GetGraph(baseObject);

        // Case-insensitive, so names that differ only in case collapse to a single adapted
        // property.
        var propNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        propNames.UnionWith(graph.GetPropertyNames());

        var adaptedProps = propNames
            .Select(e => new PSAdaptedProperty(e, default))
            .ToArray();

        var col = new Collection<PSAdaptedProperty>(adaptedProps);
        return col;
    }

    public override PSAdaptedProperty GetProperty(object baseObject, string propertyName)
    {
        var graph = GetGraph(baseObject);
        // Any name is accepted, even one the graph lacks; GetGraph here only rejects base objects
        // that are not PSGraphObject.
        var prop = new PSAdaptedProperty(propertyName, default);
        return prop;
    }

    public override string GetPropertyTypeName(PSAdaptedProperty adaptedProperty)
    {
        var graph = GetGraph(adaptedProperty.BaseObject);
        string typeName = null;
        // The schema is tried first: a structured property maps to the graph type name, a
        // collection of structured elements maps to the array name, and anything else maps to the
        // CLR type the schema reports.
        var structuredType = GetGraphType(graph);

        if (structuredType != null)
        {
            var edmProp = schema.GetProperty(structuredType, adaptedProperty.Name);

            if (edmProp != null)
            {
                if (edmProp.Type.IsStructured())
                {
                    typeName = graphTypeName;
                }
                else if (edmProp.Type.IsCollection()
                    && edmProp.Type.Definition.AsElementType() is IEdmStructuredType collType)
                {
                    typeName = graphCollectionTypeName;
                }
                else
                {
                    typeName = (schema.GetClrType(edmProp.Type.Definition))?.FullName;
                }
            }
        }

        // Fallback when the object has no type, the schema lacks the property or no CLR type is
        // known: the current local value decides, and a null value leaves the result null.
        if (string.IsNullOrEmpty(typeName))
        {
            var val = graph.Get(adaptedProperty.Name);

            if(val != null)
            {
                if(val is GraphObject)
                {
                    typeName = graphTypeName;
                }
                else if(val is IEnumerable<GraphObject> enumGraph)
                {
                    typeName = graphCollectionTypeName;
                }
                else
                {
                    typeName = val.GetType().FullName;
                }
            }
        }

        return typeName;
    }

    public override object GetPropertyValue(PSAdaptedProperty adaptedProperty)
    {
        var graph = GetGraph(adaptedProperty.BaseObject);
        return GetPropertyValue(graph, adaptedProperty.Name);
    }

    public override bool IsGettable(PSAdaptedProperty adaptedProperty)
    {
        var graph = GetGraph(adaptedProperty.BaseObject);
        // Every property is reported as gettable; the GetGraph call only throws
        // NotSupportedException for a foreign base object.
        return true;
    }

    public override bool IsSettable(PSAdaptedProperty adaptedProperty)
    {
        var graph = GetGraph(adaptedProperty.BaseObject);
        return true;
    }

    public override void SetPropertyValue(PSAdaptedProperty adaptedProperty, object value)
    {
        var graph = GetGraph(adaptedProperty.BaseObject);
        // The incoming PowerShell value is converted before it is stored on the graph.
        value = ShellObject.ToGraphObjectCompatibleValue(value);
        graph.Set(adaptedProperty.Name, value, true);
    }

    private static GraphObject GetGraph(object baseObject)
    {
        if (baseObject is not PSGraphObject graphAdapter)
        {
            throw new NotSupportedException();
        }

        return graphAdapter.BaseObject;
    }

    /// <summary>
    /// Returns null without consulting the schema when the graph carries no type name.
    /// </summary>
    private IEdmStructuredType GetGraphType(GraphObject graph)
    {
        var typeName = graph.GetObjectType();

        if (!string.IsNullOrEmpty(typeName))
        {
            return schema.GetStructuredType(typeName);
        }

        return null;
    }

    private IEdmNavigationProperty GetNavigationProperty(
        GraphObject graph, string name)
    {
        var graphType = GetGraphType(graph);

        if (graphType != null)
        {
            return schema.GetNavigationProperty(graphType, name);
        }

        return null;
    }

    private object GetPropertyValue(GraphObject resource, string name)
    {
        if (resource == null)
        {
            return null;
        }

        var val = resource.Get(name);

        if (val == null)
        {
            // A property explicitly set to null returns null with no fetch, unlike one that was
            // never set.
            if (resource.IsValueSet(name))
            {
                return null;
            }

            // Without a path nothing can be fetched, so the value stays null.
            var path = resource.GetObjectPath();

            if (!string.IsNullOrEmpty(path))
            {
                var navProp = GetNavigationProperty(resource, name);

                if (navProp != null)
                {
                    val = GetNavigationPropertyValue(path, navProp);
                }
                else
                {
                    // One fetch fills every unset property, then the requested name is read again
                    // from the graph.
                    ReadAllProps(path, resource);
                    val = resource.Get(name);
                }
            }

            // The fetched value, possibly null, is stored back on the graph.
            resource.Set(name, val, false);
        }

        if (val is GraphObject resVal)
        {
            return new PSObject(new PSGraphObject(resVal));
        }

        if (val is IEnumerable<GraphObject> resCol)
        {
            // Each element is wrapped separately; for example, a collection of three GraphObjects
            // becomes a PSObject array of length three.
            return resCol.Select(x => new PSObject(new PSGraphObject(x))).ToArray();
        }

        return val;
    }

    private object GetNavigationPropertyValue(string path, IEdmNavigationProperty property)
    {
        if (string.IsNullOrEmpty(path) || property == null)
        {
            return null;
        }

        // The navigation property name is appended to the owner's path to address the related
        // resource.
        path = GraphPath.Build(path, property.Name);

        try
        {
            // Collection-valued navigations use SearchAllAsync and are materialised into an array;
            // single-valued ones use TryGetAsync.
            if (property.Type.IsCollection())
            {
                var resCol = AsyncHelper.Run(() => requestService.SearchAllAsync(path));
                return resCol?.ToArray();
            }
            else
            {
                var res = AsyncHelper.Run(() => requestService.TryGetAsync(path));
                return res;
            }
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so the property reads as null instead of throwing
            // into the PowerShell pipeline.
            logger.Warn($"PS adapter: failed to get {path}", ex);
        }

        return null;
    }

    private void ReadAllProps(string path, GraphObject graph)
    {
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        // Reads missing props, because maybe a new property was added in PS while a prop was set.

        try
        {
            var res = AsyncHelper.Run(
                () => requestService.TryGetAsync(path));

            // A missing record is logged and leaves the graph unchanged.
            if (res is null)
            {
                logger.Warn($"PS adapter: unable to get props of {path}");
                return;
            }

            foreach (var kvp in res)
            {
                // Values already set locally, including explicit nulls, are kept; only unset ones
                // are filled from the fetched record.
                if (!graph.IsValueSet(kvp.Key))
                {
                    graph.Set(kvp.Key, kvp.Value, false);
                }
            }
        }
        catch (Exception ex)
        {
            logger.Warn($"PS adapter: failed to get all props {path}", ex);
        }
    }
}
