/*
 * Describes one account policy setting as a gpoPolicySetting whose object type the constructor
 * fixes to microsoft.ad.gpoAccountPolicy, after the base constructor has run.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public class gpoAccountPolicy : gpoPolicySetting
{
    public gpoAccountPolicy() : base()
    {
        this.SetObjectType("microsoft.ad.gpoAccountPolicy");
    }

    /// <summary>
    /// Each member is stored under the string key passed to GetMember and SetMember, so renaming a
    /// property does not rename its stored member.
    /// </summary>
    public accountPolicyName accountPolicyName
    {
        get { return GetMember<accountPolicyName>("accountPolicyName"); }
        set { SetMember(value, "accountPolicyName"); }
    }

    public accountPolicyType type
    {
        get { return GetMember<accountPolicyType>("type"); }
        set { SetMember(value, "type"); }
    }
}
