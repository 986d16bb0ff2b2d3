/*
 * Maps ReplicationRoleEnum values to the string names used for the replication role, the
 * replication mode and the primary database type, and tells whether a role publishes. The five
 * handled members vary on two axes: plain or HighAvailability, and Standalone, Publisher or
 * Subscriber. Each method lists the same five members and throws InvalidEnumArgumentException for
 * any other value, such as an undefined integer cast to the enum, so a new member needs a case in
 * all four methods.
 */
using System.ComponentModel;
namespace Cyverex.PolicyManager.Common
{
    public static class ReplicationRoleExtensions
    {
        public const string STANDALONE_MODE_NAME = "NoReplication";
        public const string CENTRALIZED_DB_MODE_NAME = "CentralizedDB";
        public const string CLASSIC_MODE_NAME = "Classic";
        public const string SQLITE_DB_TYPE_NAME = "SQLite";
        public const string SQLSERVER_DB_TYPE_NAME = "SQLServer";
        public const string SUBSCRIBER_ROLE_NAME = "Subscriber";
        public const string PUBLISHER_ROLE_NAME = "Publisher";
        public const string STANDALONE_ROLE_NAME = "Standalone";

        /// <summary>
        /// The role name ignores the HighAvailability axis: HighAvailabilityPublisher gives the
        /// same "Publisher" as Publisher.
        /// </summary>
        public static string GetReplicationRoleName(this ReplicationRoleEnum role)
        {
            switch (role)
            {
                case ReplicationRoleEnum.Standalone:
                    return STANDALONE_ROLE_NAME;
                case ReplicationRoleEnum.Publisher:
                case ReplicationRoleEnum.HighAvailabilityPublisher:
                    return PUBLISHER_ROLE_NAME;
                case ReplicationRoleEnum.Subscriber:
                case ReplicationRoleEnum.HighAvailabilitySubscriber:
                    return SUBSCRIBER_ROLE_NAME;
            }

            throw new InvalidEnumArgumentException($"Invalid ReplicationRoleEnum({role})");
        }
        /// <summary>
        /// The mode depends only on the HighAvailability axis: Standalone has its own mode, plain
        /// Publisher and Subscriber share Classic, and both HighAvailability roles share
        /// CentralizedDB.
        /// </summary>
        public static string GetReplicationModeName(this ReplicationRoleEnum role)
        {
            switch (role)
            {
                case ReplicationRoleEnum.Standalone:
                    return STANDALONE_MODE_NAME;
                case ReplicationRoleEnum.Publisher:
                case ReplicationRoleEnum.Subscriber:
                    return CLASSIC_MODE_NAME;
                case ReplicationRoleEnum.HighAvailabilityPublisher:
                case ReplicationRoleEnum.HighAvailabilitySubscriber:
                    return CENTRALIZED_DB_MODE_NAME;
            }

            throw new InvalidEnumArgumentException($"Invalid ReplicationRoleEnum({role})");
        }

        /// <summary>
        /// Follows the same split as GetReplicationModeName: standalone and classic roles use
        /// SQLite, and the CentralizedDB roles use SQL Server.
        /// </summary>
        public static string GetPrimaryDatabaseTypeName(this ReplicationRoleEnum role)
        {
            switch (role)
            {
                case ReplicationRoleEnum.Standalone:
                case ReplicationRoleEnum.Publisher:
                case ReplicationRoleEnum.Subscriber:
                    return SQLITE_DB_TYPE_NAME;

                case ReplicationRoleEnum.HighAvailabilityPublisher:
                case ReplicationRoleEnum.HighAvailabilitySubscriber:
                    return SQLSERVER_DB_TYPE_NAME;
            }

            throw new InvalidEnumArgumentException($"Invalid ReplicationRoleEnum({role})");
        }

        /// <summary>
        /// The false cases are listed explicitly, so an unknown value still reaches the throw
        /// instead of quietly returning false.
        /// </summary>
        public static bool IsPublisher(this ReplicationRoleEnum role)
        {
            switch (role)
            {
                case ReplicationRoleEnum.Publisher:
                case ReplicationRoleEnum.HighAvailabilityPublisher:
                    return true;
                case ReplicationRoleEnum.Standalone:
                case ReplicationRoleEnum.Subscriber:
                case ReplicationRoleEnum.HighAvailabilitySubscriber:
                    return false;
            }

            throw new InvalidEnumArgumentException($"Invalid ReplicationRoleEnum({role})");
        }
    }
}
