/*
 * Defines the JSON shapes for rule execution results and web action schemas, read with
 * Newtonsoft.Json. Any JSON property with no matching C# member lands in an extension-data
 * dictionary. That is how WebActionSchema gets its whole payload, because its only other member is
 * ignored by the serializer. WebActionSchema.Create deserializes the text and then calls
 * Initialize, which walks the "properties" object and turns each nested object into a
 * WebActionPropertySchema keyed by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Cyverex.Graph.Common;
using Cyverex.PolicyManager.Common.AttrPolicyHelper;

namespace Cyverex.Api.Graph.AdminService
{
    internal sealed class RuleExecutionResult
    {
        // ReSharper disable UnusedMember.Global
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public string Error { get; set; }
        public string RuleName { get; set; }
        public string Status { get; set; }
        public string Operation { get; set; }

        /// <summary>
        /// Collects every JSON property beyond the six named ones, so extra fields survive a
        /// deserialize and serialize round trip.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, object> AdditionalData
        {
            get { return _additionalData; }
        }

        private readonly Dictionary<string, object> _additionalData = new Dictionary<string, object>();
    }

    internal sealed class WebActionPropertySchema
    {
        private WebActionPropertySchema()
        {
        }

        // ReSharper disable UnusedAutoPropertyAccessor.Local
        public string Name { get; private set; }
        public string Type { get; private set; }

        private readonly List<Guid> _targetRuleIds = new List<Guid>();
        public List<Guid> TargetRuleIds
        {
            get { return _targetRuleIds; }
        }
        // ReSharper restore UnusedAutoPropertyAccessor.Local

        public static WebActionPropertySchema FromJObject(string name, JObject jObject)
        {
            ExceptionHelper.CheckArgumentNotNull(name, "name");

            var p = new WebActionPropertySchema { Name = name };

            {
                // A token that is not a value, such as a nested object or a missing key, leaves
                // Type null. Concatenating with String.Empty turns a JSON null into an empty
                // string.
                var token = jObject["type"];
                var value = token as JValue;
                if (null != value)
                    p.Type = value.Value + String.Empty;
            }

            {
                // TargetRuleId may be one Guid string or an array of them, so an array of two Guid
                // strings adds two entries. Any other token, including a missing key, leaves the
                // list empty, and text that is not a Guid makes new Guid throw FormatException.
                var token = jObject["TargetRuleId"];
                if (token is JValue)
                    p._targetRuleIds.Add(new Guid(((token as JValue)).Value + String.Empty));
                else if (token is JArray)
                {
                    foreach (var value in JArray.Parse(token + String.Empty))
                        p._targetRuleIds.Add(new Guid(value + String.Empty));
                }
            }

            return p;
        }
    }

    internal sealed class WebActionSchema
    {
        private readonly Dictionary<string, object> _additionalData = new Dictionary<string, object>();

        [JsonExtensionData]
        public Dictionary<string, object> AdditionalData
        {
            get { return _additionalData; }
        }

        private readonly Dictionary<string, WebActionPropertySchema> _properties = new Dictionary<string, WebActionPropertySchema>();
        [JsonIgnore]
        public Dictionary<string, WebActionPropertySchema> Properties
        {
            get { return _properties; }
        }

        private void Initialize()
        {
            object obj;
            // AdditionalData is filled only by deserialization, so this must run after JsonConvert
            // has populated the instance. A missing or non-object "properties" entry leaves
            // Properties empty.
            AdditionalData.TryGetValue("properties", out obj);
            {
                var jObject = obj as JObject;
                if (null != jObject)
                {
                    // ReSharper disable LoopCanBeConvertedToQuery
                    foreach (var jProp in jObject.OfType<JProperty>())
                    {
                        // Entries whose value is not an object are skipped, so
                        // {"a":{"type":"string"},"b":5} yields only "a".
                        var subJObject = jProp.Value as JObject;
                        if (null != subJObject)
                        {
                            var pSchema = WebActionPropertySchema.FromJObject(jProp.Name, subJObject);
                            // The indexer assignment makes a repeated name replace the earlier
                            // schema instead of throwing.
                            _properties[pSchema.Name] = pSchema;
                        }
                    }
                    // ReSharper restore LoopCanBeConvertedToQuery
                }
            }
        }

        #region Static Section

        public static WebActionSchema Create(string str)
        {
            ExceptionHelper.CheckArgumentNotNull(str, "str");

            str = AttributePolicyHelprer.FixJsonEx(str);
            var rv = JsonConvert.DeserializeObject<WebActionSchema>(str);
            rv.Initialize();
            return rv;
        }

        #endregion
    }
}
