/*
 * Constant identifiers of two well-known clients, the second being the web client.
 */
namespace Cyverex.ServiceManager.Authorization.Contracts.Constants
{
    public static class WellKnownClients
    {
        public const string SmClient = "csm.client";
        public const string SmWebClient = "csm.client.web";
    }
}
