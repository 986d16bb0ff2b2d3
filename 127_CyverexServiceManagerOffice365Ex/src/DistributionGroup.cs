
/*
 * Describes distribution groups in two layers. DistributionGroupBase adds expansion-server and
 * report-routing flags to MailEnabledRecipient, and DistributionGroup adds management,
 * membership-restriction and sync members on top. Every member delegates storage to the inherited
 * GetMember/SetMember pair.
 */
using System.Text.Json.Serialization;

namespace Cyverex.ServiceManager.Office365.Exchange.Contracts;

public class DistributionGroup : DistributionGroupBase
{
    public bool bypassNestedModerationEnabled {get{return GetMember<bool>();}set{SetMember(value);}}
    public string groupType {get{return GetMember<string>();}set{SetMember(value);}}
    /// <summary>
    /// isDirSynced and samAccountName are also declared on MailEnabledOrgPerson and Mailbox.
    /// Neither branch derives from the other, so each copy is independent.
    /// </summary>
    public bool isDirSynced {get{return GetMember<bool>();}set{SetMember(value);}}
    /// <summary>
    /// managedBy holds several entries as a string array, while the join and depart restrictions
    /// below are single strings.
    /// </summary>
    public string[] managedBy {get{return GetMember<string[]>();}set{SetMember(value);}}
    public string memberDepartRestriction {get{return GetMember<string>();}set{SetMember(value);}}
    public string memberJoinRestriction {get{return GetMember<string>();}set{SetMember(value);}}
    public bool migrationToUnifiedGroupInProgress {get{return GetMember<bool>();}set{SetMember(value);}}
    public string samAccountName {get{return GetMember<string>();}set{SetMember(value);}}

    public string description {get{return GetMember<string>();}set{SetMember(value);}}
}
public class DistributionGroupBase : MailEnabledRecipient
{
    public string expansionServer {get{return GetMember<string>();}set{SetMember(value);}}
    public bool reportToManagerEnabled {get{return GetMember<bool>();}set{SetMember(value);}}
    public bool reportToOriginatorEnabled {get{return GetMember<bool>();}set{SetMember(value);}}
    public bool sendOofMessageToOriginatorEnabled {get{return GetMember<bool>();}set{SetMember(value);}}
}
