using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;

public class securityDescriptor : GraphObject
{
    /// <summary>
    /// Security principal of the object owner
    /// </summary>
    public securityPrincipal owner
    {
        get { return GetMember<securityPrincipal>("owner"); }
        set { SetMember(value, "owner"); }
    }

    /// <summary>
    /// Security principal of the account group
    /// </summary>
    public securityPrincipal group
    {
        get { return GetMember<securityPrincipal>("group"); }
        set { SetMember(value, "group"); }
    }

    /// <summary>
    /// Access control list
    /// </summary>
    public accessControlEntry[] dacl
    {
        get { return GetMember<accessControlEntry[]>("dacl"); }
        set { SetMember(value, "dacl"); }
    }

    /// <summary>
    /// System access list, in the same entry form as the dacl.
    /// </summary>
    public accessControlEntry[] sacl
    {
        get { return GetMember<accessControlEntry[]>("sacl"); }
        set { SetMember(value, "sacl"); }
    }
}
