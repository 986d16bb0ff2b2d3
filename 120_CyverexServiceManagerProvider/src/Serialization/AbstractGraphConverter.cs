/*
 * Deserializes JSON into the concrete subclass that an abstract GraphObject type stands for. It
 * reads the "objectType" property of the incoming object, asks the schema for the matching CLR
 * type, creates an instance of it and lets the serializer fill its members. Writing is not
 * supported, so serialization of these types falls back to Json.NET's default behaviour.
 */
using Cyverex.ServiceManager.Provider.Contracts.Exceptions;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace Cyverex.ServiceManager.Provider.Serialization;

public class AbstractGraphConverter : JsonConverter
{
    #region Field(s)
    private readonly ISchema schema;
    #endregion
    #region Init
    public AbstractGraphConverter(ISchema schema)
    {
        this.schema = schema;
    }
    #endregion
    #region JsonConverter
    public override bool CanConvert(Type objectType)
    {
        // Concrete GraphObject types are not claimed, so they deserialize through the normal
        // contract.
        return objectType.IsAbstract &&
            objectType.IsSubclassOf(typeof(GraphObject));
    }
    /// <summary>
    /// JObject.Load consumes the whole object from the reader, so Populate reads from a fresh
    /// reader over the buffered JObject instead.
    /// </summary>
    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
    {
        // Only objects.
        if (reader.TokenType != JsonToken.StartObject)
        {
            // A JSON null, an array or a primitive yields null rather than an exception.
            return null;
        }

        // Load.
        var item = JObject.Load(reader);

        // Let's figure out the real type we need for this thing.
        var discriminatorProperty = item.GetValue("objectType", StringComparison.OrdinalIgnoreCase);
        // The lookup ignores case, so "ObjectType" also matches, while a non-string value such as
        // a number counts as missing.
        if (discriminatorProperty is null || discriminatorProperty.Type != JTokenType.String)
        {
            throw new MissingPropertyException("objectType");
        }

        // Get the type.
        var type = this.schema.GetClrType(discriminatorProperty.ToString());
        // A name the schema cannot resolve is rejected here before Activator.CreateInstance is
        // reached.
        if (type is null)
        {
            throw new UnknownTypeException(discriminatorProperty.ToString());
        }

        // Instantiate.
        var graphObject = Activator.CreateInstance(type);

        // Deserialize.
        serializer.Populate(item.CreateReader(), graphObject);

        // Done.
        return graphObject;
    }
    /// <summary>
    /// Returning false means Json.NET never calls WriteJson and serializes these objects itself.
    /// </summary>
    public override bool CanWrite => false;
    public override void WriteJson(JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
    {
        throw new NotSupportedException();
    }
    #endregion
}
