/*
 * Names the replication working modes: Standalone, SQLite and CentrilizedDb.
 */
namespace Cyverex.PolicyManagerUI.View
{
    public enum ReplicationWorkingModeEnum
    {
        Standalone,
        SQLite,
        CentrilizedDb
    }
}
