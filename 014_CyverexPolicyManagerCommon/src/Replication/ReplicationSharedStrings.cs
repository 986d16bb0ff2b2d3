/*
 * Default names for the configuration database and the MH database used in replication.
 */
namespace Cyverex.PolicyManager.Common.Replication
{
    public static class ReplicationSharedStrings
    {
        public const string DefaultConfigurationDatabase = "DaltatorAdministrator";
        public const string DefaultMHDatabase = "DaltatorAdministratorMH";
    }
}
