/*
 * Represents a link to a GPO. It derives from GraphObject directly, not from gpoPolicySetting, so
 * it has no path, name or key member. The only member marked Key is gpo, which is held as an
 * activeDirectoryLink next to the GPO's distinguished name string.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

/// <seealso href="https://learn.microsoft.com/en-us/graph/api/resources/gpolink?view=graph-rest-beta">gpoLink resource type</seealso>
public class gpoLink : GraphObject
{
    public gpoLink()
    {
        this.SetObjectType("microsoft.ad.gpoLink");
    }

    [Key]
    public activeDirectoryLink gpo
    {
        get => GetMember<activeDirectoryLink>();
        set => SetMember(value);
    }

    public string gpoDistinguishedName
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// order, enabled and enforced use non-nullable types. Unlike the policy models, they cannot
    /// carry null for a missing value.
    /// </summary>
    public int order
    {
        get => GetMember<int>();
        set => SetMember(value);
    }

    public bool enabled
    {
        get => GetMember<bool>();
        set => SetMember(value);
    }

    public bool enforced
    {
        get => GetMember<bool>();
        set => SetMember(value);
    }
}
