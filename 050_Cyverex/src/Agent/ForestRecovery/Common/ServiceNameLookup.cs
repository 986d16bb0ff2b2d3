/*
 * Builds a name-to-registration index from the NamedDescriptor entries in a service collection, so
 * a name plus a service type resolves to one implementation type. Names are compared with the
 * dictionary's default case-sensitive comparer.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts.Dependency;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.Agent.ForestRecovery.Common
{
    /// <summary>
    /// Name lookup for named services
    /// </summary>
    public sealed class ServiceNameLookup : IServiceNameLookup
    {
        private readonly Dictionary<string, Dictionary<Type, Type>> types = new Dictionary<string, Dictionary<Type, Type>>();

        /// <summary>
        /// Default contructor
        /// </summary>
        /// <param name="collection"></param>
        public ServiceNameLookup(IServiceCollection collection)
        {
            foreach (var item in collection.OfType<NamedDescriptor>())
            {
                if (!types.TryGetValue(item.Name, out Dictionary<Type, Type> lookup))
                {
                    lookup = new Dictionary<Type, Type>();
                    types.Add(item.Name, lookup);
                }
                // Dictionary.Add throws if the same name is registered twice for one service type.
                lookup.Add(item.ServiceType, item.ImplementationType);
            }
        }

        /// <inheritdoc/>
        public Type GetServiceType<TService>(string name)
        {
            types.TryGetValue(name, out Dictionary<Type, Type> sameName);
            if (sameName is null)
            {
                // An unknown name gives null, and so does a known name with no registration for
                // TService.
                return null;
            }
            sameName.TryGetValue(typeof(TService), out Type serviceProviderType);
            return serviceProviderType;
        }

        /// <inheritdoc/>
        public IEnumerable<string> GetNames<TService>()
        {
            var serviceType = typeof(TService);
            // This query is lazy: with name a holding IX and name b holding IY, GetNames<IX>
            // yields only a, recomputed on each enumeration.
            return types
                .Where(item => item.Value.Any(subItem => subItem.Key == serviceType))
                .Select(item => item.Key);
        }
    }
}
