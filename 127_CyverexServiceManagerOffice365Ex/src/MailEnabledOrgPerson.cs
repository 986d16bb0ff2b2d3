/*
 * Adds directory-sync, picture and spoken-name flags to MailEnabledRecipient; Mailbox builds on
 * it.
 */
namespace Cyverex.ServiceManager.Office365.Exchange.Contracts;

public class MailEnabledOrgPerson : MailEnabledRecipient
{
    public bool isDirSynced {get{return GetMember<bool>();}set{SetMember(value);}}
    public bool hasPicture {get{return GetMember<bool>();}set{SetMember(value);}}
    public bool hasSpokenName {get{return GetMember<bool>();}set{SetMember(value);}}
}
