using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Office365.Contracts.Common;

/// <summary>
/// A Graph identitySet: who acted, as the application, the device and the user that did; unset parts are null.
/// </summary>
public class IdentitySet : GraphObject
{
    public Identity? application
    {
        get => GetMember<Identity>();
        set => SetMember(value);
    }

    public Identity? device
    {
        get => GetMember<Identity>();
        set => SetMember(value);
    }

    public Identity? user
    {
        get => GetMember<Identity>();
        set => SetMember(value);
    }
}
