/*
 * Extends the shared Identity model with a conversationIdentityType that marks whether the
 * conversation is a team or a channel.
 */
using Cyverex.ServiceManager.Office365.Contracts.Common;

namespace Cyverex.ServiceManager.Office365.Teams.Contracts.Models;

public class ConversationIdentity : Identity
{
    public ConversationIdentityType conversationIdentityType
    {
        get => GetMember<ConversationIdentityType>();
        set => SetMember(value);
    }
}
