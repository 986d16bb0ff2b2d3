/*
 * Proxy configuration with an on/off switch, the proxy URL and a list of headers.
 */
namespace Cyverex.ServiceManager.Authorization.Contracts;

public class ProxySettings
{
    public bool Enabled { get; set; }
    public string? Url { get; set; }

    public string[]? Headers { get; set; }
}
