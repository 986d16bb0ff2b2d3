using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

/// <summary>
/// Azure subscription.
/// </summary>
public class azureSubscription : cloudSubscription
{
    /// <summary>
    /// Initializes a new instance of the <see cref="azureSubscription"/> class.
    /// </summary>
    public azureSubscription()
    {
        // This tag is the only thing that tells an Azure subscription apart from the base class.
        objectType = "cyverex.graph.azureSubscription";
    }
}
