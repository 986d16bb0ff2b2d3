/*
 * Indexes the service collection once, at construction, by service type, listing implementation
 * types in registration order. Registrations made later are not seen.
 */
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Microsoft.Extensions.DependencyInjection;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.Common.Dependency
{
    public sealed class ServiceLookup : IServiceLookup
    {
        private readonly Dictionary<Type, List<Type>> types = new();

        public ServiceLookup(IServiceCollection collection)
        {
            // Registrations given as a factory or an instance have no ImplementationType and are
            // skipped.
            foreach (var descriptor in
                collection.Where(t => t.ImplementationType != null))
            {
                if (!types.TryGetValue(
                    descriptor.ServiceType, 
                    out var implTypes))
                {
                    implTypes = new List<Type>();
                    types.Add(descriptor.ServiceType, implTypes);
                }

                implTypes!.Add(descriptor.ImplementationType);
            }
        }

        public Type? GetServiceImplType(Type serviceType)
        {
            if (!types.TryGetValue(
                    serviceType,
                    out var implTypes))
            {
                return null;
            }

            // Returns the first registered implementation, or null when the service type has none.
            return implTypes!.FirstOrDefault();
        }

        public Type? GetServiceImplType<TService>() => GetServiceImplType(typeof(TService));

        /// <summary>
        /// Returns the internal list itself, or null when nothing is registered for the service
        /// type.
        /// </summary>
        public IEnumerable<Type>? GetServiceImplTypes<TService>()
        {
            types.TryGetValue(typeof(TService), out var list);
            return list;
        }
    }
}
