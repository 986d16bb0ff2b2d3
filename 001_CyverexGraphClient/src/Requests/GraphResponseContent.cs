using Cyverex.Graph.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.Graph.Client.Requests
{
    /// <summary>
    /// Graph response content
    /// </summary>
    public class GraphResponseContent : GraphResponseContentBase
    {
        private const string ContextName = "@odata.context";
        private const string NextLinkName = "@odata.nextLink";
        private const string ValueName = "value";
        private static readonly string[] KnownTokens;

        static GraphResponseContent()
        {
            KnownTokens = new string[] { ContextName, NextLinkName, ValueName };
            // Base.Build's binary search requires this sorted, case-insensitive order.
            Array.Sort(KnownTokens, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Factory method
        /// </summary>
        /// <param name="jObject"></param>
        /// <returns></returns>
        public static GraphResponseContent Create(JObject jObject)
        {
            // Gives null for a null object, which lets a batch item carry a missing body.
            if (jObject == null)
                return null;

            var ent = new GraphResponseContent();
            ent.Build(jObject);
            return ent;
        }

        /// <summary>
        /// Well-known tokens
        /// </summary>
        protected override string[] WellKnownTokens => KnownTokens;

        /// <summary>
        /// Builds the entity from JObject
        /// </summary>
        /// <param name="jObject"></param>
        protected override void Build(JObject jObject)
        {
            // The base pass runs first and stores every key outside the known tokens in
            // AdditionalData.
            base.Build(jObject);

            ODataContext = (jObject[ContextName] as JValue)?.Value?.ToString();
            ODataNextLink = (jObject[NextLinkName] as JValue)?.Value?.ToString();

            // The match ignores case so that a key such as "Value" is found even though the base
            // pass skipped it as known.
            var valueProp = jObject.Properties().FirstOrDefault(a => string.Equals(a.Name, ValueName, StringComparison.OrdinalIgnoreCase));
            if (valueProp != null)
            {
                // Only the exact lower-case "value" fills Value; a key differing in case goes back
                // into AdditionalData, since the base pass left it out.
                if (valueProp.Name == ValueName)
                {
                    // Arrays and objects with children are flattened one level into an array, so
                    // an empty array gives an empty array; a scalar becomes a one-item array.
                    if ((valueProp.Value?.HasValues ?? false) || valueProp.Value is JArray)
                        Value = valueProp.Value?.Values<object>()?.ToArray();
                    else
                        Value = new object[] {valueProp.Value?.Value<object>()};
                }
                else
                    AdditionalData[valueProp.Name] = valueProp.Value;
            }
        }

        /// <summary>
        /// ODataContext property for <see cref="GraphResponseContent"/>
        /// </summary>
        [JsonProperty(ContextName)]
        public string ODataContext { get; set; }

        /// <summary>
        /// ODataNextLink property for <see cref="GraphResponseContent"/>
        /// </summary>
        [JsonProperty(NextLinkName)]
        public string ODataNextLink { get; set; }

        /// <summary>
        /// Value property for <see cref="GraphResponseContent"/>
        /// </summary>
        [JsonProperty(ValueName)]
        public object[] Value { get; set; }
    }

    /// <summary>
    /// Generic content base class for both batching and standard requests
    /// </summary>
    public class GraphResponseContentBase
    {
        /// <summary>
        /// Keys ignore case, so two keys that differ only in case keep the last value read.
        /// </summary>
        private readonly Dictionary<string, object> _additionalData = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Well-known tokens
        /// </summary>
        protected virtual string[] WellKnownTokens => Cyverex.Graph.Common.Utils.EmptyArray<string>.Instance;

        /// <summary>
        /// Builds the entity from JObject
        /// </summary>
        /// <param name="jObject"></param>
        protected virtual void Build(JObject jObject)
        {
            foreach (var item in jObject)
            {
                // WellKnownTokens must be sorted with OrdinalIgnoreCase, or this search can miss a
                // known key and store it twice.
                if (Array.BinarySearch(WellKnownTokens, item.Key, StringComparer.OrdinalIgnoreCase) < 0)
                    AdditionalData[item.Key] = item.Value;
            }
        }

        /// <summary>
        /// AdditionalData property for <see cref="GraphResponseContentBase"/>
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, object> AdditionalData => _additionalData;
    }

    /// <summary>
    /// Graph response error
    /// </summary>
    public sealed class GraphResponseError
    {
        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("innerError")]
        public GraphResponseErrorDetails InnerError { get; set; }
    }
}
