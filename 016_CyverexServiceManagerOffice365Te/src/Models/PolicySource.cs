/*
 * One assignment behind an effective policy, read from JSON: how it was assigned, which policy
 * name and type, and a reference string.
 */
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Office365.Teams.Models
{
    public class PolicySource
    {
        [JsonProperty("assignmentType")]
        public string AssignmentType { get; set; }

        [JsonProperty("policyName")]
        public string PolicyName { get; set; }

        [JsonProperty("policyType")]
        public string PolicyType { get; set; }

        [JsonProperty("reference")]
        public string Reference { get; set; }
    }
}
