/*
 * Holds the token response fields read from JSON under the snake_case names in the JsonProperty
 * attributes; every value, including expires_in and not_before, is kept as a string without
 * conversion.
 */
using Newtonsoft.Json;

namespace Cyverex.Agent.ForestRecovery.Client.Models
{
    public class AuthenticationToken
    {
        [JsonProperty("expires_in")]
        public string ExpiresIn { get; set; }

        [JsonProperty("scope")]
        public string Scope { get; set; }

        [JsonProperty("not_before")]
        public string NotBefore { get; set; }

        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("refresh_token")]
        public string Refresh_token { get; set; }

        [JsonProperty("id_token")]
        public string IdToken { get; set; }
    }
}
