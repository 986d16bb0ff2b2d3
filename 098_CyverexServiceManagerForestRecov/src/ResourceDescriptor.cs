/*
 * Defines the JSON shapes for virtual machine descriptions and for the image-mapping settings that
 * VMImageMapper reads. It also has a converter that stores any value wrapped in an object under a
 * single "value" property, so 5 is written as {"value": 5} and read back from it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace Cyverex.ServiceManager.ForestRecovery
{
    public class ParamValueConverter : JsonConverter
    {
        private const string NestedPropertyName = "value";

        public override bool CanConvert(Type objectType) => true;

        /// <summary>
        /// A JSON null yields null, and any other token that is not an object throws
        /// NotSupportedException. For an object, only the "value" property is converted to
        /// objectType. Other properties are ignored, and a missing "value" gives null.
        /// </summary>
        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;

            if (reader.TokenType != JsonToken.StartObject)
                throw new NotSupportedException();

            return Newtonsoft.Json.Linq.JObject.Load(reader)[NestedPropertyName]?.ToObject(objectType);
        }

        /// <summary>
        /// Wraps the serialized value under the same property name that ReadJson looks for, so
        /// whatever this writes can be read back.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            var obj = new Newtonsoft.Json.Linq.JObject();
            obj.Add(NestedPropertyName, Newtonsoft.Json.Linq.JToken.FromObject(value));
            obj.WriteTo(writer);
        }
    }

    public class VMDescriptor
    {
        /// <summary>
        /// Both Newtonsoft and System.Text.Json serialization write this enum by name.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
        public enum IPAllocationMethod
        {
            Static,
            Dynamic
        }

        public string name { get; set; }

        public string ipAddress { get; set; }

        public IPAllocationMethod allocationMethod { get; set; }

        public string size { get; set; }

        public VMImageDescriptor image { get; set; }
    }

    public class VMImageDescriptor
    {
        public string publisher { get; set; }
        public string offer { get; set; }
        public string sku { get; set; }
        public string version { get; set; }
    }

    internal class VMImageMapEntry
    {
        public string publisher { get; set; }
        public string offer { get; set; }
        public string sku { get; set; }
        /// <summary>
        /// Appended to sku when a small-disk image is requested; when it is null, nothing is
        /// appended.
        /// </summary>
        public string? smalldisk_postfix { get; set; }

        /// <summary>
        /// Appended to sku before any small-disk postfix when a core image is requested.
        /// </summary>
        public string? core_postfix { get; set; }
        public string version { get; set; }
        public VMImageMatch[] conditions { get; set; }
    }

    internal class VMImageMatch
    {
        /// <summary>
        /// Parsed by VMImageMapper as "from-to", where either end may be left empty.
        /// </summary>
        public string range { get; set; }
    }

    internal class VMImageVersionExtractor
    {
        /// <summary>
        /// The first pattern that matches the OS version string picks this extractor, and replace
        /// then rewrites the string into a plain version number.
        /// </summary>
        public string regexp { get; set; }
        public string replace { get; set; }
    }
}
