/*
 * Declares consent types and scope types; in both, the zero member is the default value.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Office365
{
    /// <ignore/>
    public enum consentType
    {
        Principal = 0,
        AllPrincipals = 1
    }

    public enum scopeType
    {
        User = 0,
        Admin = 1,
    }
}
