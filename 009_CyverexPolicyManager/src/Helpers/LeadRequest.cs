/*
 * JSON body posted to the lead service. Each JsonProperty name is the key sent on the wire, and
 * Api and ProductId carry defaults unless a caller sets them.
 */
using Newtonsoft.Json;

namespace Cyverex.PolicyManager.Helpers
{
    public class LeadRequest
    {
        [JsonProperty("api")]
        public string Api { get; set; } = "v1";

        /// <summary>
        /// Sent under the key "operation"; SendInstallationData fills it with a LeadAction value's
        /// name.
        /// </summary>
        [JsonProperty("operation")]
        public string Action { get; set; }

        [JsonProperty("fqdn")]
        public string Fqdn { get; set; }

        [JsonProperty("install")]
        public string Install { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("company")]
        public string Company { get; set; }

        [JsonProperty("meta")]
        public string Metadata { get; set; }

        [JsonProperty("metaFull")]
        public string FullMetadata { get; set; }

        [JsonProperty("licenseKey")]
        public string LicenseKey { get; set; }

        [JsonProperty("lead_source")]
        public string LeadSource { get; set; }

        [JsonProperty("token")]
        public string Token { get; set; }

        [JsonProperty("productId")]
        public string ProductId { get; set; } = "CyverexAdmin";
    }
}
