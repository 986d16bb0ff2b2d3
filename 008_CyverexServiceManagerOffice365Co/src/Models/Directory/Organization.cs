using System.Collections.Generic;
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Office365.Contracts.Models
{
    /// <summary>
    /// The members of a Graph organization (tenant) that are read: its id and verified domains.
    /// </summary>
    public class Organization
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("displayName")]
        public string DisplayName { get; set; }

        [JsonProperty("verifiedDomains")]
        public IEnumerable<VerifiedDomain> VerifiedDomains { get; set; }
    }

    public class VerifiedDomain
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("isDefault")]
        public bool? IsDefault { get; set; }

        [JsonProperty("isInitial")]
        public bool? IsInitial { get; set; }
    }
}
