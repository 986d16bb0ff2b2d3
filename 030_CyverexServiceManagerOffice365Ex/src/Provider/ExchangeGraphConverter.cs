/*
 * Converts Exchange JSON into graph objects and graph objects back into Exchange form.
 * ToGraphObject delegates parsing to the common converter and takes the id from the key converter.
 * It then strips OData link properties and properties with empty values. FromGraphObject rebuilds
 * the object recursively with Pascal-cased property names and an "@odata.type" annotation.
 * ConvertValue and SetDynamicProps pass straight through to the common converter.
 */
using System.Linq;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Office365.Exchange.Serialization;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using MoreLinq;

namespace Cyverex.ServiceManager.Office365.Exchange.Provider;

public class ExchangeGraphConverter : IExchangeGraphConverter
{
    /// <summary>
    /// OData navigation annotations that are removed from every converted read result.
    /// </summary>
    private static readonly string[] ignoredProps = {"@odata.editLink", "@odata.id"};
    private readonly IJsonGraphConverter commonconverter;
    private readonly IExchangeKeyConverter keyConverter;
    private readonly ILog logger;

    public ExchangeGraphConverter(ILog logger, IJsonGraphConverter commonconverter,
        IExchangeKeyConverter keyConverter)
    {
        this.logger = logger;
        this.commonconverter = commonconverter;
        this.keyConverter = keyConverter;
    }

    public GraphObject ToGraphObject(object jsonObject, string typeName)
    {
        var graph = commonconverter.ToGraphObject(jsonObject, typeName);
        var idObject = keyConverter.FromNative(graph, typeName);
        // When the key converter yields null, the id set by the common converter is kept.
        if (idObject != null) graph.SetId(idObject.ToString());
        return Normalize(graph);
    }

    public object ConvertValue(string propName, string typeName, string jsonValue)
    {
        return commonconverter.ConvertValue(propName, typeName, jsonValue);
    }

    public GraphObject FromGraphObject(GraphObject source)
    {
        return ConvertGraphObject(source);
    }

    public void SetDynamicProps(GraphObject entity, GraphObject dynamicProps)
    {
        commonconverter.SetDynamicProps(entity, dynamicProps);
    }

    private GraphObject ConvertGraphObject(GraphObject source)
    {
        var typeName = source.GetObjectType();
        var graph = new GraphObject();
        // Nested objects and arrays of objects are converted depth-first, so every level gets
        // Pascal-cased keys and its own type annotation.
        foreach (var prop in source)
        {
            var value = prop.Value;
            if (value is GraphObject obj)
                value = ConvertGraphObject(obj);
            else if (value is IEnumerable<GraphObject> objs)
                value = objs.Select(g => ConvertGraphObject(g)).ToArray();
            graph.Set(prop.Key.Pascalize(), value);
        }

        if (typeName != null)
        {
            // The annotation takes a leading "#", so type "microsoft.exo.mailbox" becomes
            // "#microsoft.exo.mailbox".
            graph.Set("@odata.type", "#" + typeName, false);
            graph.Remove("objectType");
        }

        return graph;
    }

    private static GraphObject Normalize(GraphObject graphObject)
    {
        if (graphObject == null) return graphObject;

        foreach (var ig in ignoredProps) graphObject.Remove(ig);

        return RemoveEmptyValues(graphObject);
    }

    private static GraphObject RemoveEmptyValues(GraphObject graphObject)
    {
        // Keys are collected into an array before removal so the property collection is not
        // modified while it is being enumerated.
        graphObject.Properties
            .Where(a => IsValidReadValue(a.Value) == false)
            .Select(a => a.Key)
            .ToArray()
            .ForEach(a => graphObject.Remove(a));
        return graphObject;
    }

    private static bool IsValidReadValue(object value)
    {
        if (value == null) return false;
        if (value is string str && str.Length == 0) return false;
        // A nested object counts as empty when all its values are null. This includes an object
        // with no properties, because All is true on an empty set.
        if (value is GraphObject obj) return !obj.Properties.All(a => a.Value == null);

        // Only empty collections of graph objects are dropped; empty collections of other element
        // types are kept.
        if (value is IEnumerable<GraphObject> objs)
            if (objs.Count() == 0)
                return false;
        return true;
    }
}
