using System.Collections.Generic;
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Office365.Contracts.Models
{
    /// <summary>
    /// The members of a Graph servicePrincipal that consent handling reads.
    /// </summary>
    public class ServicePrincipal
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("appId")]
        public string AppId { get; set; }

        [JsonProperty("appDisplayName")]
        public string AppDisplayName { get; set; }

        [JsonProperty("displayName")]
        public string DisplayName { get; set; }

        /// <summary>
        /// The delegated permissions the application exposes.
        /// </summary>
        [JsonProperty("publishedPermissionScopes")]
        public IEnumerable<PermissionScope> PublishedPermissionScopes { get; set; }
    }
}
