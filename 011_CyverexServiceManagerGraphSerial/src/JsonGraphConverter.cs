/*
 * Writes a GraphObject as a JSON object made only of its Properties, in the dictionary's sorted
 * key order. Reading returns null for any input.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Graph.Serialization
{
    public class JsonGraphConverter : JsonConverter<GraphObject>
    {
        public override GraphObject Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options
        )
        {

            return null;
        }

        private static readonly Type type = typeof(GraphObject);

        public override bool CanConvert(Type typeToConvert) =>
            type.IsAssignableFrom(typeToConvert);

        /// <summary>
        /// Properties must be a SortedDictionary&lt;string, object&gt; at run time, or the cast
        /// throws InvalidCastException.
        /// </summary>
        public override void Write(
            Utf8JsonWriter writer,
            GraphObject graph,
            JsonSerializerOptions options
        ) => JsonSerializer.Serialize(writer, (SortedDictionary<string, object>)graph.Properties, options);
    }
}
