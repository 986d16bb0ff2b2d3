using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Office365.Contracts.Common;

/// <summary>
/// A Graph identity (a user, an application, a device or a conversation): its id and display name.
/// </summary>
public class Identity : GraphObject
{
    public string? id
    {
        get => GetMember<string?>();
        set => SetMember(value);
    }

    public string? displayName
    {
        get => GetMember<string?>();
        set => SetMember(value);
    }
}
