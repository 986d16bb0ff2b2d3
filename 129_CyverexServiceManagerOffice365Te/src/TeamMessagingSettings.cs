/*
 * Messaging rules for Team.messagingSettings, as five nullable flags on editing and deleting
 * messages and on team and channel mentions, each kept through GetMember and SetMember.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Office365.Teams.Contracts.Models;

/// <summary>
/// https://learn.microsoft.com/en-us/graph/api/resources/teammessagingsettings
/// </summary>
public class TeamMessagingSettings : GraphObject
{
    public bool? allowUserEditMessages
    {
        get => GetMember<bool?>();
        set => SetMember(value);
    }
    public bool? allowUserDeleteMessages
    {
        get => GetMember<bool?>();
        set => SetMember(value);
    }
    /// <summary>
    /// This flag is separate from allowUserDeleteMessages, so owner deletion and user deletion are
    /// set independently.
    /// </summary>
    public bool? allowOwnerDeleteMessages
    {
        get => GetMember<bool?>();
        set => SetMember(value);
    }
    public bool? allowTeamMentions
    {
        get => GetMember<bool?>();
        set => SetMember(value);
    }
    public bool? allowChannelMentions
    {
        get => GetMember<bool?>();
        set => SetMember(value);
    }
}
