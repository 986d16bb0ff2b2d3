/*
 * Values for ChatMessage.messageType; message, as the first member, is the default.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Office365.Teams.Contracts.Models;

public enum ChatMessageType
{
    message,
    chatEvent,
    typing
}
