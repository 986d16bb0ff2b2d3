using System.Collections.Generic;
using System.Security.Claims;
using Newtonsoft.Json;

namespace Cyverex.PolicyManager.Common.Security
{
    /// <summary>
    /// Represents a representation of <see cref="System.Security.Principal.IPrincipal"/>.
    /// </summary>
    public sealed class JsonPrincipal
    {
        /// <summary>
        /// Gets the principal type.
        /// </summary>
        [JsonProperty("authType")]
        public string AuthenticationType { get; set; }

        /// <summary>
        /// Gets the identities.
        /// </summary>
        [JsonProperty("extIds")]
        public List<JsonIdentity> Identities { get; set; }

        /// <summary>
        /// Converts this principal to a JSON string.
        /// </summary>
        /// <returns>The JSON representation of this object.</returns>
        public string ToJson()
        {
            // Property names come from the JsonProperty attributes, so renaming "authType" or
            // "extIds" breaks reading of strings written earlier.
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// Converts this principal to a secure JSON string.
        /// </summary>
        /// <returns>The JSON representation of this object.</returns>
        public string ToSecureJson()
        {
            // The plain JSON is passed through DiffieHellman.EcDiffieHellman; FromSecureJson must
            // apply the matching DcDiffieHellman to read it back.
            return DiffieHellman.EcDiffieHellman(this.ToJson());
        }

        /// <summary>
        /// Converts the specified JSON string to <see cref="JsonPrincipal"/>.
        /// </summary>
        /// <param name="jsonString">The JSON string to parse.</param>
        /// <returns>The specified object.</returns>
        public static JsonPrincipal FromJson(string jsonString)
        {
            // Returns null for an empty or "null" JSON string, and throws on malformed JSON.
            return JsonConvert.DeserializeObject<JsonPrincipal>(jsonString);
        }

        /// <summary>
        /// Converts the specified JSON string to <see cref="JsonPrincipal"/>.
        /// </summary>
        /// <param name="json">The secured JSON string to parse.</param>
        public static JsonPrincipal FromSecureJson(string json)
        {
            // Reverses ToSecureJson: the input is first passed through DcDiffieHellman, then
            // parsed as plain JSON.
            return JsonPrincipal.FromJson(DiffieHellman.DcDiffieHellman(json));
        }
    }
}
