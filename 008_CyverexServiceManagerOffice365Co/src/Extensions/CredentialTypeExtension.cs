using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Strings = Cyverex.ServiceManager.Resources.Messages;

namespace Cyverex.ServiceManager.Office365.Contracts.Extensions;

/// <summary>
/// Maps credential kinds to the localized names shown to users.
/// </summary>
public static class CredentialTypeExtension
{
    public static string ToDisplayName(this credentialType credentialType)
    {
        switch (credentialType)
        {
            case credentialType.exchangeOnline:
                return Strings.Creds_ExchangeOnline;
            case credentialType.azureAD:
                return Strings.Creds_AzureAD;
            case credentialType.activeDirectory:
                return Strings.Creds_ActiveDirectory;
        }

        // Kinds without a localized name show their enum name.
        return credentialType.ToString();
    }

    /// <summary>
    /// msGraph and any other unmapped kind become undefined, so this is not the exact inverse of
    /// ToCredentialType.
    /// </summary>
    public static serviceType ToServiceType(this credentialType credentialType)
    {
        switch (credentialType)
        {
            case credentialType.exchangeOnline:
                return serviceType.exchangeOnline;
            case credentialType.azureAD:
                return serviceType.azureAD;
            case credentialType.activeDirectory:
                return serviceType.activeDirectory;
            default:
                return serviceType.undefined;
        }
    }
}
