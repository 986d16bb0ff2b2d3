/*
 * Parses a web action's form schema JSON into per-property descriptions, which tell
 * WebActionExecutor which form fields reference objects. Create normalizes the text with FixJsonEx
 * and deserializes it, which captures every top-level property in AdditionalData. It then calls
 * Initialize to build Properties from the "properties" object. Properties stays empty until
 * Initialize runs.
 */
using Cyverex.Graph.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.Api.Core.Executors
{
    internal sealed class WebActionPropertySchema
    {
        private readonly List<Guid> _targetRuleIds = new List<Guid>();

        private WebActionPropertySchema()
        {
        }

        public string Name { get; private set; }

        public string Type { get; private set; }

        public List<Guid> TargetRuleIds => _targetRuleIds;

        /// <summary>
        /// Reads type as text when it is a plain value, and TargetRuleId as either one value or an
        /// array of values. Each value must parse as a GUID, or the Guid constructor throws
        /// FormatException. Array items that are not plain values are skipped. An absent
        /// TargetRuleId leaves the list empty, and PreProcessAttributes treats such a field as
        /// plain text.
        /// </summary>
        public static WebActionPropertySchema FromJObject(string name, JObject jObject)
        {
            ExceptionHelper.CheckArgumentNotNull(name, "name");

            WebActionPropertySchema schema = new WebActionPropertySchema();
            schema.Name = name;
            schema.Type = (jObject["type"] as JValue)?.Value?.ToString();
            JToken targetTokens = jObject["TargetRuleId"];
            if (targetTokens is JValue)
            {
                schema._targetRuleIds.Add(new Guid(((JValue)targetTokens).Value.ToString()));
            }
            else if (targetTokens is JArray)
            {
                foreach (var jvalue in targetTokens.OfType<JValue>())
                {
                    schema._targetRuleIds.Add(new Guid(jvalue.Value.ToString()));
                }
            }

            return schema;
        }
    }

    internal sealed class WebActionSchema
    {
        private readonly Dictionary<string, object> _additionalData = new Dictionary<string, object>();

        private readonly Dictionary<string, WebActionPropertySchema> _properties = new Dictionary<string, WebActionPropertySchema>();

        /// <summary>
        /// The class has no other serializable members, so every top-level JSON property of the
        /// schema is captured here.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, object> AdditionalData => _additionalData;

        [JsonIgnore]
        public Dictionary<string, WebActionPropertySchema> Properties => _properties;

        /// <summary>
        /// Entries of "properties" whose value is not a JSON object are ignored. Without a
        /// "properties" object the map stays empty.
        /// </summary>
        private void Initialize()
        {
            object obj;
            AdditionalData.TryGetValue("properties", out obj);
            JObject propertiesObject = obj as JObject;

            if (propertiesObject != null)
            {
                foreach (JProperty jp in propertiesObject.OfType<JProperty>())
                {
                    if (jp.Value is JObject)
                    {
                        WebActionPropertySchema schema = WebActionPropertySchema.FromJObject(jp.Name, (JObject)jp.Value);
                        _properties[schema.Name] = schema;
                    }
                }
            }
        }

        public static WebActionSchema Create(string str)
        {
            ExceptionHelper.CheckArgumentNotNull(str, "str");
            str = PolicyManager.Common.AttrPolicyHelper.AttributePolicyHelprer.FixJsonEx(str);
            var actSchema = JsonConvert.DeserializeObject<WebActionSchema>(str);
            actSchema.Initialize();
            return actSchema;
        }
    }
}
