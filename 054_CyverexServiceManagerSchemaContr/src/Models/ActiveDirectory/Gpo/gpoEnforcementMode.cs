/*
 * Wraps a single enforcementMode value as a policy setting. The constructor fixes the object type
 * microsoft.ad.gpoEnforcementMode after base construction.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public class gpoEnforcementMode : gpoPolicySetting
{
    public gpoEnforcementMode() : base()
    {
        this.SetObjectType("microsoft.ad.gpoEnforcementMode");
    }

    /// <summary>
    /// The type and the property share one name, and the generic argument is read as the type.
    /// </summary>
    public enforcementMode enforcementMode
    {
        get { return GetMember<enforcementMode>("enforcementMode"); }
        set { SetMember(value, "enforcementMode"); }
    }
}
