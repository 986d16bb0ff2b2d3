/*
 * Two Json.NET converters for List<T> that accept either one value or an array on read. They
 * differ only in writing: SingleOrArrayConverter unwraps a one-item list to its bare value, while
 * SingleOrArrayWriteConverter always writes an array.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cyverex.PolicyManager.Common
{
    public class SingleOrArrayConverter<T> : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            // Applies only to exactly List<T>, not to arrays or other collection types.
            return objectType == typeof(List<T>);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // For example, reading "a" gives ["a"], "  " gives an empty list, and ["a","b"] gives
            // both items; any other token is converted to T.
            JToken token = JToken.Load(reader);

            if (token.Type == JTokenType.Array)
            {
                // An array - return the list as normal
                return token.ToObject<List<T>>();
            }
            else if (token.Type == JTokenType.String && string.IsNullOrWhiteSpace(token.Value<string>()))
            {
                // An empty string - return an empty list
                return new List<T>();
            }
            else
            {
                // Everything else - create a list containing just the value
                return new List<T> { token.ToObject<T>() };
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var array = (List<T>)value;
            // A one-item list is written as its only element, so ["x"] becomes "x" while empty and
            // longer lists stay arrays; reading "x" back restores ["x"].
            if (array.Count == 1)
                value = array[0];
            serializer.Serialize(writer, value);
        }

        public override bool CanWrite => true;
    }

        public class SingleOrArrayWriteConverter<T> : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(List<T>);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JToken token = JToken.Load(reader);

            if (token.Type == JTokenType.Array)
            {
                // An array - return the list as normal
                return token.ToObject<List<T>>();
            }
            else if (token.Type == JTokenType.String && string.IsNullOrWhiteSpace(token.Value<string>()))
            {
                // An empty string - return an empty list
                return new List<T>();
            }
            else
            {
                // Everything else - create a list containing just the value
                return new List<T> { token.ToObject<T>() };
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var array = (List<T>)value;
            // Every list, including a one-item list such as ["x"], is written as a JSON array;
            // only the reading side accepts a bare value.
            if (array.Count == 1)
                value = array;
            serializer.Serialize(writer, value);
        }

        public override bool CanWrite => true;
    }
}
