namespace Cyverex.ServiceManager.Schema.Contracts.Models;

using System.ComponentModel.DataAnnotations;

/// <summary>
/// An HTTP proxy settings.
/// </summary>
public class proxySettings : GraphObject
{
    /// <summary>
    /// Gets or sets a value indicating whether to use proxy settings.
    /// </summary>
    public bool enabled
    {
        get => GetMember<bool>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the address of the proxy server.
    /// </summary>
    public string address
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the port of the proxy server.
    /// </summary>
    [Range(1, 65535)]
    public int port
    {
        // Range allows only valid TCP ports, so 0 fails validation even when the proxy is
        // disabled.
        get => GetMember<int>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the user credentials to authenticate on the proxy server.
    /// </summary>
    public credentials credentials
    {
        // Optional; null means the proxy is used without authentication.
        get => GetMember<credentials>();
        set => SetMember(value);
    }
}
