/*
 * Holds connection settings and a search response type that also carries the admin API's errors
 * and warnings.
 */
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Office365.Exchange.Contracts;
public class ExchangeOnlineSettings
{
    public string ConnectionUri { get; set; } = "https://outlook.office365.com/powershell-liveid";
    public bool UseModernAuth {get;set;}
    public int ExoBatchMaxSize { get; set; } = 10;
    public int GetFormatDataWorkaroundNumber {get;set;}
    public TimeSpan CacheTimeout {get;set;}
}
public class ExoGraphSearchResponse<T> : GraphSearchResponse<T>
{
    /// <summary>
    /// JsonProperty comes from Newtonsoft, so this mapping applies only to Newtonsoft
    /// deserialization, which leaves the property null when the key is absent.
    /// </summary>
    [JsonProperty("@adminapi.errors")]
    public string[]? Errors {get;set;}

    [JsonProperty("@adminapi.warnings")]
    public string[]? Warnings {get;set;}
}
