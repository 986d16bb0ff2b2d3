using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.Graph.Common.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cyverex.Graph.Client.Requests
{
    /// <summary>
    /// Base class for derived classes holding request/respose content
    /// </summary>
    public class GraphContent
    {
        /// <summary>
        /// Derived types override WellKnownTokens with a sorted array; an empty array here sends
        /// every key to AdditionalData.
        /// </summary>
        private static readonly string[] EmptyTokens = EmptyArray<string>.Instance;
        private readonly Dictionary<string, object> _additionalData = new Dictionary<string, object>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Constructor for the type.
        /// </summary>
        public GraphContent()
        {
        }

        /// <summary>
        /// Extended class to give method to determine top level tokens to exclude when building unknown tokens.
        /// </summary>
        protected virtual string[] WellKnownTokens
        {
            get { return EmptyTokens; }
        }

        /// <summary>
        /// Called during deserialization to build AdditionalData from any tokens not already exposed in the concrete type
        /// </summary>
        /// <param name="jObject"></param>
        protected virtual void Build(JObject jObject)
        {
            foreach (var token in jObject)
            {
                // Requires WellKnownTokens to be sorted with OrdinalIgnoreCase, or the binary
                // search can miss keys.
                if (Array.BinarySearch(WellKnownTokens, token.Key, StringComparer.OrdinalIgnoreCase) < 0)
                {
                    // A later duplicate key overwrites an earlier one.
                    AdditionalData[token.Key] = token.Value;
                }
            }
        }

        /// <summary>
        /// Gets additional data associated with the object.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, object> AdditionalData
        {
            get
            {
                return _additionalData;
            }
        }
    }
}
