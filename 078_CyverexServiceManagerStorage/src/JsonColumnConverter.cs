/*
 * Turns JSON text stored in a column into property values and serializes values back. Reading
 * first tries a typed deserialize into the property's CLR type, then falls back to a schema-driven
 * graph conversion by property name and entity type name. Any exception during reading is logged
 * and yields null.
 */
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using log4net;
using Microsoft.OData.Edm;
using System;

namespace Cyverex.ServiceManager.Storage;

public class JsonColumnConverter : IJsonColumnConverter
{
    private readonly ILog logger;
    private readonly IGraphSerializer serializer;
    private readonly IJsonSerializer jsonserializer;
    private readonly IJsonGraphConverter jsonGraphSerializer;
    private readonly ISchema schema;

    public JsonColumnConverter(ILog logger, ISchema schema, IGraphSerializer serializer, IJsonSerializer jsonserializer, IJsonGraphConverter jsonGraphSerializer)
    {
        this.logger = logger;
        this.schema = schema;
        this.serializer = serializer;
        this.jsonserializer = jsonserializer;
        this.jsonGraphSerializer = jsonGraphSerializer;
    }

    public object? FromColumnValue(object? columnValue, Contracts.Models.PropDefinition propDefinition)
    {
        try
        {
            return DeserializeColumnValue(columnValue, propDefinition);
        }
        catch (Exception ex)
        {
            // The warning includes the raw column value to help trace bad data.
            logger.Warn($"Failed to deserialize value {columnValue} Error: {ex.Message}");
        }
        return null;
    }

    public object? ToColumnValue(object? nativeValue)
    {
        return serializer.Serialize(nativeValue, false);
    }

    private object? DeserializeColumnValue(object? columnValue, Contracts.Models.PropDefinition propDefinition)
    {
        var propertyType = propDefinition?.ClrType;
        // Non-string column values throw here, and FromColumnValue turns that into null.
        if (columnValue is not string str)
        {
            throw new NotImplementedException();
        }
        // Properties flagged Dynamic, or those with no CLR type, skip the typed path and go
        // straight to graph conversion.
        if (propertyType != null && !propDefinition.Type.HasFlag(Contracts.Models.PropertyType.Dynamic))
        {
            // A structured element type with no element properties defined is handed to the graph
            // converter instead of being deserialized by type.
            if (propDefinition.ElementType is IEdmStructuredType &&
                !(propDefinition.ElementProps?.Any() ?? false)) 
            {
                  return jsonGraphSerializer.ConvertValue(propDefinition.Name, propDefinition.EntityTypeName!, str);
            }
            try
            {
                // If the typed deserialize throws, the error is swallowed so the same text is
                // tried as a mixed-type graph conversion below.
                dynamic? dteCfg = jsonserializer.Deserialize(str, propertyType,false);
                return dteCfg;
            }
            catch
            {
                //try to convert as mixed type
            }
        }
        // With a null definition this line throws, and FromColumnValue catches that and returns
        // null.
        return jsonGraphSerializer.ConvertValue(propDefinition!.Name, propDefinition.EntityTypeName!, str);
    }
}
