/*
 * Read-only defaults for a new site's region, VM size and virtual network.
 */
namespace Cyverex.ServiceManager.Cloud
{
    public interface IDefaultSiteSettings
    {
        string defaultRegion { get; }

        string defaultVMSize { get; }

        string defaultVNet { get; }
    }
}
