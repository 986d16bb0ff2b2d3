/*
 * Member permissions for Team.memberSettings, as five nullable flags covering channels, apps, tabs
 * and connectors, each stored through GraphObject's GetMember and SetMember.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Office365.Teams.Contracts.Models;

/// <summary>
/// https://learn.microsoft.com/en-us/graph/api/resources/teammembersettings
/// </summary>
public class TeamMemberSettings : GraphObject
{
    /// <summary>
    /// These first two flags share names with TeamGuestSettings, but the class is separate, so
    /// member and guest values are set independently.
    /// </summary>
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
    public bool? allowAddRemoveApps
    {
        get => GetMember<bool?>();
        set => SetMember(value);
    }
    public bool? allowCreateUpdateRemoveTabs
    {
        get => GetMember<bool?>();
        set => SetMember(value);
    }
    public bool? allowCreateUpdateRemoveConnectors
    {
        get => GetMember<bool?>();
        set => SetMember(value);
    }
}
