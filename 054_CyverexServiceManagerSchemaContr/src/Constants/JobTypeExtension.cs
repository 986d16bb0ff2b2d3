/*
 * Extension methods that sort a jobType into backup or restore groups; each returns true only for
 * its three listed members, and the two groups share none.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

namespace Cyverex.ServiceManager.Schema.Contracts.Constants
{
    public static class JobTypeExtension
    {
        public static bool IsBackup(this jobType type)
        {
            return type == jobType.backupActiveDirectory|| type == jobType.backupOffice365 || type == jobType.backup;
        }
        public static bool IsRestore(this jobType type)
        {
            return type == jobType.restore || type == jobType.restoreActiveDirectory || type == jobType.restoreOffice365;
        }
    }
}
