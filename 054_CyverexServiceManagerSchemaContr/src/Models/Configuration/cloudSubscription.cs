using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

/// <summary>
/// Cloud subscription.
/// </summary>
public class cloudSubscription : connectedSystem
{
    /// <summary>
    /// Initializes a new instance of the <see cref="cloudSubscription"/> class.
    /// </summary>
    public cloudSubscription()
    {
    }

    /// <summary>
    /// Cloud subscription identifier.
    /// </summary>
    [Attributes.System]
    public string subscriptionId { get => GetMember<string>("subscriptionId"); set => SetMember(value, "subscriptionId"); }

    /// <summary>
    /// Gets or sets the credentials.
    /// </summary>
    public connectionCredential credentials { get => GetMember<connectionCredential>("credentials"); set => SetMember(value, "credentials"); }

    /// <summary>
    /// Cloud locations.
    /// </summary>
    [ReadOnly]
    public cloudLocation[] locations { get; set; }

    /// <summary>
    /// Cloud machine sizes.
    /// </summary>
    [ReadOnly]
    public cloudVmSize[] vmSizes { get; set; }

    /// <summary>
    /// Resource group list.
    /// </summary>
    public azureResourceGroup[] resourceGroups { get; set; }

    /// <summary>
    /// Storage accounts.
    /// </summary>
    public azureStorageAccount[] storageAccounts { get; set; }

    /// <summary>
    /// Referenced objects.
    /// </summary>
    public entity[] references { get; set; }
}
