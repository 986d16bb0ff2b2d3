using System;
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Office365.Contracts.Models
{
    /// <summary>
    /// A Graph oAuth2PermissionGrant: the delegated scopes (space separated) a client principal holds on a
    /// resource principal, for all users or for one.
    /// </summary>
    public class Oauth2PermissionGrant
    {
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string Id { get; set; }

        [JsonProperty("clientId")]
        public string ClientId { get; set; }

        /// <summary>
        /// "AllPrincipals" or "Principal".
        /// </summary>
        [JsonProperty("consentType")]
        public string ConsentType { get; set; }

        [JsonProperty("principalId")]
        public string PrincipalId { get; set; }

        [JsonProperty("resourceId")]
        public string ResourceId { get; set; }

        [JsonProperty("scope")]
        public string Scope { get; set; }

        [JsonProperty("startTime", NullValueHandling = NullValueHandling.Ignore)]
        public DateTimeOffset? StartTime { get; set; }

        [JsonProperty("expiryTime", NullValueHandling = NullValueHandling.Ignore)]
        public DateTimeOffset? ExpiryTime { get; set; }
    }
}
