/*
 * ChatMessage models a Teams message as a GraphObject, and each property is passed to the base
 * class's GetMember and SetMember. It ties the other Teams models together, holding arrays of
 * ChatMessageMention and ChatMessageAttachment and a TeamsIdentitySet for the sender.
 */
using Cyverex.ServiceManager.Office365.Contracts.Models.Mail;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Office365.Teams.Contracts.Models;

public class ChatMessage : GraphObject
{
    public ChatMessageType messageType
    {
        get => GetMember<ChatMessageType>();
        set => SetMember(value);
    }
    public string subject
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
    public string summary
    {
        get => GetMember<string>();
        set => SetMember(value);
    }
    /// <summary>
    /// Each mention in this array has its own int id, its text and a TeamsIdentitySet for whoever
    /// it names.
    /// </summary>
    public ChatMessageMention[] mentions
    {
        get => GetMember<ChatMessageMention[]>();
        set => SetMember(value);
    }
    public ItemBody body
    {
        get => GetMember<ItemBody>();
        set => SetMember(value);
    }
    public GraphImportance importance
    {
        get => GetMember<GraphImportance>();
        set => SetMember(value);
    }
    public TeamsIdentitySet from
    {
        get => GetMember<TeamsIdentitySet>();
        set => SetMember(value);
    }
    /// <summary>
    /// Entries are whole ChatMessageAttachment objects, each with its own id and content fields.
    /// </summary>
    public ChatMessageAttachment[] attachments
    {
        get => GetMember<ChatMessageAttachment[]>();
        set => SetMember(value);
    }
}
