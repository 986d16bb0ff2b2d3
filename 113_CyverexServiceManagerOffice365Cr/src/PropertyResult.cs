/*
 * Holds one property's test outcome. HasError and ErrorMessage are computed from Error and ignore
 * assigned values, and Error and GraphObject are left out of JSON.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Office365.Crawler;

public class PropertyResult
{
    public string? Name { get; set; }

    public bool IsNavigation { get; set; }

    public bool TestSuccess { get; set; }

    public bool HasError
    {
        get => Error != null;
        set { }
    }

    [JsonIgnore]
    public Exception? Error { get; set; }

    public string? ErrorMessage
    {
        get => Error?.Message;
        set { }
    }

    [JsonIgnore]
    public GraphObject? GraphObject { get; set; }
}
