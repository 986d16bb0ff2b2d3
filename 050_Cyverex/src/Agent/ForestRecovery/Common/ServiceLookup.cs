/*
 * Indexes the registrations in a service collection once, at construction, mapping each service
 * type to its implementation types in registration order. Later changes to the collection are not
 * seen.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts.Dependency;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.Agent.ForestRecovery.Common
{
    /// <summary>
    /// TypeLookup implementation
    /// </summary>
    public sealed class ServiceLookup : IServiceLookup
    {
        private readonly Dictionary<Type, List<Type>> types = new Dictionary<Type, List<Type>>();

        /// <summary>
        /// Default contructor
        /// </summary>
        /// <param name="collection"></param>
        public ServiceLookup(Microsoft.Extensions.DependencyInjection.IServiceCollection collection)
        {
            // Registrations made with a factory or a ready instance carry no ImplementationType
            // and are left out.
            foreach (var item in collection.Where(t => t.ImplementationType != null))
            {
                if (!types.TryGetValue(item.ServiceType, out List<Type> impl))
                {
                    impl = new List<Type>();
                    types.Add(item.ServiceType, impl);
                }
                impl.Add(item.ImplementationType);
            }
        }

        /// <inheritdoc/>
        public Type GetServiceImplType(Type serviceType)
        {
            if (!types.TryGetValue(serviceType, out List<Type> impl))
            {
                return null;
            }

            // Returns the first registered implementation, so with IFoo registered to A and then B
            // the result is A.
            return impl.FirstOrDefault();
        }

        /// <inheritdoc/>
        public Type GetServiceImplType<TService>()
        {
            return GetServiceImplType(typeof(TService));
        }

        /// <inheritdoc/>
        public IEnumerable<Type> GetServiceImplTypes<TService>()
        {
            types.TryGetValue(typeof(TService), out List<Type> impl);
            // Returns null, not an empty sequence, when the service type has no entry.
            return impl;
        }
    }
}
