/*
 * Standard token claim names for the display name, the subject and the tenant id.
 */
namespace Cyverex.Graph.Client.OAuth.Providers
{
    internal static class KnownClaims
    {
        internal const string Name = "name";

        internal const string Sub = "sub";

        internal const string TenantId = "tid";
    }
}
