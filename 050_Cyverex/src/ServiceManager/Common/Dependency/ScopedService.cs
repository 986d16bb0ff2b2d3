/*
 * Resolves one instance inside its own DI scope and keeps that scope alive until disposed, so
 * scoped dependencies of the instance share its lifetime.
 */
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Microsoft.Extensions.DependencyInjection;

using System;

namespace Cyverex.ServiceManager.Common.Dependency
{
    public sealed class ScopedService<TInstance> : IScopedService<TInstance> where TInstance : class
    {
        private IServiceScope? scope;

        private Type type;

        public ScopedService(IServiceProvider provider)
        {
            scope = provider.CreateScope();
            type = typeof(TInstance);
            Instance = (TInstance)scope.ServiceProvider.GetRequiredService(type);
        }

        /// <summary>
        /// The given type must itself be registered and assignable to TInstance, or resolution or
        /// the cast throws.
        /// </summary>
        public ScopedService(IServiceProvider provider, Type typeImplementation)
        {
            scope = provider.CreateScope();
            type = typeImplementation;
            Instance = (TInstance)scope.ServiceProvider.GetRequiredService(type);
        }

        /// <summary>
        /// Clearing the field makes a second Dispose a no-op.
        /// </summary>
        public void Dispose()
        {
            scope?.Dispose();
            scope = null;
        }

        public TInstance Instance { get; }
    }
}
