/*
 * Response wrapper whose only member is the JSON "error" object.
 */
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Audit.Models
{
    public class ManageApiResponse
    {
        [JsonProperty("error")]
        public ManageApiError Error { get; set; }
    }
}
