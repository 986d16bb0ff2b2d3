using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

/// <summary>
/// Request for access token using OAUTH device code flow.
/// </summary>
public class deviceCodeRequest : GraphObject
{
    /// <summary>
    /// User code.
    /// </summary>
    public string userCode { get => GetMember<string>("userCode"); set => SetMember(value, "userCode"); }

    /// <summary>
    /// Verification URL.
    /// </summary>
    [Url]
    public string url { get => GetMember<string>("url"); set => SetMember(value, "url"); }

    /// <summary>
    /// Response message.
    /// </summary>
    public string message { get => GetMember<string>("message"); set => SetMember(value, "message"); }

    /// <summary>
    /// Device code.
    /// </summary>
    public string deviceCode { get => GetMember<string>("deviceCode"); set => SetMember(value, "deviceCode"); }

    /// <summary>
    /// Consented permissions.
    /// </summary>
    public string scope { get => GetMember<string>("scope"); set => SetMember(value, "scope"); }

    /// <summary>
    /// Application client ID.
    /// </summary>
    public string clientId { get => GetMember<string>("clientId"); set => SetMember(value, "clientId"); }

    /// <summary>
    /// Minimum polling interval.
    /// </summary>
    public int interval { get => GetMember<int>("interval"); set => SetMember(value, "interval"); }
}

/// <summary>
/// Device code response from token endpoint server.
/// Immutable response object.
/// </summary>
public class deviceCodeResponse : GraphObject
{
    /// <summary>
    /// Response status.
    /// </summary>
    public deviceCodeStatus status { get => GetMember<deviceCodeStatus>("status"); set => SetMember(value, "status"); }

    /// <summary>
    /// Error message.
    /// </summary>
    public string error { get => GetMember<string>("error"); set => SetMember(value, "error"); }

    /// <summary>
    /// Access token.
    /// </summary>
    public string accessToken { get => GetMember<string>("accessToken"); set => SetMember(value, "accessToken"); }

    /// <summary>
    /// Refresh token.
    /// </summary>
    public string refreshToken { get => GetMember<string>("refreshToken"); set => SetMember(value, "refreshToken"); }

    /// <summary>
    /// ID token.
    /// </summary>
    public string idToken { get => GetMember<string>("idToken"); set => SetMember(value, "idToken"); }
}
