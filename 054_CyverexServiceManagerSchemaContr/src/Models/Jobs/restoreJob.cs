/*
 * Job subclass whose constructor sets objectType to the restore job type string, shown as Restore
 * Job.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs
{
    [DisplayName("Restore Job")]
    public class restoreJob : job
    {
        public restoreJob()
        {
            objectType = "cyverex.graph.restoreJob";
        }
    }
}
