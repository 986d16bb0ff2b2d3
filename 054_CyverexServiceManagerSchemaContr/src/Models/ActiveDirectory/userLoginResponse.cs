/*
 * Returns who logged in: user name, principal name, domain, the user's SID and the SIDs of its
 * groups, each held as a stored member keyed by its property name.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;

public class userLoginResponse : GraphObject
{
    public string userName
    {
        get { return GetMember<string>("userName"); }
        set { SetMember(value, "userName"); }
    }

    public string userPrincipalName
    {
        get { return GetMember<string>("userPrincipalName"); }
        set { SetMember(value, "userPrincipalName"); }
    }

    public string domainName
    {
        get { return GetMember<string>("domainName"); }
        set { SetMember(value, "domainName"); }
    }


    public string userSid
    {
        get { return GetMember<string>("userSid"); }
        set { SetMember(value, "userSid"); }
    }

    /// <summary>
    /// This is an array of SID strings, one per group, with no ordering or uniqueness enforced
    /// here.
    /// </summary>
    public string[] groupSids
    {
        get { return GetMember<string[]>("groupSids"); }
        set { SetMember(value, "groupSids"); }
    }

}
