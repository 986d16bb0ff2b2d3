namespace Cyverex.ServiceManager.ActiveDirectory.Gpo
{
    /// <summary>
    /// Option bits of one link in a gPLink value ([LDAP://cn={guid},...;options]).
    /// </summary>
    public enum GpoLinkEnum
    {
        LINKDISABLED = 1, // The link is disabled
        LINKENFORCED = 2  // The link is enforced (no override)
    }
}
