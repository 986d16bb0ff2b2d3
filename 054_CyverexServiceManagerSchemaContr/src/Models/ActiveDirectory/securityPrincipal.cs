/*
 * A softLink that also records a security identifier as a string.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;

public class securityPrincipal : softLink
{
    /// <summary>
    /// Security ID string (SID)
    /// </summary>
    public string sid
    {
        // The SID is kept as text, and no format check is made here.
        get { return GetMember<string>("sid"); }
        set { SetMember(value, "sid"); }
    }
}
