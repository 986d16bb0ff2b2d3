/*
 * Writes any GraphObject as its Properties dictionary, so the JSON is a plain object of property
 * names and values. Reading is disabled through CanRead, and ReadJson throws if it is called
 * directly.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Provider.Contracts.Serialization;

public class GraphObjectWriteConverter : JsonConverter
{
    public override bool CanConvert(Type objectType)
    {
        return typeof(GraphObject).IsAssignableFrom(objectType);
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
        JsonSerializer serializer)
    {
        throw new NotImplementedException();
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        if (value is GraphObject graphInstance)
        {
            serializer.Serialize(writer, graphInstance.Properties);
            return;
        }
        serializer.Serialize(writer, value);
    }

    public override bool CanWrite => true;
    public override bool CanRead => false;
}
