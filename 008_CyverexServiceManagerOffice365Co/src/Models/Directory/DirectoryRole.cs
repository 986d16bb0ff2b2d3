using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Office365.Contracts.Models
{
    /// <summary>
    /// An activated Entra directory role; RoleTemplateId names the role across tenants.
    /// </summary>
    public class DirectoryRole
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("displayName")]
        public string DisplayName { get; set; }

        [JsonProperty("roleTemplateId")]
        public string RoleTemplateId { get; set; }
    }
}
