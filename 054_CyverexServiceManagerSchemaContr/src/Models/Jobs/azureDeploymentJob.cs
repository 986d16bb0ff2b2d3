/*
 * Job type labelled New Azure Deployment Job that adds no members beyond its object type.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

[DisplayName("New Azure Deployment Job")]
public class azureDeploymentJob : job
{
    public azureDeploymentJob()
    {
        objectType = "cyverex.graph.azureDeploymentJob";
    }
}
