using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

/// <summary>
/// AWS subscription.
/// </summary>
public class awsSubscription : cloudSubscription
{
    /// <summary>
    /// Initializes a new instance of the <see cref="awsSubscription"/> class.
    /// </summary>
    public awsSubscription()
    {
        // This tag is the only thing that tells an AWS subscription apart from the base class.
        objectType = "cyverex.graph.awsSubscription";
    }
}
