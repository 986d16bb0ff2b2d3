/*
 * Result of an Azure deployment action; beyond actionResult it records only a soft link to the
 * deployed site.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

public class azureDeploymentActionResult : actionResult
{
    public azureDeploymentActionResult()
    {
        objectType = "cyverex.graph.azureDeploymentActionResult";
    }

    public softLink site
    {
        get => GetMember<softLink>();
        set => SetMember(value);
    }
}
