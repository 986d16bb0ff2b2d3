namespace Cyverex.ServiceManager.Licensing.Models
{
    using Newtonsoft.Json;

    /// <summary>
    /// Represents a lead request.
    /// </summary>
    public class LeadRequest
    {
        /// <summary>
        /// Gets or sets name of the action performed.
        /// </summary>
        /// <example>Register</example>
        [JsonProperty(PropertyName = "operation")]
        public string? Action { get; set; }

        /// <summary>
        /// Gets or sets fully qualified domain name of the computer.
        /// </summary>
        [JsonProperty(PropertyName = "fqdn")]
        public string? Fqdn { get; set; }

        /// <summary>
        /// Gets or sets value that indicates how installation was perfomed.
        /// </summary>
        /// <example>Install</example>
        [JsonProperty(PropertyName = "install")]
        public string? Install { get; set; }

        /// <summary>
        /// Gets or sets email address collected for trial or updates.
        /// </summary>
        [JsonProperty(PropertyName = "email")]
        public string? Email { get; set; }

        /// <summary>
        /// Gets or sets company name collected together with email address.
        /// </summary>
        [JsonProperty(PropertyName = "company")]
        public string? Company { get; set; }

        /// <summary>
        /// Gets or sets metadata that represents versions and components info.
        /// </summary>
        /// <example>{ "Core": "2.7.2" }</example>
        [JsonProperty(PropertyName = "meta")]
        public string? Metadata { get; set; }

        /// <summary>
        /// Gets or sets metadata that represents detailed versions and components info.
        /// </summary>
        [JsonProperty(PropertyName = "metaFull")]
        public string? FullMetadata { get; set; }

        /// <summary>
        /// Gets or sets user supplied license key.
        /// </summary>
        [JsonProperty(PropertyName = "licenseKey")]
        public string? LicenseKey { get; set; }

        /// <summary>
        /// Gets or sets value that indicates where did lead come from.
        /// </summary>
        /// <example>TRIAL-GUARD</example>
        [JsonProperty(PropertyName = "lead_source")]
        public string? LeadSource { get; set; }

        /// <summary>
        /// Gets or sets a token identifying the tenant, optional.
        /// </summary>
        [JsonProperty(PropertyName = "token")]
        public string? Token { get; set; }

        /// <summary>
        /// Gets or sets api version, optional.
        /// </summary>
        [JsonProperty(PropertyName = "api")]
        public string Api { get; set; } = "v1";

        /// <summary>
        /// Gets or sets product code.
        /// </summary>
        [JsonProperty(PropertyName = "productId")]
        public string ProductId { get; set; } = "CyverexGuardian";
    }

    /// <summary>
    /// Represents a lead response.
    /// </summary>
    public class LeadResponse
    {
        /// <summary>
        /// Gets or sets the code that represents the result of HTTP request.
        /// </summary>
        [JsonProperty(PropertyName = "statusCode")]
        public string? Api { get; set; }

        /// <summary>
        /// Gets or sets value indicating if the request was successful.
        /// </summary>
        [JsonProperty(PropertyName = "success")]
        public bool Success { get; set; }

        /// <summary>
        /// Gets or sets the result of the request.
        /// </summary>
        /// <example>A3729503-65C4-E99F-A465-E601C44EA451</example>
        [JsonProperty(PropertyName = "tag")]
        public string? Tag { get; set; }

        /// <summary>
        /// Gets or sets the message related to the result of the request.
        /// </summary>
        /// <example>created</example>
        /// <example>duplicate</example>
        /// <example>invalid</example>
        /// <example>unknown</example>
        [JsonProperty(PropertyName = "message")]
        public string? Message { get; set; }
    }
}
