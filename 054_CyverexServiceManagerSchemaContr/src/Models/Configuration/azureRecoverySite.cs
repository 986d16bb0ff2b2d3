using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

/// <summary>
/// Azure recovery site.
/// </summary>
public class azureRecoverySite : cloudRecoverySite
{
    /// <summary>
    /// Initializes a new instance of the <see cref="azureRecoverySite"/> class.
    /// </summary>
    public azureRecoverySite()
    {
        // Only this type tag separates an Azure site from the shared cloud recovery site base; it
        // has no members of its own.
        objectType = "cyverex.graph.azureRecoverySite";
    }
}
