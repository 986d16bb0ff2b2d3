/*
 * Declares resolving a service type by name under TService and listing those names.
 */
namespace Cyverex.ServiceManager.Common.Contracts.Dependency;

public interface IServiceNameLookup
{
    Type GetServiceType<TService>(string name);
    IEnumerable<string> GetNames<TService>();
}
