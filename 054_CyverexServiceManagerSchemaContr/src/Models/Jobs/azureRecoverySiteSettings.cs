/*
 * Identifies Azure recovery site settings by their object type string and adds no members.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

public class azureRecoverySiteSettings : recoverySiteSettings
{
    public azureRecoverySiteSettings()
    {
        objectType = "cyverex.graph.azureRecoverySiteSettings";
    }
}
