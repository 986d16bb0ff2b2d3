using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.Office365.Contracts.Extensions;

/// <summary>
/// Maps service kinds to credential kinds; unmapped kinds become undefined.
/// </summary>
public static class ServiceTypeExtension
{
    public static credentialType ToCredentialType(this serviceType serviceType)
    {
        switch (serviceType)
        {
            case serviceType.office:
                return credentialType.office;
            case serviceType.azureAD:
                return credentialType.azure;
            case serviceType.activeDirectory:
                return credentialType.directory;
            case serviceType.msGraph:
                return credentialType.msGraph;
        }

        return credentialType.undefined;
    }
}
