using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Office365.Teams.Contracts.Models;

/// <summary>
/// The two values of ConversationIdentity.conversationIdentityType; team is the default.
/// </summary>
public enum ConversationIdentityType
{
    team,
    channel
}
