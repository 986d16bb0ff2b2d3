using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Security.Principal;
using Cyverex.PolicyManager.Common.Properties;
using Newtonsoft.Json;

namespace Cyverex.PolicyManager.Common.Security
{
    /// <summary>
    /// Represents a simple claims-based identity.
    /// </summary>
    public class JsonIdentity
    {
        /// <summary>
        /// Gets the identity type.
        /// </summary>
        [JsonProperty("type")]
        public string Type { get; set; }


        /// <summary>
        /// Gets the claims.
        /// </summary>
        [JsonProperty("claims")]
        public List<JsonClaim> Claims { get; set; }

        /// <summary>
        /// Converts this identity to a JSON string.
        /// </summary>
        /// <returns>The JSON representation of this object.</returns>
        public string ToJson()
        {
            // Uses the short JSON keys from the attributes below; FromJson depends on the same
            // keys.
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// Converts the specified JSON string to <see cref="JsonIdentity"/>.
        /// </summary>
        /// <param name="jsonString">The JSON string to parse.</param>
        /// <returns>The specified object.</returns>
        public static JsonIdentity FromJson(string jsonString)
        {
            // Returns null when the input is empty or "null", and throws on malformed JSON.
            return JsonConvert.DeserializeObject<JsonIdentity>(jsonString);
        }
    }

    /// <summary>
    /// Represents a simple claim.
    /// </summary>
    public class JsonClaim
    {
        /// <summary>
        /// Gets or sets the issuer.
        /// </summary>
        [JsonProperty("i")]
        public string Issuer { get; set; }

        /// <summary>
        /// Gets or sets the original issuer.
        /// </summary>
        [JsonProperty("oi")]
        public string OriginalIssuer { get; set; }

        /// <summary>
        /// Gets or sets the claim properties.
        /// </summary>
        [JsonProperty("P")]
        public List<JsonClaimProperty> Properties { get; set; }

        /// <summary>
        /// Gets or sets the claim type.
        /// </summary>
        [JsonProperty("t")]
        public string Type { get; set; }

        /// <summary>
        /// Gets or sets the claim value.
        /// </summary>
        [JsonProperty("V")]
        public string Value { get; set; }

        /// <summary>
        /// Gets or sets the claim value type.
        /// </summary>
        [JsonProperty("vt")]
        public string ValueType { get; set; }
    }

    /// <summary>
    /// Represents a claim property.
    /// </summary>
    public class JsonClaimProperty
    {
        /// <summary>
        /// Gets or sets the claim property name.
        /// </summary>
        [JsonProperty("n")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the claim property value.
        /// </summary>
        [JsonProperty("v")]
        public string Value { get; set; }
    }
}
