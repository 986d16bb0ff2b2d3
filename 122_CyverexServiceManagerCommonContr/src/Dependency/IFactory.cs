/*
 * Declares a factory that resolves default or named TInstance objects, creates new ones with
 * arguments, lists names and instances, and hands out disposable scopes.
 */
namespace Cyverex.ServiceManager.Common.Contracts.Dependency;

public interface IFactory<TInstance>
{
    TInstance GetInstance();
    TInstance CreateInstance(params object[] parameters);

    bool HasNamedService(string name);
    IScopedService<TInstance> GetScoped();
    IScopedService<TInstance> GetScoped(string name);

    IEnumerable<string> GetNames();
    IEnumerable<TInstance> GetInstances();
    TInstance GetInstance(string name);
    TInstance CreateInstance(string name, params object[] parameters);
}
