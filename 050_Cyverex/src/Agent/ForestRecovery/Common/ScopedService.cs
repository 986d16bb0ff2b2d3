/*
 * Resolves one instance inside its own child scope, so scoped dependencies live exactly as long as
 * this wrapper; disposing it ends the scope.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts.Dependency;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace Cyverex.Agent.ForestRecovery.Common
{
    /// <summary>
    /// Instance scope factory
    /// </summary>
    /// <typeparam name="TInstance"></typeparam>
    public sealed class ScopedService<TInstance> : IScopedService<TInstance>, IDisposable where TInstance : class
    {
        private IServiceScope scope;
        private Type type;

        /// <summary>
        /// Default contructor
        /// </summary>
        /// <param name="provider"></param>
        public ScopedService(IServiceProvider provider)
        {
            scope = provider.CreateScope();
            type = typeof(TInstance);
            // GetRequiredService throws when the type is unregistered, and the cast throws when
            // the resolved object is not a TInstance.
            Instance = (TInstance)scope.ServiceProvider.GetRequiredService(type);
        }

        /// <summary>
        /// Create with name
        /// </summary>
        /// <param name="provider"></param>
        /// <param name="typeImplementation"></param>
        public ScopedService(IServiceProvider provider, Type typeImplementation)
        {
            scope = provider.CreateScope();
            type = typeImplementation;
            // Here the resolved type is the named implementation chosen by the caller rather than
            // TInstance itself.
            Instance = (TInstance)scope.ServiceProvider.GetRequiredService(type);
        }

        /// <inheritdoc/>
        public TInstance Instance { get; }

        /// <inheritdoc/>
        public void Dispose()
        {
            scope?.Dispose();
            // Clearing the field makes a second Dispose call do nothing.
            scope = null;
        }
    }
}
