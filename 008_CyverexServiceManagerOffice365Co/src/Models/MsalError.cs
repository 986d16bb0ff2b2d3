using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Office365.Contracts.Models
{
    /// <summary>
    /// Error body of the Entra token endpoint.
    /// </summary>
    public class MsalError
    {
        [JsonProperty("error")]
        public string Error { get; set; }

        [JsonProperty("error_description")]
        public string ErrorDescription { get; set; }

        [JsonProperty("error_codes")]
        public int[] ErrorCodes { get; set; }
    }
}
