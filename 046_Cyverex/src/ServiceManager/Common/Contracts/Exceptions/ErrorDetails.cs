/*
 * JSON error payload with camel-case property names; InnerErrors nests the same shape, so errors
 * can form a tree.
 */
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Common.Contracts.Exceptions;

public class ErrorDetails
{
    [JsonProperty("message")] public string Message { get; set; }

    [JsonProperty("code")] public string Code { get; set; }

    [JsonProperty("source")] public string Source { get; set; }

    [JsonProperty("innerErrors")] public ErrorDetails[] InnerErrors { get; set; }
}
