/*
 * ChatMessageAttachment models one entry in ChatMessage.attachments; every property is a string
 * stored through GraphObject's GetMember and SetMember.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Office365.Teams.Contracts.Models;

public class ChatMessageAttachment : GraphObject
{
    public string content
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
    public string contentType
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
    public string contentUrl
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
    /// <summary>
    /// Here id is a string, unlike ChatMessageMention.id, which is an int.
    /// </summary>
    public string id
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
    public string name
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
    public string thumbnailUrl
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
}
