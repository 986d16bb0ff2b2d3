/*
 * JSON write converters for GraphObject values and for sequences of them. A single graph is
 * written as the JSON object of its property dictionary, so keys appear in that dictionary's sort
 * order and the graph's other members are not emitted. The collection converter writes an array
 * and hands each element back to the serializer with the same options. This lets a registered
 * JsonGraphConverter format every item.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using MoreLinq;

namespace Cyverex.ServiceManager.Reporting
{
    public class JsonGraphConverter : JsonConverter<GraphObject>
    {
        internal JsonGraphConverter()
        {
        }

        public override GraphObject Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options) => null;

        /// <summary>
        /// Also accepts types derived from GraphObject.
        /// </summary>
        public override bool CanConvert(Type typeToConvert)
        {
            return type.IsAssignableFrom(typeToConvert);
        }

        /// <summary>
        /// The cast throws InvalidCastException when Properties holds any other dictionary type.
        /// </summary>
        public override void Write(
            Utf8JsonWriter writer,
            GraphObject graph,
            JsonSerializerOptions options) =>
                JsonSerializer.Serialize(writer, (SortedDictionary<string, object>)graph.Properties, options);

        private static readonly Type type = typeof(GraphObject);
    }

    public class JsonGraphCollectionConverter : JsonConverter<IEnumerable<GraphObject>>
    {
        public override IEnumerable<GraphObject> Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options) => null;

        public override bool CanConvert(Type typeToConvert)
        {
            return type.IsAssignableFrom(typeToConvert);
        }

        public override void Write(
            Utf8JsonWriter writer,
            IEnumerable<GraphObject> graphs,
            JsonSerializerOptions options)
        {
            writer.WriteStartArray();

            graphs.ForEach(item => JsonSerializer.Serialize(
                writer, item, options));

            writer.WriteEndArray();
        }

        private static readonly Type type = typeof(IEnumerable<GraphObject>);
    }
}
