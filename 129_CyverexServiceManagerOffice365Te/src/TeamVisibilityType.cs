/*
 * Team visibility values; Private, the first member, is the enum's default.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Office365.Teams.Contracts.Models;

public enum TeamVisibilityType
{
    Private,
    Public,
    HiddenMembership,
    UnknownFutureValue
}
