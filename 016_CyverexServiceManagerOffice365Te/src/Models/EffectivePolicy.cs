/*
 * One policy in effect for a user, mapped from JSON, together with the sources that assign it.
 */
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Office365.Teams.Models
{
    public class EffectivePolicy
    {
        [JsonProperty("policyName")]
        public string Name { get; set; }

        [JsonProperty("policyType")]
        public string Type { get; set; }

        [JsonProperty("policySource")]
        public PolicySource[] Source { get; set; }
    }
}
