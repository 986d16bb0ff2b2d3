/*
 * Describes an event log policy by log name, category and an optional retention method, under
 * object type microsoft.ad.gpoEventLogPolicy.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public class gpoEventLogPolicy : gpoPolicySetting
{
    public gpoEventLogPolicy() : base()
    {
        this.SetObjectType("microsoft.ad.gpoEventLogPolicy");
    }

    /// <summary>
    /// The property is eventLogPolicyName while its type is eventLogName, and the stored key
    /// follows the property, eventLogPolicyName.
    /// </summary>
    public eventLogName eventLogPolicyName
    {
        get { return GetMember<eventLogName>("eventLogPolicyName"); }
        set { SetMember(value, "eventLogPolicyName"); }
    }

    public eventLogCategory eventLogCategory
    {
        get { return GetMember<eventLogCategory>("eventLogCategory"); }
        set { SetMember(value, "eventLogCategory"); }
    }

    /// <summary>
    /// Unlike the other two members, this one is nullable, so a policy can leave the retention
    /// method unset.
    /// </summary>
    public logRetentionMethod? retentionMethod
    {
        get { return GetMember<logRetentionMethod?>("retentionMethod"); }
        set { SetMember(value, "retentionMethod"); }
    }
}
