/*
 * Indexes the service collection by service type, keeping every implementation type in
 * registration order. Factory<TInstance> asks it for a concrete type when the requested type is
 * abstract or an interface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Cyverex.ServiceManager.Common.Contracts.Dependency;

namespace Cyverex.ServiceManager.Common.Dependency
{
	/// <summary>
	/// A service lookup based on current dependency injection registrations.
	/// </summary>
	public sealed class ServiceLookup : IServiceLookup
	{
		private readonly Dictionary<Type, List<Type>> types = new Dictionary<Type, List<Type>>();

		public ServiceLookup(IServiceCollection collection)
		{
			// Only descriptors with an ImplementationType are indexed. Factory and instance
			// registrations are skipped, so such services are not found here.
			foreach (var serviceStack in collection.Where(t => t.ImplementationType != null))
			{
				if (!types.TryGetValue(serviceStack.ServiceType, out var map))
				{
					map = new List<Type>();
					types.Add(serviceStack.ServiceType, map);
				}

				map.Add(serviceStack.ImplementationType!);
			}
		}

		public Type? GetServiceImplType(Type serviceType)
		{
			if (!types.TryGetValue(serviceType, out var service))
				return null;

			// When a service type is registered more than once, the first registration wins.
			return service.FirstOrDefault();
		}

		public Type? GetServiceImplType<TService>()
		{
			return GetServiceImplType(typeof(TService));
		}

		public IEnumerable<Type>? GetServiceImplTypes<TService>()
		{
			// Returns null, not an empty sequence, for an unregistered type. It hands out the
			// internal list itself.
			types.TryGetValue(typeof(TService), out var service);
			
			return service;
		}
	}
}
