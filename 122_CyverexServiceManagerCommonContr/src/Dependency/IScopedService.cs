/*
 * Declares a disposable holder exposing a single TInstance through Instance.
 */
namespace Cyverex.ServiceManager.Common.Contracts.Dependency;

public interface IScopedService<TInstance> : IDisposable
{
    TInstance Instance { get; }
}
