/*
 * String constants for access control entries; each value equals its name.
 */
namespace Cyverex.ServiceManager.Office365.Exchange.Contracts
{
    public static class AccessControlType
    {
        public const string Allow = nameof(Allow);
        public const string Deny = nameof(Deny);
    }
}
