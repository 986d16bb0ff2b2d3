using System;
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Office365.Contracts.Models
{
    /// <summary>
    /// A delegated permission an application exposes (Graph permissionScope).
    /// </summary>
    public class PermissionScope
    {
        [JsonProperty("id")]
        public Guid? Id { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }

        [JsonProperty("isEnabled")]
        public bool? IsEnabled { get; set; }

        /// <summary>
        /// "Admin" or "User": who may consent.
        /// </summary>
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("adminConsentDescription")]
        public string AdminConsentDescription { get; set; }

        [JsonProperty("adminConsentDisplayName")]
        public string AdminConsentDisplayName { get; set; }

        [JsonProperty("userConsentDescription")]
        public string UserConsentDescription { get; set; }

        [JsonProperty("userConsentDisplayName")]
        public string UserConsentDisplayName { get; set; }
    }
}
