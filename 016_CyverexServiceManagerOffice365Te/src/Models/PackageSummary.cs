/*
 * A policy package as returned for a user in JSON: its type, name, description and recommendation,
 * plus the policies it contains.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.Office365.Teams.Models
{
    public class PackageSummary
    {
        [JsonProperty("packageType")]
        public string PackageType { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("recommendationType")]
        public string RecommendationType { get; set; }

        /// <summary>
        /// The keys are the JSON property names found under "policies", and each value is read as a
        /// PackagePolicy.
        /// </summary>
        [JsonProperty("policies")]
        public Dictionary<string, PackagePolicy> Policies { get; set; }
    }
}
