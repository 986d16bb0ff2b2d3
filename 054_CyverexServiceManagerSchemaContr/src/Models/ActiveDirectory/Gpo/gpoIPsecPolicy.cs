/*
 * Represents an IPsec policy entry as a policy setting. Its policy member is a softLink value and
 * it carries a free-text description. The constructor calls SetObjectType first.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

/// <seealso href="https://learn.microsoft.com/en-us/graph/api/resources/gpoipsecpolicy?view=graph-rest-beta">gpoIPsecPolicy resource type</seealso>
public class gpoIPSecPolicy : gpoPolicySetting
{
    public gpoIPSecPolicy()
    {
        this.SetObjectType("microsoft.ad.gpoIPSecPolicy");
    }

    /// <summary>
    /// The policy is held as a softLink value rather than as an embedded policy object.
    /// </summary>
    public softLink policy
    {
        get => GetMember<softLink>();
        set => SetMember(value);
    }

    public string description
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
}
