/*
 * Contract for building a consent URL for a tenant, an account and the requested permissions, and
 * for exposing the redirect URI.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.Office365.Contracts;

public interface IAuthenticationUrl
{
    string GetConsentUrl(string tenantName, string account, string redirectUrl, appPermission[] permissions, string resource = null);

    string RedirectUri { get; }
}
