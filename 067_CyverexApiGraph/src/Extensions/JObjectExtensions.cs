/*
 * Converts a parsed JSON object into a case-insensitive dictionary of plain .NET values, so
 * callers can read fields without Json.NET types. ToDictionary walks the top-level properties and
 * passes each value to ToObject. ToObject returns nested objects as JSON text, arrays as typed
 * arrays built by ToArray, and scalars as their raw CLR values.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.Api.Graph.Extensions
{
    internal static class JObjectExtensions
    {
        public static Dictionary<String, Object> ToDictionary(
            this JObject jObject)
        {
            // Keys compare case-insensitively, so two properties whose names differ only in case
            // make ToDictionary throw an ArgumentException.
            return jObject.Children<JProperty>()
              .ToDictionary(prop => prop.Name,
                            prop => ToObject(prop.Value), 
                            StringComparer.OrdinalIgnoreCase);
        }

        private static Object ToObject(Object obj)
        {
            if (obj is JObject)
            {
                // Nested objects are kept as JSON text and are not expanded, e.g. the value
                // {"a":1} becomes the string holding that JSON.
                return obj.ToString();
            }

            JToken value = (JToken)obj;
            switch (value.Type)
            {
                case JTokenType.Object:
                    Dictionary<String, Object> dicValue = value.Children<JProperty>()
                        .ToDictionary(prop => prop.Name,
                                     prop => ToObject(prop.Value),
                                     StringComparer.OrdinalIgnoreCase);
                    return dicValue;
                case JTokenType.Array:
                    JArray arrayObj = (JArray)value;
                    return ToArray(arrayObj);
                default:
                    JValue jValue = (JValue)value;
                    // A scalar gives its underlying value, such as a long, bool, DateTime or
                    // string, and JSON null gives null.
                    return jValue.Value;
            }
        }

        private static Dictionary<String, Object> ToDictionary(Dictionary<String, Object> obj)
        {
            return obj.ToDictionary(
               kvp => kvp.Key,
               kvp => (kvp.Value is JObject || kvp.Value is JToken) ? ToObject(kvp.Value) : kvp.Value,
               StringComparer.OrdinalIgnoreCase);
        }

        private static Object ToArray(JArray array)
        {
            if (array.Count == 0)
            {
                // An empty array becomes an empty string array rather than null.
                return new String[0];
            }

            var first = array[0];
            // The first element decides the element type for the whole array: if it is a date,
            // every element is cast to DateTime, otherwise every element becomes a string. If the
            // first value is null, every element becomes a string.
            if (first is JValue)
            {
                Type firstValueType = ((JValue)first).Value?.GetType();
                if (typeof(DateTime) == firstValueType)
                {
                    return array.Select(t => (DateTime)t).ToArray();
                }
                else
                {
                    return array.Select(t => ((Object)t).ToString()).ToArray();
                }
            }
            else
            {
                return array.Select(t => ((Object)t).ToString()).ToArray();
            }
        }
    }
}
