/*
 * Contract for a proxy that can be switched on, report its external URL and be reconfigured.
 */
namespace Cyverex.ServiceManager.Authorization.Contracts;

public interface IProxyUriService
{
    bool Enabled { get; }
    Uri? GetExternalUrl();
    Task ReconfigureAsync();
}
