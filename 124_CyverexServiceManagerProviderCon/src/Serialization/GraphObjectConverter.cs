/*
 * Reads loosely typed JSON into a graph model: objects become GraphObject instances, arrays become
 * typed arrays, and other values are left to the serializer. ReadJson looks at the current token.
 * Objects fill a GraphObject's Properties. Arrays are typed from their first element: integer
 * arrays are widened through ToIntegerArray, and object arrays are read again through a reader
 * built by CopyReader. Writing is left to the serializer's default behaviour.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cyverex.ServiceManager.Provider.Contracts.Serialization;

public class GraphObjectConverter : JsonConverter
{
    public override bool CanConvert(Type objectType)
    {
        // The converter claims plain object, any type assignable to a string-to-object dictionary,
        // and GraphObject with its subclasses.
        return objectType == typeof(object) ||
               typeof(IDictionary<string, object>).IsAssignableFrom(objectType) ||
               typeof(GraphObject).IsAssignableFrom(objectType);
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
        JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null)
        {
            return null;
        }

        if (reader.TokenType == JsonToken.StartArray)
        {
            var arr = JArray.Load(reader);
            // An empty array has no first element to choose a type from, so it becomes an empty
            // string array.
            if (!arr.HasValues) return Array.Empty<string>();
            object result = null;
            // The element type is taken from the first element; an integer array becomes long or
            // double when a later element needs it. Other mixed arrays may fail conversion.
            switch (arr.First.Type)
            {
                case JTokenType.Object:
                    // Object elements go back through the serializer so that each one becomes a
                    // GraphObject. The sub-reader keeps the outer reader's parse settings.
                    using (var arrayReader = CopyReader(arr, reader))
                    {
                        result = serializer.Deserialize<GraphObject[]>(arrayReader);
                    }
                    break;
                case JTokenType.Integer:
                    // For example, [1, 3000000000] gives long[] and [1, 2.5] gives double[].
                    result = ToIntegerArray(arr);
                    break;
                case JTokenType.Float:
                    result = arr.ToObject<double[]>();
                    break;
                case JTokenType.String:
                    result = arr.ToObject<string[]>();
                    break;
                case JTokenType.Boolean:
                    result = arr.ToObject<bool[]>();
                    break;
                case JTokenType.Date:
                    result = arr.ToObject<DateTimeOffset[]>();
                    break;
                case JTokenType.Bytes:
                    result = arr.ToObject<byte[]>();
                    break;
                case JTokenType.Guid:
                    result = arr.ToObject<Guid[]>();
                    break;
                case JTokenType.Uri:
                    result = arr.ToObject<string[]>();
                    break;
                case JTokenType.None:
                    break;
                case JTokenType.TimeSpan:
                    result = arr.ToObject<TimeSpan[]>();
                    break;
            }

            // Token types with no case, such as nested arrays or nulls, and None leave result
            // null, so the loaded JArray is returned unchanged.
            return result ?? arr;
        }

        if (reader.TokenType == JsonToken.StartObject)
        {
            var obj = default(GraphObject);
            // A requested GraphObject subclass is created through its parameterless constructor.
            // Every other requested type, including object and dictionaries, gets a plain
            // GraphObject.
            if (objectType != typeof(GraphObject) && typeof(GraphObject).IsAssignableFrom(objectType))
                obj = Activator.CreateInstance(objectType) as GraphObject;
            else
                obj = new GraphObject();

            if (obj != null)
            {
                // Populate reads the JSON members into the Properties collection rather than into
                // the object itself.
                serializer.Populate(reader, obj.Properties);
                return obj;
            }
        }
        // Scalars such as strings, numbers and booleans fall through to the serializer's normal
        // reading.
        return serializer.Deserialize(reader);
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// CanWrite is false, so the serializer writes values itself and never calls WriteJson.
    /// </summary>
    public override bool CanWrite => false;

    /// <summary>
    /// An array that starts with an integer becomes int[], long[] when a value is past the int
    /// range, or double[] when a later element has a fraction.
    /// </summary>
    public static object ToIntegerArray(JArray arr) =>
        arr.Any(t => t.Type == JTokenType.Float)
            ? arr.ToObject<double[]>()
            : arr.All(t => t.Type != JTokenType.Integer ||
                           ((long)t >= int.MinValue && (long)t <= int.MaxValue))
                ? arr.ToObject<int[]>()
                : arr.ToObject<long[]>();

    /// <summary>
    /// Creates a reader over an already loaded token and copies over the culture, date, float,
    /// depth and multiple-content settings, so nested values are parsed the way the outer reader
    /// would parse them.
    /// </summary>
    private static JsonReader CopyReader(JToken jToken, JsonReader reader)
    {
        var subReader = jToken.CreateReader();
        subReader.Culture = reader.Culture;
        subReader.DateParseHandling = reader.DateParseHandling;
        subReader.DateTimeZoneHandling = reader.DateTimeZoneHandling;
        subReader.DateFormatString = reader.DateFormatString;
        subReader.MaxDepth = reader.MaxDepth;
        subReader.FloatParseHandling = reader.FloatParseHandling;
        subReader.SupportMultipleContent = reader.SupportMultipleContent;
        subReader.CloseInput = false;
        return subReader;
    }
}
