/*
 * Declares lookups from a service type to one implementation type or several.
 */
namespace Cyverex.ServiceManager.Common.Contracts.Dependency;

public interface IServiceLookup
{
    Type GetServiceImplType<TService>();
    Type GetServiceImplType(Type serviceType);
    IEnumerable<Type> GetServiceImplTypes<TService>();
}
