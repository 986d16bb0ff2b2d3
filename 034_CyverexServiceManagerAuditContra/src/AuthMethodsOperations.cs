/*
 * Holds the single operation name ServiceApi for authentication methods.
 */
namespace Cyverex.ServiceManager.Audit.Contracts
{
    public static class AuthMethodsOperations
    {
        public const string ServiceApi = "ServiceApi";
    }
}
