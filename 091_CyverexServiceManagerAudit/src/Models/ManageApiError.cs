/*
 * Error payload with a code and message, mapped from lower-case JSON names.
 */
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Audit.Models
{
    public class ManageApiError
    {
        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }
}
