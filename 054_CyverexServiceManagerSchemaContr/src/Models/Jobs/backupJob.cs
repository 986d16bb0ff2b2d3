/*
 * Job subclass whose constructor sets objectType to the backup job type string, shown as Backup
 * Job.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs
{
    [DisplayName("Backup Job")]
    public class backupJob : job
    {
        public backupJob()
        {
            objectType = "cyverex.graph.backupJob";
        }
    }
}
