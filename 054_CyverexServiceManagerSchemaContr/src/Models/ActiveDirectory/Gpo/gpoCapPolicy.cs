/*
 * Lists central access policies as plain strings, for a policy setting whose object type the
 * constructor sets to microsoft.ad.gpoCapPolicy.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public class gpoCapPolicy : gpoPolicySetting
{
    public gpoCapPolicy() : base()
    {
        this.SetObjectType("microsoft.ad.gpoCapPolicy");
    }

    public string[] centralAccessPolicies
    {
        get { return GetMember<string[]>("centralAccessPolicies"); }
        set { SetMember(value, "centralAccessPolicies"); }
    }
}
