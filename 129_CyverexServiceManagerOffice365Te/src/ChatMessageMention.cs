/*
 * One entry of ChatMessage.mentions: an int id, the mention text and a TeamsIdentitySet for the
 * one mentioned, each kept through GetMember and SetMember.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Office365.Teams.Contracts.Models;

public class ChatMessageMention : GraphObject
{
    public int id
    {
        get => GetMember<int>();
        set => SetMember(value);
    }
    public string mentionText
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
    public TeamsIdentitySet mentioned
    {
        get => GetMember<TeamsIdentitySet>();
        set => SetMember(value);
    }
}
