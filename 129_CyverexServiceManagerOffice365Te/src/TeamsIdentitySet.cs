/*
 * Adds to IdentitySet a conversation member of type ConversationIdentity; ChatMessage.from and
 * ChatMessageMention.mentioned use this type.
 */
using Cyverex.ServiceManager.Office365.Contracts.Common;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Office365.Teams.Contracts.Models;

public class TeamsIdentitySet : IdentitySet
{
    public ConversationIdentity conversation
    {
        get => GetMember<ConversationIdentity>();
        set => SetMember(value);
    }
}
