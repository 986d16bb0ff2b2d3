/*
 * Maps a serviceType to its credentialType, with azureRM becoming azureResources; any serviceType
 * outside the switch gives credentialType.undefined.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.Office365.Contracts.Extensions;

public static class ServiceTypeExtension
{
    public static credentialType ToCredentialType(this serviceType serviceType)
    {
        switch (serviceType)
        {
            case serviceType.exchangeOnline:
                return credentialType.exchangeOnline;
            case serviceType.azureAD:
                return credentialType.azureAD;
            case serviceType.activeDirectory:
                return credentialType.activeDirectory;
            case serviceType.azureRM:
                return credentialType.azureResources;
        }

        return credentialType.undefined;
    }
}
