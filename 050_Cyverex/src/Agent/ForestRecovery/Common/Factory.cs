/*
 * Resolves or builds instances of one service type from the container, either by the type itself
 * or by a registered name. Named calls first map the name to a concrete type through the name
 * lookup, then resolve or construct that type. Constructing an abstract type first swaps in its
 * first registered implementation from the type lookup. Scoped variants wrap the resolution in a
 * child scope that the caller must dispose.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts.Dependency;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Cyverex.Agent.ForestRecovery.Common
{
    /// <summary>
    /// Instance factory pattern
    /// </summary>
    /// <typeparam name="TInstance"></typeparam>
    public class Factory<TInstance> : IFactory<TInstance> where TInstance : class
    {
        private readonly IServiceProvider provider;
        private readonly IServiceNameLookup nameLookup;
        private readonly IServiceLookup typeLookup;

        /// <summary>
        /// Default contructor
        /// </summary>
        /// <param name="provider"></param>
        public Factory(
            IServiceProvider provider,
            IServiceLookup typeLookup,
            IServiceNameLookup nameLookup)
        {
            this.provider = provider;
            this.nameLookup = nameLookup;
            this.typeLookup = typeLookup;
        }

        /// <inheritdoc/>
        public TInstance GetInstance()
        {
            // Throws when TInstance has no registration.
            return provider.GetRequiredService<TInstance>();
        }

        /// <inheritdoc/>
        public TInstance CreateInstance(params object[] parameters)
        {
            var type = typeof(TInstance);
            return CreateInstance(type, parameters);
        }

        /// <inheritdoc/>
        public IEnumerable<TInstance> GetInstances()
        {
            return provider.GetServices<TInstance>();
        }

        /// <inheritdoc/>
        public IScopedService<TInstance> GetScoped()
        {
            // The returned wrapper owns a new scope, and disposing it releases what it resolved.
            return new ScopedService<TInstance>(provider);
        }

        /// <inheritdoc/>
        public TInstance GetInstance(string name)
        {
            var type = nameLookup.GetServiceType<TInstance>(name);
            // The cast yields null when the resolved object is not a TInstance or nothing is
            // registered for the type.
            return provider.GetService(type) as TInstance;
        }

        /// <inheritdoc/>
        public TInstance CreateInstance(string name, params object[] parameters)
        {
            Type type = nameLookup.GetServiceType<TInstance>(name);
            return CreateInstance(type, parameters);
        }

        /// <inheritdoc/>
        public bool HasNamedService(string name)
        {
            // Names match here ignoring case and culture.
            return GetNames().Any(item => item.Equals(name, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <inheritdoc/>
        public IScopedService<TInstance> GetScoped(string name)
        {
            var type = nameLookup.GetServiceType<TInstance>(name);
            return new ScopedService<TInstance>(provider, type);
        }

        /// <inheritdoc/>
        public IEnumerable<string> GetNames()
        {
            return nameLookup.GetNames<TInstance>();
        }

        TInstance CreateInstance(Type type, params object[] parameters)
        {
            // IsAbstract is also true for interfaces, which cannot be activated directly; if the
            // type lookup has no implementation, the type is passed on unchanged.
            if (type.GetTypeInfo().IsAbstract)
            {
                var implType = typeLookup.GetServiceImplType(type);
                if (implType != null)
                {
                    type = implType;
                }
            }

            // Supplied parameters fill matching constructor arguments, and any remaining arguments
            // are resolved from the provider.
            return (TInstance)ActivatorUtilities.CreateInstance(provider, type, parameters);
        }
    }
}
