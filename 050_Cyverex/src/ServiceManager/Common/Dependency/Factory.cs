/*
 * Gives callers one entry point for getting TInstance objects from the DI container, either
 * resolved as registered or newly built with extra constructor arguments. Named variants first map
 * a name to a concrete type through the name lookup. Building an abstract type substitutes the
 * first implementation recorded by the type lookup. Scoped variants return a wrapper that owns a
 * fresh scope, which the caller must dispose.
 */
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Cyverex.ServiceManager.Common.Dependency
{
    public class Factory<TInstance> : IFactory<TInstance> where TInstance : class
    {
        private readonly IServiceProvider provider;
        private readonly IServiceNameLookup nameLookup;
        private readonly IServiceLookup typeLookup;

        public Factory(
            IServiceProvider provider, 
            IServiceLookup typeLookup,
            IServiceNameLookup nameLookup)
        {
            this.provider = provider;
            this.nameLookup = nameLookup;
            this.typeLookup = typeLookup;
        }

        public TInstance GetInstance() => provider.GetRequiredService<TInstance>();

        public TInstance CreateInstance(params object[] parameters)
        {
            var type = typeof(TInstance);
            return CreateInstance(type, parameters);
        }

        public IEnumerable<TInstance> GetInstances() => provider.GetServices<TInstance>();

        public IScopedService<TInstance> GetScoped() => new ScopedService<TInstance>(provider);

        /// <summary>
        /// Returns null when the name has no type registered for TInstance, or when the provider
        /// cannot resolve that type.
        /// </summary>
        public TInstance GetInstance(string name)
        {
            var type = nameLookup.GetServiceType<TInstance>(name);
            if (type != null)
                return provider.GetService(type) as TInstance;

            return default;
        }

        public TInstance CreateInstance(string name, params object[] parameters)
        {
            var type = nameLookup.GetServiceType<TInstance>(name);
            return CreateInstance(type, parameters);
        }

        /// <summary>
        /// The name match ignores case and scans all names registered for TInstance.
        /// </summary>
        public bool HasNamedService(string name) => GetNames().Any(item => item.Equals(name, StringComparison.InvariantCultureIgnoreCase));

        public IScopedService<TInstance> GetScoped(string name)
        {
            var type = nameLookup.GetServiceType<TInstance>(name);
            return new ScopedService<TInstance>(provider, type);
        }

        public IEnumerable<string> GetNames() => nameLookup.GetNames<TInstance>();

        /// <summary>
        /// IsAbstract also holds for interfaces, so an interface is swapped for its first
        /// registered implementation type. ActivatorUtilities then fills any remaining constructor
        /// parameters from the provider.
        /// </summary>
        private TInstance CreateInstance(Type type, params object[] parameters)
        {
            if (type.GetTypeInfo().IsAbstract)
            {
                var impl = typeLookup.GetServiceImplType(type);
                if (impl != null)
                    type = impl;
            }
                

            return (TInstance)ActivatorUtilities.CreateInstance(provider, type, parameters);
        }
    }
}
