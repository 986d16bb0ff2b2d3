/*
 * Extends the dependency-injection service descriptor with a read-only Name, so a registration can
 * carry a key while still sitting in an ordinary service collection. Each constructor mirrors one
 * base overload and only adds the name.
 */
using Microsoft.Extensions.DependencyInjection;
using System;

namespace Cyverex.Agent.ForestRecovery.Common.Contracts.Dependency
{
    public sealed class NamedDescriptor : ServiceDescriptor
    {
        public NamedDescriptor(string name, Type serviceType, Type implementationType, Microsoft.Extensions.DependencyInjection.ServiceLifetime lifetime)
            : base(serviceType, implementationType, lifetime)
        {
            Name = name;
        }

        /// <summary>
        /// The base instance overload always makes a singleton, so no lifetime parameter is taken
        /// here.
        /// </summary>
        public NamedDescriptor(string name, Type serviceType, object instance)
            : base(serviceType, instance)
        {
            Name = name;
        }

        public NamedDescriptor(string name, Type serviceType, Func<IServiceProvider, object> factory, Microsoft.Extensions.DependencyInjection.ServiceLifetime lifetime)
            : base(serviceType, factory, lifetime)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
