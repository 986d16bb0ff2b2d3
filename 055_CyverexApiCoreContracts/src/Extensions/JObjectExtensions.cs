using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Cyverex.Graph.Common;

namespace Cyverex.Api.Core.Contracts.Extensions
{
    /// <summary>
    /// Extensions for Newtonsoft.Json.Linq.JObject
    /// </summary>
    public static class JObjectExtensions
    {
        /// <summary>
        /// Converts a JOject into a dictionary
        /// </summary>
        /// <param name="jObject">JObject to convert.</param>
        /// <returns>Dictionary</returns>
        public static Dictionary<string, object> ToDictionary(this JObject jObject)
        {
            // Keys are case-insensitive, so two properties differing only in case make
            // ToDictionary throw.
            return jObject.Children<JProperty>()
                          .ToDictionary(prop => prop.Name, prop => ToObject(prop.Value), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Helper to extract the JObject contents into basic objects
        /// </summary>
        /// <param name="obj">JObject to convert.</param>
        /// <returns>JToken</returns>
        private static object ToObject(object obj)
        {
            // Nested objects at this level are returned as their JSON text, not as dictionaries,
            // so the Object case below is not reached from here.
            if (obj is Newtonsoft.Json.Linq.JObject) // need to decode these first level for convenience only.
                return obj.ToString();

            var newton = (JToken)obj;
            switch (newton.Type)
            {
                case JTokenType.Object:
                    return newton.Children<JProperty>()
                                 .ToDictionary(prop => prop.Name, prop => ToObject(prop.Value), StringComparer.OrdinalIgnoreCase);
                case JTokenType.Array:
                    return ToArray((JArray)newton);
                default:
                    // Scalars unwrap to their CLR value; JSON null gives null.
                    return ((JValue)newton).Value;
            }
        }

        private static Dictionary<string, object> ToDictionary(Dictionary<string, object> obj)
        {
            return obj.ToDictionary((kvp) => kvp.Key, (kvp) =>
                kvp.Value is JObject || kvp.Value is JToken
                   ? ToObject(kvp.Value)
                   : kvp.Value, StringComparer.OrdinalIgnoreCase);
        }

        private static object ToArray(JArray array)
        {
            // An empty array becomes an empty string array regardless of the intended element
            // type.
            if (array.Count == 0)
                return Array.Empty<string>();

            var first = array[0];
            if (first is JValue)
            {
                // The element type is taken from the first item only; a null first value gives
                // no type.
                var t = ((JValue)first).Value?.GetType();
                if (typeof(DateTime) == t)
                {
                    // If the first item is a date every item is cast to DateTime, and a non-date
                    // later item throws.
                    return array.Select(z => (DateTime)z).ToArray();
                }
                else
                {
                    return array.Select(z => z.ToString()).ToArray();
                }
            }
            return array.Select(z => z.ToString()).ToArray(); // dictionary(JSON), JObject/JValue etc. all not supported.
        }
    }
}
