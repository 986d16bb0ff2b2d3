/*
 * Maps each name from NamedDescriptor registrations to the service types registered under it and
 * their implementation types, built once from the service collection.
 */
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Microsoft.Extensions.DependencyInjection;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.Common.Dependency
{
    public sealed class ServiceNameLookup : IServiceNameLookup
    {
        private readonly Dictionary<string, Dictionary<Type, Type>> types = new();
        
        public ServiceNameLookup(IServiceCollection collection)
        {
            foreach (var descriptor in collection.OfType<NamedDescriptor>())
            {
                if(!types.TryGetValue(
                    descriptor.Name, 
                    out var implTypes))
                {
                    implTypes = new Dictionary<Type, Type>();
                    types.Add(descriptor.Name, implTypes);
                }

                // Add throws if the same service type is registered twice under one name.
                implTypes!.Add(descriptor.ServiceType, descriptor.ImplementationType);
            }
        }

        /// <summary>
        /// Returns null when the name is unknown or has no entry for TService. Name matching is
        /// case-sensitive.
        /// </summary>
        public Type? GetServiceType<TService>(string name)
        {
            if (!types.TryGetValue(name, out var implTypes))
                return null;

            implTypes.TryGetValue(typeof(TService), out var result);
            return result;
        }

        /// <summary>
        /// Lazily yields each name that has an entry for TService.
        /// </summary>
        public IEnumerable<string> GetNames<TService>()
        {
            var serviceType = typeof(TService);

            return types
                .Where(item => item.Value.Any(subItem => subItem.Key == serviceType))
                .Select(item => item.Key);
        }
    }
}
