/*
 * Lets callers query a ReplicationSettings directly by forwarding each method to the extension of
 * the same name on its ReplicationRole.
 */
using System;
using Cyverex.PolicyManager.Common.Model.Replication;
namespace Cyverex.PolicyManager.Common.Replication
{
public static class ReplicationSettingsExtensions {
    /// <summary>
    /// settings must not be null, because its ReplicationRole is read before the call is forwarded.
    /// </summary>
    public static String GetReplicationRoleName(this ReplicationSettings settings) {
        return settings.ReplicationRole.GetReplicationRoleName();
    }

    public static String GetReplicationModeName(this ReplicationSettings settings) {
        return settings.ReplicationRole.GetReplicationModeName();
    }

    public static String GetPrimaryDatabaseTypeName(this ReplicationSettings settings) {
        return settings.ReplicationRole.GetPrimaryDatabaseTypeName();
    }

    public static bool IsPublisher(this ReplicationSettings settings) {
        return settings.ReplicationRole.IsPublisher();
    }
}
}
