/*
 * Channel models a Teams channel as a GraphObject whose properties each read and write their value
 * through the base class's GetMember and SetMember instead of a backing field.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Office365.Teams.Contracts.Models;

public class Channel : GraphObject
{
    public string? displayName
    {
        get => GetMember<string?>();
        set => SetMember(value);
    }
    public string? description
    {
        get => GetMember<string?>();
        set => SetMember(value);
    }
    /// <summary>
    /// Unlike the other members, this one is a non-nullable enum, so a caller always reads a
    /// ChannelMembershipType.
    /// </summary>
    public ChannelMembershipType membershipType
    {
        get => GetMember<ChannelMembershipType>();
        set => SetMember(value);
    }
    public bool? isFavoriteByDefault
    {
        get => GetMember<bool>();
        set => SetMember(value);
    }
    public string? email
    {
        get => GetMember<string?>();
        set => SetMember(value);
    }
    public string? WebUrl
    {
        get => GetMember<string?>();
        set => SetMember(value);
    }
}
