namespace Cyverex.ServiceManager.Office365.Contracts.Common;

/// <summary>
/// A user identity, with the kind of user it is (as Teams mentions and chat senders carry it).
/// </summary>
public class UserIdentity : Identity
{
    public UserIdentityType? userIdentityType
    {
        get => GetMember<UserIdentityType?>();
        set => SetMember(value);
    }
}
