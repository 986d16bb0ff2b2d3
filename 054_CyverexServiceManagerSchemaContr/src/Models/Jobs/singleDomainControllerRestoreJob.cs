/*
 * Job type labelled AD DC Restore Job, adding nothing beyond its object type string.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

[DisplayName("AD DC Restore Job")]
public class singleDomainControllerRestoreJob : job
{
    public singleDomainControllerRestoreJob()
    {
        objectType = "cyverex.graph.singleDomainControllerRestoreJob";
    }
}
