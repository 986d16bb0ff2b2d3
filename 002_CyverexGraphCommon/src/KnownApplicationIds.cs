namespace Cyverex.Graph.Common
{
    /// <summary>
    /// Contains application ids that belong to MS Graph.
    /// Used for microsoft authentication.
    /// </summary>
    public sealed class KnownApplicationIds
    {
        /// <summary>
        /// Client application ids sent to the identity service when requesting tokens.
        /// </summary>
        public const string CGraphAdminServiceClient = "<admin-service-client-id>";
        public const string MsCmdletsClient          = "<cmdlets-client-id>";
    }
}
