/*
 * Kinds of channel membership for Channel.membershipType; @private escapes the C# keyword.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Office365.Teams.Contracts.Models;

public enum ChannelMembershipType
{
    standard,
    @private,
    unknownFutureValue
}
