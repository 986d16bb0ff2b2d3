/*
 * Wraps Newtonsoft.Json with a fixed set of settings variants: camel-cased property names, enums
 * as strings, UTC dates, nulls omitted, and errors logged and skipped. The constructor builds each
 * variant from CreateDefaultSettings, and each public method picks one according to its flag. Null
 * input is passed through as null or default instead of being processed.
 */
namespace Cyverex.Agent.ForestRecovery.Common.Serialization
{
    using System.Collections.Generic;
    using System.IO;
    using Cyverex.Agent.ForestRecovery.Common.Contracts;
    using log4net;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using Newtonsoft.Json.Serialization;

    public sealed class JsonSerializer : IJsonSerializer
    {
        #region Private Fields

        private readonly ILog logger;

        /// <summary>
        /// All four variants share one converter list; formatSettings adds indentation,
        /// strictSettings drops the error handler so failures throw, and nullSettings keeps null
        /// values.
        /// </summary>
        private JsonSerializerSettings settings;
        private JsonSerializerSettings formatSettings;
        private JsonSerializerSettings strictSettings;
        private JsonSerializerSettings nullSettings;

        #endregion Private Fields

        #region Public Constructors

        public JsonSerializer(ILog logger)
        {
            this.logger = logger;

            List<JsonConverter> converters = new List<JsonConverter>
            {
                new StringEnumConverter(),
            };

            settings = CreateDefaultSettings(converters);
            formatSettings = CreateDefaultSettings(converters);
            formatSettings.Formatting = Formatting.Indented;
            strictSettings = CreateDefaultSettings(converters);
            strictSettings.Error = null;
            nullSettings = CreateDefaultSettings(converters);
            nullSettings.NullValueHandling = NullValueHandling.Include;
        }

        #endregion Public Constructors

        #region Public Methods

        public string Serialize<T>(T value, bool format)
        {
            if (value == null)
                return null;

            // format true selects indented output; otherwise the output is compact.
            return JsonConvert.SerializeObject(value, format ? formatSettings : settings);
        }

        public T Deserialize<T>(string value, bool includeNulls = false)
        {
            if (value == null)
                return default(T);

            // includeNulls selects the settings that include null values; both variants swallow
            // and log member errors.
            return JsonConvert.DeserializeObject<T>(value, includeNulls ? nullSettings : settings);
        }

        public T Deserialize<T>(Stream stream)
        {
            // Disposing the StreamReader also closes the caller's stream.
            using (var file = new StreamReader(stream))
            {
                using (JsonReader reader = new JsonTextReader(file))
                {
                    // A fresh Newtonsoft serializer is built from the default variant on each
                    // call.
                    return Newtonsoft.Json.JsonSerializer.CreateDefault(settings).Deserialize<T>(reader);
                }
            }
        }


        private JsonSerializerSettings CreateDefaultSettings(IList<JsonConverter> converters)
        {
            // Returns a new settings object on each call, so later edits to one variant do not
            // affect the others, though the converter list is shared by reference.
            return new JsonSerializerSettings()
            {
                // Contract Resolver Inputto lower case
                // Enforce lower case character inputs so changing non breaking.
                ContractResolver = new CamelCasePropertyNamesContractResolver(),

                TypeNameHandling = TypeNameHandling.None,
                Converters = converters,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                DateTimeZoneHandling = DateTimeZoneHandling.Utc,
                NullValueHandling = NullValueHandling.Ignore,
                MissingMemberHandling = MissingMemberHandling.Ignore,

                Error = (sender, args) =>
                {
                    // Marking the error handled makes Newtonsoft skip the failing member and carry
                    // on, so a partly invalid document still deserializes, and the failure is
                    // logged at info level.
                    args.ErrorContext.Handled = true;

                    logger.Info($"Json serialization failed: {args?.ErrorContext?.Error?.Message}");
                }
            };
        }

        #endregion Private Methods
    }
}
