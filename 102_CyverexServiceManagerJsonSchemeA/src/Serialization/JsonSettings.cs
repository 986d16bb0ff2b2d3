/*
 * Builds the shared Json.NET settings: camel-cased property and enum names, indented output, nulls
 * skipped on write and unknown JSON members ignored on read.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace Cyverex.ServiceManager.JsonScheme.Api.Serialization
{
    internal class JsonSettings
    {
        /// <summary>
        /// Expression-bodied, so every read returns a fresh settings object that callers may change
        /// without affecting others.
        /// </summary>
        public static JsonSerializerSettings Default => new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            Formatting = Formatting.Indented,
            Converters = new List<JsonConverter>
            {
                new StringEnumConverter
                {
                    // Enums are written as camel-cased names instead of numbers.
                    NamingStrategy = new CamelCaseNamingStrategy()
                }
            }
        };
    }
}
