namespace Cyverex.ServiceManager.Authorization.Contracts.Models;

/// <summary>
/// Entra (Azure AD) OpenID Connect sign-in, bound from the "AadAuthenticationSettings" section.
/// </summary>
public class AadAuthenticationSettings
{
    public string SchemeName { get; set; } = Authentication.Contracts.Constants.AuthConstants.AuthenticaionSchemeNames.Aad;

    public string DisplayName { get; set; }

    public string Authority { get; set; }

    public string ClientId { get; set; }

    public string ResponseMode { get; set; }

    public string ResponseType { get; set; }

    public string LogoutPath { get; set; }

    public string[] AdditionalScope { get; set; }
}
