/*
 * A Json.NET converter that reads loosely typed JSON into JsonBlobStore objects, string-keyed
 * dictionaries and typed arrays; it never writes. Objects are populated member by member into a
 * blob's Data or into a dictionary. The first element of each array picks one CLR element type for
 * the whole array, which suits the exact-type getters in AdObjectExtensions. Arrays of objects are
 * deserialized again as JsonBlobStore[], using a second reader that CopyReader builds with the
 * original reader's settings.
 */
namespace Cyverex.PolicyManager.DB.ServiceAdoption
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    using global::Cyverex.PolicyManager.Model;

    #endregion Using Directives

    internal sealed class JsonBlobConverter : JsonConverter
    {
        #region Private Fields

        /// <summary>
        /// Shared result for every empty JSON array, so [] reads as a zero-length object[] whatever
        /// its intended element type.
        /// </summary>
        private static readonly object[] EmptyArray = new object[0];

        #endregion Private Fields

        #region Public Properties

        /// <summary>
        /// With CanWrite false, Json.NET writes these types with its default logic and does not
        /// call WriteJson.
        /// </summary>
        public override bool CanWrite
        {
            get
            {
                return false;
            }
        }

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Claiming object as well lets values declared as object, such as dictionary entries, be
        /// routed here whenever the serializer consults this converter.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(object)
                || typeof(IDictionary<string, object>).IsAssignableFrom(objectType)
                || typeof(JsonBlobStore).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            if (reader.TokenType == JsonToken.StartArray)
            {
                JArray jToken = JArray.Load(reader);
                if (!jToken.HasValues)
                {
                    return EmptyArray;
                }

                object result = null;

                // The first element alone picks the array type; later elements are converted to
                // it.
                switch (jToken.First.Type)
                {
                    case JTokenType.Object:
                        using (JsonReader jTokenReader = CopyReader(jToken, reader))
                        {
                            // Each element is read as a JsonBlobStore, and only its Data
                            // dictionary is kept.
                            result = serializer.Deserialize<JsonBlobStore[]>(jTokenReader).Select(a => a.Data).ToArray();
                        }
                        break;

                    case JTokenType.Integer:
                        // Gives int[] only when every element is an integer within int range. For
                        // example, [1, 3000000000] and [1, 2.5] both become double[].
                        result = jToken.All(t => t.Type == JTokenType.Integer && (double)t >= int.MinValue && (double)t <= int.MaxValue)
                            ? (object)jToken.ToObject<int[]>()
                            : jToken.ToObject<double[]>();
                        break;

                    case JTokenType.Float:
                        result = jToken.ToObject<double[]>();
                        break;

                    case JTokenType.String:
                        result = jToken.ToObject<string[]>();
                        break;

                    case JTokenType.Boolean:
                        result = jToken.ToObject<bool[]>();
                        break;

                    case JTokenType.Date:
                        result = jToken.ToObject<DateTimeOffset[]>();
                        break;

                    case JTokenType.Bytes:
                        result = jToken.ToObject<byte[]>();
                        break;

                    case JTokenType.Guid:
                        result = jToken.ToObject<Guid[]>();
                        break;

                    // Uri tokens are kept in their string form.
                    case JTokenType.Uri:
                        result = jToken.ToObject<string[]>();
                        break;

                    case JTokenType.TimeSpan:
                        result = jToken.ToObject<TimeSpan[]>();
                        break;

                    case JTokenType.None:
                    default:
                        break;
                }

                // An array whose first element is null, a nested array or another unhandled kind
                // is returned as the JArray itself.
                return result ?? jToken;
            }

            if (reader.TokenType == JsonToken.StartObject && typeof(JsonBlobStore).IsAssignableFrom(objectType))
            {
                // objectType needs a parameterless constructor that leaves Data non-null, so
                // Populate has a dictionary to fill.
                JsonBlobStore item = (JsonBlobStore)Activator.CreateInstance(objectType);
                serializer.Populate(reader, item.Data);
                return item;
            }

            if (reader.TokenType == JsonToken.StartObject && typeof(IDictionary<string, object>).IsAssignableFrom(objectType))
            {
                // Types that Dictionary<string, object> satisfies, such as IDictionary<string,
                // object>, get a plain Dictionary; any other concrete type is built by Activator.
                IDictionary<string, object> dictionary = objectType.IsAssignableFrom(typeof(Dictionary<string, object>))
                    ? new Dictionary<string, object>()
                    : (IDictionary<string, object>)Activator.CreateInstance(objectType);
                serializer.Populate(reader, dictionary);
                return dictionary;
            }

            // Scalars, and objects requested as other types, fall back to the serializer's default
            // reading.
            return serializer.Deserialize(reader);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// JArray.Load has already consumed the array from the original reader, so this makes a new
        /// reader over the buffered tokens. It copies the culture, date, float and depth settings
        /// so the nested read parses the same way, and sets CloseInput to false so disposing it
        /// closes no input.
        /// </summary>
        private static JsonReader CopyReader(JToken jToken, JsonReader reader)
        {
            JsonReader jsonReader = jToken.CreateReader();

            jsonReader.Culture = reader.Culture;
            jsonReader.DateParseHandling = reader.DateParseHandling;
            jsonReader.DateTimeZoneHandling = reader.DateTimeZoneHandling;
            jsonReader.DateFormatString = reader.DateFormatString;
            jsonReader.MaxDepth = reader.MaxDepth;
            jsonReader.FloatParseHandling = reader.FloatParseHandling;
            jsonReader.SupportMultipleContent = reader.SupportMultipleContent;
            jsonReader.CloseInput = false;

            return jsonReader;
        }

        #endregion Private Methods
    }
}
