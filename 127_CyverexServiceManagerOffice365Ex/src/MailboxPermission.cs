/*
 * Models a permission entry. AcePresentationObject holds the user, deny and inheritance members,
 * and MailboxPermission adds the access rights and a one-line text form.
 */
namespace Cyverex.ServiceManager.Office365.Exchange.Contracts;

public class AcePresentationObject : ExchangeObject
{
    public bool isInherited {get{return GetMember<bool>();}set{SetMember(value);}}
    public bool deny {get{return GetMember<bool>();}set{SetMember(value);}}
    /// <summary>
    /// identity and isValid reuse names from DirectoryPresentationObject, but this class derives
    /// from ExchangeObject directly, so neither member hides the other.
    /// </summary>
    public string identity {get{return GetMember<string>();}set{SetMember(value);}}
    public string inheritanceType {get{return GetMember<string>();}set{SetMember(value);}}
    public string user {get{return GetMember<string>();}set{SetMember(value);}}
    public string userName {get{return GetMember<string>();}set{SetMember(value);}}
    public bool isValid {get{return GetMember<bool>();}set{SetMember(value);}}
}
public class MailboxPermission : AcePresentationObject
{
    public string[] accessRights {get{return GetMember<string[]>();}set{SetMember(value);}}
    public override string ToString()
    {
        // With accessRights [FullAccess, ReadPermission] and deny false, this gives "Rights:
        // FullAccess,ReadPermission Deny: False". string.Join throws ArgumentNullException if
        // accessRights is null.
        return $"User: {user} Rights: {string.Join(",", accessRights)} Deny: {deny} InheritanceType: {inheritanceType}";
    }
}
