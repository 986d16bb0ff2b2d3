/*
 * Pairs an audit name with its audit value as one policy setting. The constructor tags it
 * microsoft.ad.gpoAuditPolicy after the base constructor runs.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public class gpoAuditPolicy : gpoPolicySetting
{
    public gpoAuditPolicy() : base()
    {
        this.SetObjectType("microsoft.ad.gpoAuditPolicy");
    }

    public auditName auditName
    {
        get { return GetMember<auditName>("auditName"); }
        set { SetMember(value, "auditName"); }
    }

    /// <summary>
    /// It is stored under the key auditValue, and renaming the property leaves that key unchanged
    /// unless the string is edited too.
    /// </summary>
    public auditValue auditValue
    {
        get { return GetMember<auditValue>("auditValue"); }
        set { SetMember(value, "auditValue"); }
    }
}
