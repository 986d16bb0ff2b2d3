/*
 * Serializes any type assignable to IEnumerable<GraphObject> as a JSON array. Each element goes
 * back through the same options, so a GraphObject converter registered there applies to every
 * item. Reading returns null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using MoreLinq;

namespace Cyverex.ServiceManager.Graph.Serialization
{
    public class JsonGraphCollectionConverter
        : JsonConverter<IEnumerable<GraphObject>>
    {
        public override IEnumerable<GraphObject> Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options
        )
        {

            return null;
        }

        private static readonly Type type = typeof(IEnumerable<GraphObject>);

        /// <summary>
        /// Using assignability lets lists, arrays and other GraphObject enumerables use this
        /// converter, not only the exact interface type.
        /// </summary>
        public override bool CanConvert(Type typeToConvert) =>
            type.IsAssignableFrom(typeToConvert);

        public override void Write(
            Utf8JsonWriter writer,
            IEnumerable<GraphObject> graphs,
            JsonSerializerOptions options
        )
        {
            writer.WriteStartArray();

            graphs.ForEach(item => JsonSerializer.Serialize(writer, item, options));

            writer.WriteEndArray();
        }
    }
}
