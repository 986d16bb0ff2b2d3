/*
 * Job subclass whose constructor stamps objectType with the audit job type string.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs
{
    [DisplayName("Audit Job")]
    public class auditJob : job
    {
        public auditJob()
        {
            objectType = "cyverex.graph.auditJob";
        }
    }
}
