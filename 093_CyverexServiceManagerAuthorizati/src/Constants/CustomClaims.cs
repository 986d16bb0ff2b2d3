/*
 * Constant names of two custom claim types, an external id and an on-premises security identifier.
 */
namespace Cyverex.ServiceManager.Authorization.Contracts.Constants
{
    public static class CustomClaims
    {
        public const string ExternalId = "externalId";
        public const string OnPremisesSecurityIdentifier = "onPremisesSecurityIdentifier";
    }
}
