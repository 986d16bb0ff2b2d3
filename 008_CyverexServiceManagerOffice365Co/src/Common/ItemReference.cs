using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Office365.Contracts.Common;

/// <summary>
/// A Graph itemReference: where a drive item lives (its drive, its id and its path in the drive).
/// </summary>
public class ItemReference : GraphObject
{
    public string? driveId
    {
        get => GetMember<string?>();
        set => SetMember(value);
    }

    public string? driveType
    {
        get => GetMember<string?>();
        set => SetMember(value);
    }

    public string? id
    {
        get => GetMember<string?>();
        set => SetMember(value);
    }

    public string? name
    {
        get => GetMember<string?>();
        set => SetMember(value);
    }

    public string? path
    {
        get => GetMember<string?>();
        set => SetMember(value);
    }
}
