/*
 * Extension that tells whether a ReplicationRoleEnum value is a High Availability role.
 */
using Cyverex.PolicyManager.Common.Model.Replication;
namespace Cyverex.PolicyManager.Common.Replication
{
/// <summary>
/// Extensions methods for enum ReplicationRoleEnum.
/// </summary>
public static class ReplicationExtensions
{
    public static bool IsHighAvailabilityMode(this ReplicationRoleEnum role)
    {
        // Both the publisher and subscriber HA roles return true, and every other role returns
        // false.
        return role == ReplicationRoleEnum.HighAvailabilityPublisher || role == ReplicationRoleEnum.HighAvailabilitySubscriber;
    }
}
}
