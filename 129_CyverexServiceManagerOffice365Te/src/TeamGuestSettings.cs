/*
 * Guest permissions for Team.guestSettings, as two nullable flags on creating, updating and
 * deleting channels, stored through GetMember and SetMember; TeamMemberSettings repeats both flag
 * names.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Office365.Teams.Contracts.Models;

/// <summary>
/// https://learn.microsoft.com/en-us/graph/api/resources/teamguestsettings
/// </summary>
public class TeamGuestSettings : GraphObject
{
    public bool? allowCreateUpdateChannels
    {
        get => GetMember<bool?>();
        set => SetMember(value);
    }
    public bool? allowDeleteChannels
    {
        get => GetMember<bool?>();
        set => SetMember(value);
    }
}
