/*
 * Holds options for the token authority: public and internal URLs, default scopes, client list,
 * access and refresh token lifetimes, and two switches.
 */
namespace Cyverex.ServiceManager.Authorization.Contracts;

public sealed class AuthoritySettings
{
    public string? Url { get; set; }

    public string? InternalUrl { get; set; }

    public string[]? DefaultScopes { get; set; }

    public string[]? Clients { get; set; }

    public TimeSpan AccessTokenLifeTime { get; set; }

    public TimeSpan RefreshTokenLifeTime { get; set; }

    public bool ShowPII { get; set; }
    
    public bool CertificateCheck { get; set; }
}
