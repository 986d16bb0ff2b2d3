/*
 * Team models a Teams team as a GraphObject and keeps each property in the base class through
 * GetMember and SetMember. Its member, guest, messaging and fun settings are separate GraphObject
 * types nested as properties.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Office365.Teams.Contracts.Models;

public class Team : GraphObject
{
    public string displayName
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
    public string description
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
    /// <summary>
    /// visibility is typed as a string, not as the TeamVisibilityType enum.
    /// </summary>
    public string visibility
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
    public string webUrl
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
    public TeamMemberSettings memberSettings
    {
        get => GetMember<TeamMemberSettings>();
        set => SetMember(value);
    }
    public TeamGuestSettings guestSettings
    {
        get => GetMember<TeamGuestSettings>();
        set => SetMember(value);
    }
    public TeamMessagingSettings messagingSettings
    {
        get => GetMember<TeamMessagingSettings>();
        set => SetMember(value);
    }
    public TeamFunSettings funSettings
    {
        get => GetMember<TeamFunSettings>();
        set => SetMember(value);
    }
    /// <summary>
    /// isArchived is the only nullable value-type member here; the other members are reference
    /// types.
    /// </summary>
    public bool? isArchived
    {
        get => GetMember<bool?>();
        set => SetMember(value);
    }
}
