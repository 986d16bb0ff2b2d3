/*
 * Job type labelled Backup Discovery Job; it carries only its object type and its inherited
 * members.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

[DisplayName("Backup Discovery Job")]
public class backupDiscoveryJob : job
{
    public backupDiscoveryJob()
    {
        objectType = "cyverex.graph.backupDiscoveryJob";
    }
}
