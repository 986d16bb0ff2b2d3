/*
 * Describes the JSON shape of an error, with lower-case property names set through Newtonsoft
 * attributes. InnerErrors nests further ErrorDetails to any depth.
 */
using Newtonsoft.Json;

namespace Cyverex.Agent.ForestRecovery.Common.Contracts.Exceptions
{
    public class ErrorDetails
    {
        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("source")]
        public string Source { get; set; }

        [JsonProperty("innerErrors")]
        public ErrorDetails[] InnerErrors { get; set; }
    }
}
