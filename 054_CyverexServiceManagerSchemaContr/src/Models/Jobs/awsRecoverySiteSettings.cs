/*
 * Identifies AWS recovery site settings by their object type string and adds no members.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

public class awsRecoverySiteSettings : recoverySiteSettings
{
    public awsRecoverySiteSettings()
    {
        objectType = "cyverex.graph.awsRecoverySiteSettings";
    }
}
